using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal static class PopupHintVisibilityPolicy
{
    public static bool IsEnabled(JsonConfigStore config) => config.GetBool("ShowPopupHints", true);
}

/// <summary>
/// Right-click multishot capture on the screenshot buttons; ScreenShotService collects the
/// captures on every platform.
/// </summary>
internal static class MultiShotFeatureAvailability
{
    public static bool IsEnabled => true;
}

internal static class SttModelUtils
{
    /// <summary>
    /// The streaming recognition models spend the audio balance while a session runs.
    /// </summary>
    public static bool IsSttModelByBalance(SttModel model) => model is SttModel.RU or SttModel.MULTI_LANG_STREAM;
}

internal static class SubscriptionRemainingFormatter
{
    /// <summary>
    /// "12 дн. 3 ч." for more than a day left, "3 ч. 15 мин." for less, "0 мин." once ended.
    /// </summary>
    public static string Format(DateTime endDate, DateTime now)
    {
        var remaining = endDate - now;
        if (remaining <= TimeSpan.Zero)
            return "0 мин.";

        return remaining.TotalDays >= 1
            ? $"{(int)remaining.TotalDays} дн. {remaining.Hours} ч."
            : $"{remaining.Hours} ч. {remaining.Minutes} мин.";
    }
}

internal static class TextEditing
{
    /// <summary>
    /// Selects the word under the caret once the double tap has placed it, then reports the
    /// selection.
    /// </summary>
    public static IEnumerator GetSelectionOnDoubleClick(TextBox textBox, Action<int, int> selected)
    {
        // The caret moves to the tapped position after this event; wait one turn for it.
        yield return null;

        var text = textBox.Text ?? string.Empty;
        var caret = Math.Clamp(textBox.CaretIndex, 0, text.Length);
        var start = caret;
        var end = caret;
        while (start > 0 && char.IsLetterOrDigit(text[start - 1]))
            start--;
        while (end < text.Length && char.IsLetterOrDigit(text[end]))
            end++;

        textBox.SelectionStart = start;
        textBox.SelectionEnd = end;
        selected(start, end);
    }
}

/// <summary>
/// The notes tab's text, kept in the user data notes file.
/// </summary>
internal static class NotesStore
{
    private static string FilePath => UserDataPaths.NotesFilePath;

    public static string Load()
    {
        try
        {
            return File.Exists(FilePath) ? File.ReadAllText(FilePath) : string.Empty;
        }
        catch (Exception ex)
        {
            LogHelper.Log("Не удалось прочитать заметки: " + ex.Message, ex);
            return string.Empty;
        }
    }

    public static void Save(string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, text);
        }
        catch (Exception ex)
        {
            LogHelper.Log("Не удалось сохранить заметки: " + ex.Message, ex);
        }
    }
}

/// <summary>
/// Setting keys read by name.
/// </summary>
internal sealed class AppSettingsModel
{
    public bool TextChromePluginEnabled { get; set; }
}
