using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.ScreenShot;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Screenshots for answers: the whole screen of the main window or a selected region, an image or
/// text from the clipboard, text from the browser plugin, and multishot (captures collected first
/// and sent together with the next answer request).
/// </summary>
internal sealed class ScreenShotService : IMultiShotRequestState
{
    /// <summary>
    /// The question that tells the answer service to send the attached image.
    /// </summary>
    private const string ScreenshotQuestion = "[SCREENSHOT_IMAGE]";

    private readonly Window _owner;
    private readonly AnswerProcessor _answerProcessor;
    private readonly AvaloniaChatMessageHandler _chatMessageHandler;
    private readonly List<byte[]> _multiShotImages = [];
    private bool _multiShotReviewCode;

    public ScreenShotService(Window owner, AnswerProcessor answerProcessor, AvaloniaChatMessageHandler chatMessageHandler)
    {
        _owner = owner;
        _answerProcessor = answerProcessor;
        _chatMessageHandler = chatMessageHandler;
    }

    public bool HasPendingMultiShotRequest
    {
        get
        {
            lock (_multiShotImages)
                return _multiShotImages.Count > 0;
        }
    }

    /// <summary>
    /// Hands the collected captures to the request about to be sent. Returns whether captures were
    /// attached and whether they were taken for code review.
    /// </summary>
    public (bool ForceRefresh, bool UpdateKnowledgeContext) CompleteMultiShotModeForExternalRequest()
    {
        lock (_multiShotImages)
        {
            if (_multiShotImages.Count == 0)
                return (false, false);

            AppState.LastScreenShotBytesBatch.Clear();
            AppState.LastScreenShotBytesBatch.AddRange(_multiShotImages);
            AppState.LastScreenShotBytes = _multiShotImages[^1];
            _multiShotImages.Clear();
            return (true, _multiShotReviewCode);
        }
    }

    public int ClearAccumulatedMultiShotImages()
    {
        lock (_multiShotImages)
        {
            var count = _multiShotImages.Count;
            _multiShotImages.Clear();
            return count;
        }
    }

    public async Task ProcessScreenShot(Button? button, bool bySelection, bool reviewCode)
    {
        await RunWithButtonDisabledAsync(button, async () =>
        {
            var image = await CaptureAsync(bySelection);
            if (image == null)
                return;

            AppState.LastScreenShotBytesBatch.Clear();
            AppState.LastScreenShotBytes = image;
            LogHelper.Log($"[ScreenShot] Captured. bytes={image.Length}, bySelection={bySelection}, reviewCode={reviewCode}");
            SaveToSessionHistory(image);
            await SendAsync(ScreenshotQuestion, reviewCode);
        });
    }

    public async Task AddMultishotCaptureAsync(Button? button, bool reviewCode)
    {
        await RunWithButtonDisabledAsync(button, async () =>
        {
            var image = await CaptureAsync(AppState.ScreenShotBySelection);
            if (image == null)
                return;

            int count;
            lock (_multiShotImages)
            {
                _multiShotImages.Add(image);
                _multiShotReviewCode = reviewCode;
                count = _multiShotImages.Count;
            }

            LogHelper.Log($"[ScreenShot] Multishot capture added. count={count}, reviewCode={reviewCode}");
            _chatMessageHandler.ShowSystemMessage(
                $"Снимок добавлен в мультишот. Снимков: {count}. Нажмите «Получить ответ», чтобы отправить их.",
                SystemMessageType.MultiShotStatus);
        });
    }

    /// <summary>
    /// An image in the clipboard is sent like a screenshot; otherwise its text is the question.
    /// </summary>
    public async Task ProcessClipboardAsync(Button? button)
    {
        await RunWithButtonDisabledAsync(button, async () =>
        {
            var clipboard = TopLevel.GetTopLevel(_owner)?.Clipboard;
            if (clipboard == null)
                return;

            using var bitmap = await clipboard.TryGetBitmapAsync();
            if (bitmap != null)
            {
                using var stream = new MemoryStream();
                bitmap.Save(stream);
                AppState.LastScreenShotBytesBatch.Clear();
                AppState.LastScreenShotBytes = stream.ToArray();
                await SendAsync(ScreenshotQuestion, AppState.ScreenShotCodeReview);
                return;
            }

            var text = await clipboard.TryGetTextAsync();
            if (string.IsNullOrWhiteSpace(text))
            {
                _chatMessageHandler.ShowSystemMessage("В буфере обмена нет изображения или текста.", SystemMessageType.Warning);
                return;
            }

            await SendAsync(text, AppState.ScreenShotCodeReview);
        });
    }

    /// <summary>
    /// The browser plugin's text of the current page is the question.
    /// </summary>
    public async Task ProcessBrowserTextAsync(Button? button, bool reviewCode, Func<string, Task<string>> getText, string mode)
    {
        await RunWithButtonDisabledAsync(button, async () =>
        {
            var text = await getText(mode);
            if (string.IsNullOrWhiteSpace(text))
            {
                _chatMessageHandler.ShowSystemMessage("Плагин браузера не вернул текст страницы.", SystemMessageType.Warning);
                return;
            }

            await SendAsync(text, reviewCode);
        });
    }

    private async Task SendAsync(string question, bool reviewCode)
    {
        var runtimeConfig = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
        var history = _chatMessageHandler.GetLastChatHistory(GlobalServerConfig.Instance.GetScreenShotHistorySize(runtimeConfig.SttModel));
        await Task.Run(() => _answerProcessor.ProcessAnswerStreamAsync(history, question, manualRequest: true, screenShot: true, reviewCode: reviewCode));
    }

    /// <summary>
    /// With "Сохранять скриншоты" on, the shot is saved in the screenshot folder and joins the
    /// session history.
    /// </summary>
    private void SaveToSessionHistory(byte[] image)
    {
        if (!AppState.Config.GetBool("SaveScreenShots", true))
            return;

        try
        {
            var directory = ScreenshotDirectoryService.ResolveDirectory(AppState.Config);
            UserDataPaths.CreateDirectory(directory);
            var path = Path.Combine(directory, $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.png");
            File.WriteAllBytes(path, image);
            _chatMessageHandler.AddScreenshotToHistoryOnly(path);
        }
        catch (Exception ex)
        {
            LogHelper.Log("[ScreenShot] Не удалось сохранить снимок экрана: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The screen the main window is on, or a region the user selects on it.
    /// </summary>
    private async Task<byte[]?> CaptureAsync(bool bySelection)
    {
        try
        {
            if (OperatingSystem.IsMacOS())
                return await MacScreenShotCapture.CaptureInteractiveRegionAsync();

            var screen = _owner.Screens.ScreenFromWindow(_owner) ?? _owner.Screens.Primary;
            if (screen == null)
                return null;

            var area = screen.Bounds;
            if (bySelection)
            {
                var region = await TwoClickRegionSelector.SelectRegionAsync(area.X, area.Y, area.Width, area.Height);
                if (region is not { Width: > 0, Height: > 0 } selected)
                    return null;
                area = new PixelRect(selected.X, selected.Y, selected.Width, selected.Height);
            }

            return await Task.Run(() => ScreenCapture.CapturePng(area));
        }
        catch (Exception ex)
        {
            LogHelper.Log("[ScreenShot] Не удалось сделать снимок экрана: " + ex.Message, ex);
            _chatMessageHandler.ShowSystemMessage("Не удалось сделать снимок экрана: " + ex.Message, SystemMessageType.Error);
            return null;
        }
    }

    private static async Task RunWithButtonDisabledAsync(Button? button, Func<Task> action)
    {
        UiSafe.Do(button, () =>
        {
            if (button != null)
                button.IsEnabled = false;
        });
        try
        {
            await action();
        }
        finally
        {
            UiSafe.Do(button, () =>
            {
                if (button != null)
                    button.IsEnabled = true;
            });
        }
    }
}
