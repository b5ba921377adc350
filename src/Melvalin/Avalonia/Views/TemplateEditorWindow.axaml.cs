using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal partial class TemplateEditorWindow : ProtectedWindow
{
    /// <summary>
    /// Indices match the three CV text size items in the combo box, so order and count must stay in
    /// step with it.
    /// </summary>
    private static readonly int[] CvTextSizePercentOptions = [25, 50, 75];

    private static string NormalizeLanguage(string? value, string fallback)
    {
        var normalized = value?.Trim() ?? string.Empty;
        // Blank or whitespace input falls back instead of being converted to a display name.
        return string.IsNullOrWhiteSpace(normalized)
            ? fallback
            : WhisperLanguageCodes.CodeOrNameToDisplayName(normalized);
    }

    private static string GetDefaultSourceLanguage()
    {
        return WhisperLanguageCodes.CodeOrNameToDisplayName(AppState.Config.GetString("DefaultForeignInterviewAnswerLanguage", "Русский"));
    }

    private static List<string> GetDefaultAudioLanguages(string sourceLanguage)
    {
        var configured = AppState.Config
            .GetList<string>("DefaultForeignInterviewAudioLanguages")
            .Select(WhisperLanguageCodes.CodeOrNameToDisplayName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (configured.Count > 0)
            return configured;

        // With nothing configured, English and the source language are used, deduplicated so they
        // appear once when equal.
        return new[] { "Английский", sourceLanguage }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string FormatNumber(int value)
        => value.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", ".");

    private static string T(string text)
        => TranslationManager.TranslateUiText(text);

    private static string Tr(string key)
        => TranslationManager.GetUiTranslation(key);

    private static string Tf(string key, params object[] args)
        => TranslationManager.FormatUi(key, args);

    private static IReadOnlyList<FilePickerFileType> BuildFileTypes(string filterKey)
    {
        // The translation is split on '|' into label, pattern list, label, pattern list; empty
        // pieces are removed before pairing.
        var chunks = TranslationManager.GetTranslation(filterKey).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var result = new List<FilePickerFileType>();
        // Labels and patterns alternate in the translated filter string, so pairs are read two at
        // a time and a trailing label without patterns is dropped.
        for (int i = 0; i + 1 < chunks.Length; i += 2)
        {
            var patterns = chunks[i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            result.Add(new FilePickerFileType(TranslationManager.TranslateUiText(chunks[i])) { Patterns = patterns });
        }

        // If the translation yields no complete pair, a single CV filter for PDF, DOC, DOCX and
        // RTF is used so the picker always has at least one type.
        return result.Count > 0
            ? result
            :
            [
                new FilePickerFileType("CV")
                {
                    Patterns = ["*.pdf", "*.doc", "*.docx", "*.rtf"]
                }
            ];
    }

    private void OnRecognizedTranslationLanguageChanged(object? sender, TextChangedEventArgs e)
        => UpdateRecognizedTranslationModeState();

    private void OnRecognizedModeChanged(object? sender, SelectionChangedEventArgs e)
        => UpdateRecognizedTranslationModeState();

    private string UpdateTitle()
        => TitleTextBlock.Text = _isEdit ? Tr("template_edit_title") : Tr("template_add_title");

    private void OnBackgroundClick(object? sender, RoutedEventArgs e)
        => Close(false);

    private void ShowSelectedCvFile()
    {
        // Callers must set _selectedCvFile first; description generation is enabled only once a
        // file is shown.
        CvFilePathTextBlock.Text = _selectedCvFile!.Name;
        GenerateCvDescriptionButton.IsEnabled = true;
    }
}
