/*
 * Edits one answer template in a window. The constructor builds the layout, looks up the named
 * controls, fills the combo boxes, and loads either the given template's values or the configured
 * defaults. Control events keep the description counter and the recognised-translation mode state
 * current while the user types. A chosen CV file can be turned into a description: its text is
 * read, posted to the answer server, and cut to the model's size limit. Save validates and builds
 * a new model in Result, and Delete sets DeleteRequested; both close with true, while Cancel and
 * Close close with false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal partial class TemplateEditorWindow : ProtectedWindow
{
    /// <summary>
    /// The order of this array is the order of the RecognizedModeComboBox items, so a combo index
    /// maps straight to a mode. Both the constructor and TrySave rely on this, and reordering the
    /// array changes which mode each index stands for.
    /// </summary>
    private static readonly (RecognizedTranslationMode Mode, string Text)[] RecognizedModeOptions =
    [
        (RecognizedTranslationMode.AUTO, "Автоматически"),
        (RecognizedTranslationMode.AUTO_AND_BUTTON, "Автоматически и по кнопке"),
        (RecognizedTranslationMode.BUTTON_ONLY, "Только по кнопке"),
        (RecognizedTranslationMode.MANUAL, "Вручную"),
        (RecognizedTranslationMode.ONLY_TRANSLATION, "Только перевод")
    ];

    /// <summary>
    /// True only when a template was passed in. It chooses the title, whether Delete is visible,
    /// and whether the languages come from the template or from the configured defaults.
    /// </summary>
    private readonly bool _isEdit;
    /// <summary>
    /// The fields are read from this model but it is never written back. TrySave builds a fresh
    /// model and copies only TranslateAnswerToSourceLanguage from here unchanged.
    /// </summary>
    private readonly TemplateModel _source;
    /// <summary>
    /// Backs the chip list. AddAudioLanguage keeps it free of blanks and case-insensitive
    /// duplicates, and each chip's remove button deletes from it.
    /// </summary>
    private readonly ObservableCollection<string> _audioLanguages = [];
    /// <summary>
    /// Set by the file picker. While it is null, GenerateCvDescriptionButton_Click returns at once.
    /// </summary>
    private IStorageFile? _selectedCvFile;

    /// <summary>
    /// These fields are assigned in FindNamedControls after BuildLayout; the null! value only holds
    /// until then.
    /// </summary>
    private Grid HeaderBar = null!;
    private TextBlock TitleTextBlock = null!;
    private Button CloseButton = null!;
    private TextBox NameTextBox = null!;
    private ComboBox AnswerTypeComboBox = null!;
    private ComboBox CvTextSizeComboBox = null!;
    private Button GenerateCvDescriptionButton = null!;
    private TextBlock CvFilePathTextBlock = null!;
    private ProgressBar CvGenerationProgressBar = null!;
    private TextBox AudioLanguageTextBox = null!;
    private ItemsControl AudioLanguagesItemsControl = null!;
    private TextBox SourceLanguageTextBox = null!;
    private TextBox RecognizedTranslationLanguageTextBox = null!;
    private TextBlock RecognizedTranslationModeLabel = null!;
    private ComboBox RecognizedModeComboBox = null!;
    private TextBox TranslationLanguageTextBox = null!;
    private TextBlock RecognizedTranslationHintTextBlock = null!;
    private TextBlock DescriptionCounterText = null!;
    private TextBox DescriptionTextBox = null!;
    private TextBlock ErrorText = null!;
    private Border ErrorBorder = null!;
    private Button DeleteButton = null!;

    /// <summary>
    /// A new template when none is given; otherwise the given one is edited (it is not changed:
    /// the edited copy is in Result after a save).
    /// </summary>
    public TemplateEditorWindow(TemplateModel? template = null)
    {
        _isEdit = template != null;
        _source = template ?? new TemplateModel();
        // The order matters: the controls must exist before they are looked up, and the lookup
        // must finish before anything below sets ItemsSource or Text.
        BuildLayout();
        FindNamedControls();

        // Index 1 means LONG and any other index means SHORT, both here and in TrySave.
        AnswerTypeComboBox.ItemsSource = new[] { "Короткий", "Развёрнутый" }.Select(T).ToList();
        CvTextSizeComboBox.ItemsSource = CvTextSizePercentOptions.Select(x => x + "%").ToList();
        RecognizedModeComboBox.ItemsSource = RecognizedModeOptions.Select(x => T(x.Text)).ToList();
        // Each language string is shown as a removable chip from CreateLanguageChip, and the chips
        // wrap onto new rows.
        AudioLanguagesItemsControl.ItemTemplate = new FuncDataTemplate<string>((language, _) => CreateLanguageChip(language));
        AudioLanguagesItemsControl.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());
        AudioLanguagesItemsControl.ItemsSource = _audioLanguages;

        // A new template takes its source language from config; an edited one keeps its stored
        // value, blank if it was empty.
        var sourceLanguage = _isEdit ? NormalizeLanguage(_source.SourceLanguage, string.Empty) : GetDefaultSourceLanguage();
        NameTextBox.Text = _source.Name;
        AnswerTypeComboBox.SelectedIndex = _source.AnswerType == TemplateAnswerType.LONG ? 1 : 0;
        // Index 1 selects 50 from CvTextSizePercentOptions.
        CvTextSizeComboBox.SelectedIndex = 1;
        SourceLanguageTextBox.Text = sourceLanguage;
        RecognizedTranslationLanguageTextBox.Text = NormalizeLanguage(_source.RecognizedPhrasesTranslationLanguage, string.Empty);
        TranslationLanguageTextBox.Text = NormalizeLanguage(_source.TranslationLanguage, string.Empty);
        // FindIndex returns -1 for a mode that is not in the table, and Math.Max turns that into
        // index 0, which is AUTO.
        RecognizedModeComboBox.SelectedIndex = Math.Max(0, Array.FindIndex(RecognizedModeOptions, x => x.Mode == _source.RecognizedTranslationMode));
        // Every language goes through AddAudioLanguage, so entries that are blank or that repeat
        // after normalisation are dropped.
        foreach (var language in _isEdit ? _source.AudioLanguages.Select(x => NormalizeLanguage(x, string.Empty)) : GetDefaultAudioLanguages(sourceLanguage))
            AddAudioLanguage(language);
        DescriptionTextBox.Text = _source.Description;

        CloseButton.Click += OnBackgroundClick;
        // Pressing the left button on the header bar starts a window move drag.
        HeaderBar.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(HeaderBar).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };
        DescriptionTextBox.TextChanged += (_, _) => UpdateDescriptionCounter();
        RecognizedTranslationLanguageTextBox.TextChanged += OnRecognizedTranslationLanguageChanged;
        RecognizedModeComboBox.SelectionChanged += OnRecognizedModeChanged;
        // Pressing Enter in the language box does the same as the add button.
        AudioLanguageTextBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                AddAudioLanguageButton_Click(this, new RoutedEventArgs());
        };

        DeleteButton.IsVisible = _isEdit;
        UpdateTitle();
        // These run after all values are loaded, so the enabled state, the label opacity, the hint
        // and the counter match the loaded template.
        UpdateRecognizedTranslationModeState();
        UpdateDescriptionCounter();
        TranslationManager.ApplyTranslations(this);
    }

    /// <summary>
    /// The edited template after Save closed the window with true.
    /// </summary>
    public TemplateModel? Result { get; private set; }

    /// <summary>
    /// Delete closed the window with true: the caller removes the template.
    /// </summary>
    public bool DeleteRequested { get; private set; }

    private void FindNamedControls()
    {
        // Throws with the control's name as the message, so a renamed control fails during
        // construction rather than later as a null reference.
        T Find<T>(string name) where T : Control => this.FindControl<T>(name) ?? throw new InvalidOperationException(name);

        HeaderBar = Find<Grid>("HeaderBar");
        TitleTextBlock = Find<TextBlock>("TitleTextBlock");
        CloseButton = Find<Button>("CloseButton");
        NameTextBox = Find<TextBox>("NameTextBox");
        AnswerTypeComboBox = Find<ComboBox>("AnswerTypeComboBox");
        CvTextSizeComboBox = Find<ComboBox>("CvTextSizeComboBox");
        GenerateCvDescriptionButton = Find<Button>("GenerateCvDescriptionButton");
        CvFilePathTextBlock = Find<TextBlock>("CvFilePathTextBlock");
        CvGenerationProgressBar = Find<ProgressBar>("CvGenerationProgressBar");
        AudioLanguageTextBox = Find<TextBox>("AudioLanguageTextBox");
        AudioLanguagesItemsControl = Find<ItemsControl>("AudioLanguagesItemsControl");
        SourceLanguageTextBox = Find<TextBox>("SourceLanguageTextBox");
        RecognizedTranslationLanguageTextBox = Find<TextBox>("RecognizedTranslationLanguageTextBox");
        RecognizedTranslationModeLabel = Find<TextBlock>("RecognizedTranslationModeLabel");
        RecognizedModeComboBox = Find<ComboBox>("RecognizedModeComboBox");
        TranslationLanguageTextBox = Find<TextBox>("TranslationLanguageTextBox");
        RecognizedTranslationHintTextBlock = Find<TextBlock>("RecognizedTranslationHintTextBlock");
        DescriptionCounterText = Find<TextBlock>("DescriptionCounterText");
        DescriptionTextBox = Find<TextBox>("DescriptionTextBox");
        ErrorText = Find<TextBlock>("ErrorText");
        ErrorBorder = Find<Border>("ErrorBorder");
        DeleteButton = Find<Button>("DeleteButton");
    }

    /// <summary>
    /// The description limit of the selected AI model; 0 while the models are not loaded, which
    /// leaves the description unlimited.
    /// </summary>
    private static int GetMaxDescriptionLength()
    {
        // Any exception from the lookup is logged and turned into 0, and every caller reads 0 as
        // no limit.
        try
        {
            return AiModelHelper.GetMaxTemplateSize(AppState.RuntimeConfig?.AiModel ?? string.Empty);
        }
        catch (Exception ex)
        {
            LogHelper.Log("[TemplateEditor] Template size limit unknown: " + ex.Message);
            return 0;
        }
    }

    private void UpdateDescriptionCounter()
    {
        var length = DescriptionTextBox.Text?.Length ?? 0;
        var max = GetMaxDescriptionLength();
        // The limit is shown only when it is positive and below int.MaxValue. For example, 1234
        // characters with a limit of 5000 reads "1.234 / 5.000", while a limit of 0 shows only
        // "1.234".
        DescriptionCounterText.Text = max is > 0 and < int.MaxValue
            ? FormatNumber(length) + " / " + FormatNumber(max)
            : FormatNumber(length);
    }

    /// <summary>
    /// The translation mode matters only with a language to translate recognised text to; the
    /// hint tells how the automatic modes run.
    /// </summary>
    private void UpdateRecognizedTranslationModeState()
    {
        var hasLanguage = !string.IsNullOrWhiteSpace(RecognizedTranslationLanguageTextBox.Text);
        RecognizedModeComboBox.IsEnabled = hasLanguage;
        RecognizedTranslationModeLabel.Opacity = hasLanguage ? 1 : 0.5;
        // With no selection (index -1) the mode counts as AUTO, so the hint still follows the
        // default.
        var index = RecognizedModeComboBox.SelectedIndex;
        var mode = index >= 0 ? RecognizedModeOptions[index].Mode : RecognizedTranslationMode.AUTO;
        // The hint shows only when a language is entered and the mode is one of the two automatic
        // ones.
        RecognizedTranslationHintTextBlock.IsVisible = hasLanguage
            && mode is RecognizedTranslationMode.AUTO or RecognizedTranslationMode.AUTO_AND_BUTTON;
    }

    private Control CreateLanguageChip(string language)
    {
        var removeButton = new Button
        {
            Classes = { "chip-remove" },
            Content = new global::Avalonia.Controls.Shapes.Path
            {
                Classes = { "chip-close-path" },
                IsHitTestVisible = false,
                Data = Geometry.Parse("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z")
            }
        };
        // The handler captures this chip's string. Remove deletes the first equal entry, which is
        // the only one because AddAudioLanguage rejects duplicates.
        removeButton.Click += (_, _) => _audioLanguages.Remove(language);
        return new Border
        {
            Classes = { "language-chip" },
            Child = new StackPanel
            {
                Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                Spacing = 6,
                Children = { new TextBlock { Text = language }, removeButton }
            }
        };
    }

    private void AddAudioLanguage(string language)
    {
        // The comparison ignores case, so "english" is skipped when "English" is already present,
        // and the first spelling is the one kept.
        if (!string.IsNullOrWhiteSpace(language) && !_audioLanguages.Contains(language, StringComparer.OrdinalIgnoreCase))
            _audioLanguages.Add(language);
    }

    private void AddAudioLanguageButton_Click(object? sender, RoutedEventArgs e)
    {
        // Blank input normalises to empty and is ignored, but the box is cleared in either case.
        AddAudioLanguage(NormalizeLanguage(AudioLanguageTextBox.Text, string.Empty));
        AudioLanguageTextBox.Text = string.Empty;
    }

    private async void SelectCvFileButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = T("Выбрать файл"),
                AllowMultiple = false,
                FileTypeFilter = BuildFileTypes("cv_file_filter")
            });
            // Cancelling the picker returns no files and leaves any earlier selection in place.
            if (files.Count == 0)
                return;

            _selectedCvFile = files[0];
            ShowSelectedCvFile();
        }
        catch (Exception ex)
        {
            LogHelper.Log("[TemplateEditor] CV file pick failed: " + ex.Message, ex);
            // Nothing awaits an async void handler, so every failure has to be caught and shown
            // here.
            ShowError(ex.Message);
        }
    }

    private async void GenerateCvDescriptionButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_selectedCvFile == null)
            return;

        // The button stays disabled and the progress bar visible for the whole request, and
        // finally restores both on success or failure. Hiding the error border first clears any
        // earlier message.
        GenerateCvDescriptionButton.IsEnabled = false;
        CvGenerationProgressBar.IsVisible = true;
        ErrorBorder.IsVisible = false;
        try
        {
            await using var stream = await _selectedCvFile.OpenReadAsync();
            var description = await GenerateCvDescriptionAsync(stream, _selectedCvFile.Name);
            var max = GetMaxDescriptionLength();
            // A reply longer than the limit is cut to max characters. For example, with a limit of
            // 4000, a 4300-character reply keeps its first 4000, so TrySave will not reject it
            // later.
            DescriptionTextBox.Text = max > 0 && description.Length > max ? description[..max] : description;
        }
        catch (Exception ex)
        {
            LogHelper.Log("[TemplateEditor] CV description failed: " + ex.Message, ex);
            ShowError(T("Не удалось сгенерировать описание: ") + ex.Message);
        }
        finally
        {
            CvGenerationProgressBar.IsVisible = false;
            GenerateCvDescriptionButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads the CV's text and asks the answer server for a candidate description of the chosen
    /// share of the template size; like the other answer requests, only with a subscription.
    /// </summary>
    internal async Task<string> GenerateCvDescriptionAsync(Stream cvStream, string fileName)
    {
        // The subscription is checked first, so without it no file is read and no request is sent.
        if (!SubscriptionService.IsSubscriptionExists(AppState.UserId, SubscriptionType.COMPLEX))
            throw new InvalidOperationException(Tr("answer_impossible_no_subscription"));

        var cvText = await ReadCvTextAsync(cvStream, fileName);
        if (string.IsNullOrWhiteSpace(cvText))
            throw new InvalidOperationException(T("В файле нет текста"));

        // Clamp turns a missing selection (-1) or an out-of-range index into a valid one; -1 gives
        // 25.
        var percent = CvTextSizePercentOptions[Math.Clamp(CvTextSizeComboBox.SelectedIndex, 0, CvTextSizePercentOptions.Length - 1)];
        var max = GetMaxDescriptionLength();
        // The size phrase is added only when the limit is finite and positive. A limit of 6000 at
        // 50 asks for at most 3000 characters. The integer math multiplies before it divides, so
        // 4999 at 25 gives 1249.
        var size = max is > 0 and < int.MaxValue ? $" длиной не более {max * percent / 100} символов" : string.Empty;
        var request = new Models.AnswerRequestModel
        {
            UserId = AppState.UserId ?? string.Empty,
            Language = TranslationManager.GetCurrentLanguageTag(),
            AiModel = AppState.RuntimeConfig?.AiModel ?? "CHAT_GPT_AUTO",
            ManualRequest = true,
            Text = $"Составь описание кандидата по резюме{size} от первого лица для ответов на собеседовании.\n\n{cvText}"
        };

        // The client lives only for this call and has a three-minute timeout; both the client and
        // the response are disposed by the using declarations.
        using var http = Rest.HttpClientProvider.CreateClient(TimeSpan.FromMinutes(3));
        using var response = await http.PostAsync(
            Const.REST_SERVER_URI + "/getAnswerStream2",
            new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json"));
        // A status that is not a success throws here, and the click handler shows that as the
        // error.
        response.EnsureSuccessStatusCode();
        // The whole body is read as one string and then trimmed.
        return (await response.Content.ReadAsStringAsync()).Trim();
    }

    /// <summary>
    /// DOCX is read from its document part, RTF without its control words; other files as UTF-8
    /// text.
    /// </summary>
    private static async Task<string> ReadCvTextAsync(Stream stream, string fileName)
    {
        // The extension is lower-cased, so ".DOCX" is handled the same as ".docx".
        var extension = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
        if (extension == ".docx")
        {
            // A DOCX file is a zip archive. If the document part is missing, the exception message
            // is the entry name.
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
            var part = zip.GetEntry("word/document.xml") ?? throw new InvalidOperationException("word/document.xml");
            await using var partStream = part.Open();
            var document = await System.Xml.Linq.XDocument.LoadAsync(partStream, System.Xml.Linq.LoadOptions.None, CancellationToken.None);
            System.Xml.Linq.XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            // Each w:p paragraph becomes one line made of its w:t text runs joined with no
            // separator; every other element is dropped.
            return string.Join('\n', document.Descendants(w + "p")
                .Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value))));
        }

        using var reader = new StreamReader(stream, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        if (extension == ".rtf")
        {
            // \par and \pard become newlines first, because the general control-word removal below
            // would otherwise erase them.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\\par[d]?\s?", "\n");
            // Next, control words such as \b0 or \fs24 are removed together with one optional
            // trailing space, and so are all braces. Control symbols and escaped characters stay
            // in the text.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\\[a-z]+-?\d* ?|[{}]", string.Empty);
        }

        return text.Trim();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBorder.IsVisible = true;
    }

    private void DeleteButton_Click(object? sender, RoutedEventArgs e)
    {
        // The flag is set before closing, so it is already true when the caller reads it after the
        // window closes.
        DeleteRequested = true;
        Close(true);
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
        => Close(false);

    private void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        if (TrySave())
            Close(true);
    }

    /// <summary>
    /// Checks the name and the description size and builds Result; false shows the reason.
    /// </summary>
    internal bool TrySave()
    {
        // The name is trimmed, so a name of only spaces counts as empty. The description is not
        // trimmed and its length is counted as entered.
        var name = NameTextBox.Text?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            ShowError(T("Введите название шаблона"));
            return false;
        }

        var description = DescriptionTextBox.Text ?? string.Empty;
        var max = GetMaxDescriptionLength();
        // This uses the same rule as the counter: a limit of 0 means unlimited.
        if (max > 0 && description.Length > max)
        {
            ShowError(Tf("max_template_size", FormatNumber(max)));
            return false;
        }

        var modeIndex = RecognizedModeComboBox.SelectedIndex;
        // A new model is built on every successful save. The language fields are normalised again,
        // and AudioLanguages is copied into a new list, so later chip edits do not change Result.
        Result = new TemplateModel
        {
            Name = name,
            Description = description,
            AnswerType = AnswerTypeComboBox.SelectedIndex == 1 ? TemplateAnswerType.LONG : TemplateAnswerType.SHORT,
            SourceLanguage = NormalizeLanguage(SourceLanguageTextBox.Text, string.Empty),
            RecognizedPhrasesTranslationLanguage = NormalizeLanguage(RecognizedTranslationLanguageTextBox.Text, string.Empty),
            TranslationLanguage = NormalizeLanguage(TranslationLanguageTextBox.Text, string.Empty),
            RecognizedTranslationMode = modeIndex >= 0 ? RecognizedModeOptions[modeIndex].Mode : RecognizedTranslationMode.AUTO,
            TranslateAnswerToSourceLanguage = _source.TranslateAnswerToSourceLanguage,
            AudioLanguages = _audioLanguages.ToList()
        };
        // A previous error is cleared only on success.
        ErrorBorder.IsVisible = false;
        return true;
    }
    /// <summary>
    /// Share of the description limit to request, in percent. The index matches the
    /// CvTextSizeComboBox items.
    /// </summary>
    private static readonly int[] CvTextSizePercentOptions = [25, 50, 75];

    private static string NormalizeLanguage(string? value, string fallback)
    {
        // Null or whitespace returns the fallback, which every call here passes as an empty
        // string.
        var normalized = value?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(normalized)
            ? fallback
            : WhisperLanguageCodes.CodeOrNameToDisplayName(normalized);
    }

    private static string GetDefaultSourceLanguage()
    {
        // Reads the configured language, or the built-in default when the key is missing, and
        // converts it to a display name.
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

        // The configured list is used when any entry survives. Otherwise the result is a fixed
        // language plus the source language, with blanks dropped and duplicates removed, so a
        // source language equal to the fixed one appears once.
        if (configured.Count > 0)
            return configured;

        return new[] { "Английский", sourceLanguage }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string FormatNumber(int value)
        => value.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", ".");

    /// <summary>
    /// T translates a literal UI text, Tr looks up a translation by key, and Tf formats a keyed
    /// text with arguments.
    /// </summary>
    private static string T(string text)
        => TranslationManager.TranslateUiText(text);

    private static string Tr(string key)
        => TranslationManager.GetUiTranslation(key);

    private static string Tf(string key, params object[] args)
        => TranslationManager.FormatUi(key, args);

    private static IReadOnlyList<FilePickerFileType> BuildFileTypes(string filterKey)
    {
        // The translated filter holds alternating name and pattern chunks separated by '|', with
        // patterns separated by ';'. "Docs|*.pdf;*.docx" gives one type, and a final chunk with no
        // partner is skipped by the i + 1 bound.
        var chunks = TranslationManager.GetTranslation(filterKey).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var result = new List<FilePickerFileType>();
        for (int i = 0; i + 1 < chunks.Length; i += 2)
        {
            var patterns = chunks[i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            result.Add(new FilePickerFileType(TranslationManager.TranslateUiText(chunks[i])) { Patterns = patterns });
        }

        // When the translation yields no pairs, a default CV filter is used instead.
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

    /// <summary>
    /// The title key depends on whether an existing template is being edited.
    /// </summary>
    private string UpdateTitle()
        => TitleTextBlock.Text = _isEdit ? Tr("template_edit_title") : Tr("template_add_title");

    private void OnBackgroundClick(object? sender, RoutedEventArgs e)
        => Close(false);

    private void ShowSelectedCvFile()
    {
        // The caller sets _selectedCvFile before this runs; enabling the button here is what lets
        // generation start.
        CvFilePathTextBlock.Text = _selectedCvFile!.Name;
        GenerateCvDescriptionButton.IsEnabled = true;
    }
}
