using System.Reflection;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// The main window's visual settings, read from the config keys of the same names.
/// </summary>
internal sealed class StartupVisualSettings
{
    /// <summary>
    /// Load keeps these initial values for any key the config lacks, so they are the defaults.
    /// </summary>
    public double WindowWidth { get; set; } = -1;
    public double WindowHeight { get; set; } = -1;
    public double WindowLeft { get; set; } = -1;
    public double WindowTop { get; set; } = -1;
    public double WindowOpacity { get; set; } = 1;
    public bool IsTopMost { get; set; } = true;
    public bool ShowInTaskBar { get; set; }
    public bool AutoChangeMouseCursor { get; set; }
    public string Theme { get; set; } = "Light";
    public string Language { get; set; } = "ru";
    public string InterfaceMode { get; set; } = InterfaceModeSettings.Mini;
    public string ChatDisplayDirection { get; set; } = "FROM_DOWN";
    public double FontSize { get; set; } = MainVisualSettingsStore.DefaultFontSize;
    public double MaxFontSize { get; set; } = 26;
    public double HelperButtonsOpacity { get; set; } = 0.5;
    public string HelperButtonsPlacement { get; set; } = "BottomRightVertical";
    public bool HoverAnswerEnabled { get; set; }
    public bool HoverShotEnabled { get; set; }
    public bool KnowledgeEnabled { get; set; }
    public bool ShowKnowledgeButton { get; set; }
    public string SttModel { get; set; } = "MULTI_LANG_STREAM";
    public string MultiLangModelMode { get; set; } = "BY_SILENCE";
    public string RecognizeMode { get; set; } = "AUTO";
    public bool ShowCpuUsage { get; set; }
    public bool ShowPopupHints { get; set; } = true;
    public bool ShowQuestionInputLine { get; set; } = true;
    public bool ShowTransparencySlider { get; set; } = true;

    public static StartupVisualSettings Load()
    {
        var config = AppState.Config;
        var settings = new StartupVisualSettings();
        // Every public instance property is filled from the config key of its own name, so
        // renaming a property changes the key it reads and adding one adds a key.
        foreach (var property in typeof(StartupVisualSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // The current value is passed as the default, and strings go through GetString rather
            // than the typed Get.
            if (config.Contains(property.Name))
                property.SetValue(settings, property.PropertyType == typeof(string)
                    ? config.GetString(property.Name, (string)property.GetValue(settings)!)
                    : config.Get(property.Name, property.GetValue(settings), property.PropertyType));
        }

        return settings;
    }
}
