namespace Melvalin.Avalonia.Services;

/// <summary>
/// Theme colours as "#RRGGBB" strings; the defaults are the Dark theme, and other themes derive
/// from it with `with`.
/// </summary>
internal sealed record ApplicationThemePalette
{
    public string WindowBackground { get; init; } = "#1E1F22";
    public string DialogBackground { get; init; } = "#25262A";
    public string DialogHeaderBackground { get; init; } = "#25262A";
    public string TrainingDialogBackground { get; init; } = "#25262A";
    public string Foreground { get; init; } = "#E6E6E6";
    public string ButtonBackground { get; init; } = "#2B2D31";
    public string ButtonBorder { get; init; } = "#3A3D42";
    public string BottomControlBorder { get; init; } = "#3A3D42";
    public string BottomControlHoverBackground { get; init; } = "#34373C";
    public string BottomControlPressedBackground { get; init; } = "#3E4146";
    public string HeaderBackground { get; init; } = "#1E1F22";
    public string SidebarBackground { get; init; } = "#232428";
    public string ContentBackground { get; init; } = "#232428";
    public string CardBackground { get; init; } = "#2B2D31";
    public string InputBackground { get; init; } = "#2B2D31";
    public string ButtonHoverBackground { get; init; } = "#34373C";
    public string ButtonPressedBackground { get; init; } = "#3E4146";
    public string Accent { get; init; } = "#3B82F6";
    public string AccentHover { get; init; } = "#2563EB";
    public string ChatBackground { get; init; } = "#1E1F22";
    public string VoiceMessageBackground { get; init; } = "#3A3226";
    public string VoiceMessageText { get; init; } = "#FFC993";
    public string MicrophoneMessageBackground { get; init; } = "#4A3A22";
    public string MicrophoneMessageText { get; init; } = "#FFC993";
    public string AiMessageBackground { get; init; } = "#1E1F22";
    public string AiMessageText { get; init; } = "#E6E6E6";
    public string TranslationMessageBackground { get; init; } = "#1F3A30";
    public string TranslationMessageText { get; init; } = "#8CFFD1";
    public string SystemMessageBackground { get; init; } = "#5A2424";
    public string SystemMessageText { get; init; } = "#9DEEE0";
    public string QuestionInputBackground { get; init; } = "#2B2D31";
    public string OverlayButtonBackground { get; init; } = "#2B2D31";
    public string OverlayButtonForeground { get; init; } = "#E6E6E6";
    public string OverlayButtonBorder { get; init; } = "#3A3D42";
    public string MutedForeground { get; init; } = "#9CA3AF";
    public string ResizeHintForeground { get; init; } = "#A0A0A0";
    public string TabBackground { get; init; } = "#1E1F22";
    public string TabForeground { get; init; } = "#E6E6E6";
    public string TabSelectedBackground { get; init; } = "#34373C";
    public string TabSelectedForeground { get; init; } = "#FFFFFF";
    public string DisabledButtonBackground { get; init; } = "#2A2A2A";
    public string ActionButtonDisabledBackground { get; init; } = "#1E1F22";
    public string DisabledButtonForeground { get; init; } = "#7A7A7A";
    public string DisabledButtonBorder { get; init; } = "#3A3A3A";
    public double DisabledButtonOpacity { get; init; } = 0.65;
    public string PositiveForeground { get; init; } = "#6CCB70";
    public string WarningForeground { get; init; } = "#F59E0B";
    public string WarningBackground { get; init; } = "#3A2F12";
    public string ErrorForeground { get; init; } = "#F87171";
    public string SliderAccent { get; init; } = "#8A8A8A";
    public string SliderThumb { get; init; } = "#B0B0B0";
    public string SliderAccentHover { get; init; } = "#A8A8A8";
    public string SliderThumbPressed { get; init; } = "#C8C8C8";
    public string SliderTrack { get; init; } = "#4A4A4A";
    public string MainChromeBackground { get; init; } = "#1E1F22";
    public string MainSidebarBlockBackground { get; init; } = "#232428";
    public string MarkdownAccent { get; init; } = "#5EEAD4";
}
