using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// A combo box entry of the settings window: the stored value and the text shown for it.
/// </summary>
internal sealed record Option(string Value, string Text)
{
    public override string ToString() => Text;
}

/// <summary>
/// A combo box entry with a stored integer value.
/// </summary>
internal sealed record IntOption(int Value, string Text)
{
    public override string ToString() => Text;
}

/// <summary>
/// The slider, swatch and hex box of one interface colour row.
/// </summary>
internal sealed record InterfaceColorControls(HueColorSlider Slider, Border Swatch, TextBox ValueText);

/// <summary>
/// One row of the AI-model hotkey dialog: the action and the model it selects.
/// </summary>
internal sealed class AiModelHotkeyRow
{
    public AiModelHotkeyRow(HotkeyActionConfig action, int number)
    {
        Action = action;
        Number = number;
        AiModelHotkeyActions.TryGetSelection(action.Id, out var selection);
        Selection = selection;
    }

    public HotkeyActionConfig Action { get; }
    public int Number { get; }
    public AiModelHotkeySelection Selection { get; }
}

/// <summary>
/// A modifier-key protection setting and the hotkey that toggles it.
/// </summary>
internal sealed record ModifierProtectionHotkeyBinding(string ConfigKey, string HotkeyActionId, string LabelTranslationKey, string DisplayName, string Category);

internal static class HotkeyActionVisibility
{
    /// <summary>
    /// The knowledge-base answer is listed only while the knowledge base is offered in settings.
    /// </summary>
    public static bool IsVisibleInSettings(string actionId)
        => SettingsFeatureAvailability.IsKnowledgeBaseVisible
           || !string.Equals(actionId, "GetAnswerWithKnowledge", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Turns a key or mouse press into gesture text as HotkeyGestureMatcher reads it, e.g.
/// "Ctrl+Shift+S"; an empty string when the press is no gesture.
/// </summary>
internal static class HotkeyGestureFormatter
{
    public static string Format(KeyEventArgs e)
    {
        if (e.Key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin or Key.Tab or Key.Escape)
            return string.Empty;

        var key = e.Key is >= Key.D0 and <= Key.D9 ? (e.Key - Key.D0).ToString(CultureInfo.InvariantCulture) : e.Key.ToString();
        return Join(e.KeyModifiers, key);
    }

    public static string Format(PointerPressedEventArgs e, Control control)
    {
        var button = e.GetCurrentPoint(control).Properties.PointerUpdateKind switch
        {
            PointerUpdateKind.MiddleButtonPressed => HotkeyMouseButton.Middle,
            PointerUpdateKind.XButton1Pressed => HotkeyMouseButton.XButton1,
            PointerUpdateKind.XButton2Pressed => HotkeyMouseButton.XButton2,
            _ => HotkeyMouseButton.None
        };
        return button == HotkeyMouseButton.None ? string.Empty : Join(e.KeyModifiers, button.ToString());
    }

    private static string Join(KeyModifiers modifiers, string key)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(KeyModifiers.Meta)) parts.Add("Cmd");
        if (modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
        parts.Add(key);
        return string.Join("+", parts);
    }
}

internal static class SettingsBoundsResolver
{
    /// <summary>
    /// 0.35 as a percentage gives "35%", an integer slider "12", any other value "0.35".
    /// </summary>
    public static string FormatSliderValue(double value, bool percent, bool asInt)
    {
        if (percent)
            return Math.Round(value * 100).ToString(CultureInfo.InvariantCulture) + "%";
        return asInt
            ? Math.Round(value).ToString(CultureInfo.InvariantCulture)
            : Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);
    }
}

internal static class SettingsSelectorText
{
    /// <summary>
    /// A template without a name is listed as "—".
    /// </summary>
    public static string PromptTemplateName(PromptTemplateModel template)
        => string.IsNullOrWhiteSpace(template.Name) ? "—" : template.Name.Trim();
}

internal static class AiModelComboBoxPresentation
{
    /// <summary>
    /// The human name with the thinking level, e.g. "GPT-5 / high".
    /// </summary>
    public static string BuildDisplayTitle(AiModelDto model)
    {
        var name = string.IsNullOrWhiteSpace(model.HumanName) ? model.TechnicalName : model.HumanName;
        return string.IsNullOrWhiteSpace(model.ThinkingLevel) ? name : name + " / " + model.ThinkingLevel;
    }

    /// <summary>
    /// Shows each model by its title, with the description as a tooltip.
    /// </summary>
    public static void Configure(ComboBox combo)
    {
        combo.MinWidth = 260;
        combo.ItemTemplate = new FuncDataTemplate<AiModelDto>((model, _) =>
        {
            var text = new TextBlock { Text = model is null ? string.Empty : BuildDisplayTitle(model), VerticalAlignment = VerticalAlignment.Center };
            if (!string.IsNullOrWhiteSpace(model?.Description))
                ToolTip.SetTip(text, model.Description);
            return text;
        });
    }
}

/// <summary>
/// Where shots are saved: the "ScreenshotDirectory" setting, or the screenshots folder in the user
/// data folder when it is blank.
/// </summary>
internal static class ScreenshotDirectoryService
{
    public static string GetConfiguredDirectory(JsonConfigStore config) => ResolveDirectory(config);

    public static string ResolveDirectory(JsonConfigStore config)
        => TryNormalizeDirectory(config.GetString("ScreenshotDirectory", string.Empty), out var directory)
            ? directory
            : UserDataPaths.ScreenshotsDirectory;

    public static void SetConfiguredDirectory(JsonConfigStore config, string directory)
        => config.SetString("ScreenshotDirectory", directory);

    public static bool TryNormalizeDirectory(string? path, out string directory)
    {
        directory = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
            return false;
        try
        {
            directory = Path.GetFullPath(path.Trim());
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
