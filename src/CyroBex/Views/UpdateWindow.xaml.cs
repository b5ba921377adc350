/*
 * Shows an update notice built from an UpdateInfo and lets the user download, defer or dismiss it.
 * The constructor fills the text block once from the available versions. Every button handler ends
 * by closing the window: the download handler first asks the shell to open a fixed link, and the
 * ignore handler first awaits the optional callback the caller passed in.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Avalonia.Controls;
using CyroBex.Models;
using CyroBex.Utils;
using Avalonia.Interactivity;

namespace CyroBex.Views
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateInfo _updateInfo;
        /// <summary>
        /// Optional async action run by the ignore button before closing; when null, that button
        /// only closes the window.
        /// </summary>
        private readonly Func<System.Threading.Tasks.Task>? _onIgnore;
        
        public UpdateWindow(UpdateInfo updateInfo, Func<System.Threading.Tasks.Task>? onIgnore = null)
        {
            InitializeComponent();
            _updateInfo = updateInfo;
            _onIgnore = onIgnore;
            
            // Отображаем информацию об обновлениях
            if (updateInfo.AvailableVersions != null && updateInfo.AvailableVersions.Count > 0)
            {
                // Entries with an empty VersionId are dropped and the rest are compared as
                // strings, highest first, with a generic line standing in for a missing
                // description; for example, ids 2 and 3 list 3 first.
                var versionsText = updateInfo.AvailableVersions
                    .Where(v => !string.IsNullOrEmpty(v.VersionId)) // Фильтруем пустые значения
                    .OrderByDescending(v => v.VersionId) // Сортируем по VersionId по убыванию
                    .Select(v => $"Версия {v.VersionId}:\n{(string.IsNullOrEmpty(v.Description) ? "Доступно обновление" : v.Description)}")
                    .ToList();
                
                // Entries are separated by one blank line.
                UpdateText.Text = string.Join("\n\n", versionsText);
            }
            else
            {
                UpdateText.Text = "Доступна новая версия приложения.";
            }
            
            // Применяем защиту от захвата экрана
            Opened += (_, _) =>
            {
                // Runs on every Opened event, when the window is being shown.
                WindowCaptureProtectionHelper.ApplyProtectionForWindowAndComboboxes(this);
            };
        }
        
        private void DownloadButton_OnClick(object? sender, RoutedEventArgs e)
        {
            // Используем фиксированную ссылку для скачивания
            var downloadUrl = "https://velbedex.example/downloads/velbedex-setup.exe";
            
            Logger.Info($"Открытие ссылки для скачивания: {downloadUrl}");
            
            try
            {
                // UseShellExecute lets the operating system open the link with its default
                // handler; a failure is only logged, and the window still closes below.
                Process.Start(new ProcessStartInfo
                {
                    FileName = downloadUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка при открытии ссылки для скачивания", ex);
            }
            
            Close();
        }
        
        private async void IgnoreButton_OnClick(object? sender, RoutedEventArgs e)
        {
            // Обрабатываем команду "Не показывать до новых обновлений"
            if (_onIgnore != null)
            {
                // Awaited before Close so the callback finishes first; if it throws, the exception
                // leaves this async void handler and Close is not reached.
                await _onIgnore();
            }
            Close();
        }
        
        private void OkButton_OnClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }
        
        private void CloseButton_OnClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }
        
        // Метод для отображения диалога как модального окна
        public System.Threading.Tasks.Task ShowDialogAsync(Window owner)
        {
            // The returned task completes when this window is closed.
            return ShowDialog(owner);
        }
    }
}
