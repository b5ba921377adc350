using System;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Lists the available versions with the download link; "Не напоминать" ignores them until a
/// newer one appears.
/// </summary>
internal sealed class UpdateInfoWindow : ProtectedWindow
{
    public UpdateInfoWindow(UpdateResponseDto response)
    {
        Title = "Обновление";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;

        var text = new StringBuilder();
        foreach (var version in UpdateVersionHelper.SortVersions(response.AvailableVersions))
        {
            text.AppendLine(version.VersionId);
            if (!string.IsNullOrWhiteSpace(version.Description))
                text.AppendLine(version.Description.Replace("\\n", Environment.NewLine).Trim());
            text.AppendLine();
        }

        text.Append("Скачать: ").Append(GetDownloadUrlForCurrentOs());

        var ignoreButton = new Button { Content = "Не напоминать" };
        var closeButton = new Button { Content = "Закрыть" };
        ignoreButton.Click += (_, _) =>
        {
            // Only the latest version is recorded. With no versions, an empty string is stored.
            var latest = UpdateVersionHelper.GetLatest(response.AvailableVersions);
            AppState.Config.SetString("LastIgnoredUpdateVersion", latest?.VersionId ?? string.Empty);
            AppState.Config.SetBool("ShowUpdates", false);
            AppState.Config.Save();
            // Callers read this flag, and the dialog result is also true only on this path.
            UpdatesIgnored = true;
            Close(true);
        };
        closeButton.Click += (_, _) => Close(false);

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children =
            {
                new SelectableTextBlock { Text = text.ToString(), TextWrapping = global::Avalonia.Media.TextWrapping.Wrap },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { ignoreButton, closeButton } }
            }
        };
    }

    public bool UpdatesIgnored { get; private set; }

    public static string GetDownloadUrlForCurrentOs()
    {
        // Every system other than macOS gets the Windows link.
        return OperatingSystem.IsMacOS()
            ? "https://melvalin.example/download/mac"
            : "https://melvalin.example/download/windows";
    }
}
