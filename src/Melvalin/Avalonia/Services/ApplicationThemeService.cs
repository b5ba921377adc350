/*
 * Turns a theme name and a few stored color settings into Avalonia resource brushes for the
 * running application. A theme string is normalized to Light or Dark, which selects one of two
 * static palettes. ApplyFromConfig writes the normalized name back to the config, sets the
 * application's theme variant and fills the application resources from that palette, the
 * configured border and icon colors and the effective chat background. Keys that already hold a
 * SolidColorBrush are recolored in place rather than replaced, and alias keys are pointed at the
 * same objects after their source keys are written, so later recoloring reaches every key sharing
 * a brush. ApplyThemeAndDefaultChatColors writes theme, text rendering mode and default chat
 * colors into the config before calling ApplyFromConfig, while ApplyInterfaceColorsFromConfig
 * refreshes only the border, combo box and header accent brushes. Hex helpers normalize and parse
 * color strings, turning malformed input into a fallback or black.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Applies Melvalin Avalonia theme colors from full Avalonia-compatible hex strings.
/// </summary>
internal static class ApplicationThemeService
{
    /// <summary>
    /// Theme names as stored under the Theme config key; NormalizeTheme folds LegacyLightGrayTheme
    /// into LightTheme and anything unrecognized into DarkTheme, which is also DefaultTheme.
    /// </summary>
    public const string DarkTheme = "Dark";
    public const string LightTheme = "Light";
    public const string LegacyLightGrayTheme = "LightGray";
    public const string DefaultTheme = DarkTheme;
    /// <summary>
    /// Config keys read through GetConfiguredColor; the matching defaults below are used whenever
    /// the stored value is missing or is not exactly six hex digits, whatever the theme.
    /// </summary>
    public const string BorderColorConfigKey = "InterfaceBorderColor";
    public const string MainIconColorConfigKey = "MainWindowIconColor";
    public const string DefaultBorderColor = "#4C673C";
    public const string DefaultMainIconColor = "#8BEB65";
    /// <summary>
    /// Values stored under the TextRenderingMode config key by ApplyThemeAndDefaultChatColors,
    /// picked by GetDefaultTextRenderingMode.
    /// </summary>
    public const string AntialiasTextRenderingMode = "Antialias";
    public const string SubpixelAntialiasTextRenderingMode = "SubpixelAntialias";

    /// <summary>
    /// Created with no initializer, so every dark color comes from ApplicationThemePalette's own
    /// property initial values; GetPalette returns it for every theme that does not normalize to
    /// Light.
    /// </summary>
    private static readonly ApplicationThemePalette DarkPalette = new();

    /// <summary>
    /// Palette for Light and for the legacy LightGray name; the legacy palette is copied from this
    /// one with a with expression, so any property it does not override keeps these values.
    /// </summary>
    private static readonly ApplicationThemePalette LightPalette = new()
    {
        WindowBackground = "#FFFFFF",
        DialogBackground = "#FCFCFC",
        DialogHeaderBackground = "#FCFCFC",
        TrainingDialogBackground = "#FCFCFC",
        Foreground = "#20242A",
        ButtonBackground = "#FFFFFF",
        ButtonBorder = "#E1E5EA",
        BottomControlBorder = "#E1E5EA",
        BottomControlHoverBackground = "#ECEFF3",
        BottomControlPressedBackground = "#D7DDE5",
        HeaderBackground = "#FFFFFF",
        SidebarBackground = "#F9FAFB",
        ContentBackground = "#F9FAFB",
        CardBackground = "#FFFFFF",
        InputBackground = "#FFFFFF",
        ButtonHoverBackground = "#ECEFF3",
        ButtonPressedBackground = "#E1E6EC",
        Accent = "#2563EB",
        AccentHover = "#1D4ED8",
        ChatBackground = "#FFFFFF",
        VoiceMessageBackground = "#FFE9C8",
        VoiceMessageText = "#FFC993",
        MicrophoneMessageBackground = "#FFD799",
        MicrophoneMessageText = "#FFC993",
        AiMessageBackground = "#FFFFFF",
        AiMessageText = "#000000",
        TranslationMessageBackground = "#DFF3EA",
        TranslationMessageText = "#8CFFD1",
        SystemMessageBackground = "#C93F3F",
        SystemMessageText = "#9DEEE0",
        QuestionInputBackground = "#FFFFFF",
        OverlayButtonBackground = "#FFFFFF",
        OverlayButtonForeground = "#20242A",
        OverlayButtonBorder = "#E1E5EA",
        MutedForeground = "#6B7280",
        ResizeHintForeground = "#666666",
        TabBackground = "#FFFFFF",
        TabForeground = "#20242A",
        TabSelectedBackground = "#F5F7FA",
        TabSelectedForeground = "#20242A",
        DisabledButtonBackground = "#E8E8E8",
        ActionButtonDisabledBackground = "#FFFFFF",
        DisabledButtonForeground = "#8A8A8A",
        DisabledButtonBorder = "#D0D0D0",
        DisabledButtonOpacity = 0.65,
        PositiveForeground = "#2F7D32",
        WarningForeground = "#D97706",
        WarningBackground = "#FFF4D6",
        ErrorForeground = "#8A1F1F",
        SliderAccent = "#A0A0A0",
        SliderThumb = "#9C9C9C",
        SliderAccentHover = "#787878",
        SliderThumbPressed = "#666666",
        SliderTrack = "#B8B8B8",
        MainChromeBackground = "#FFFFFF",
        MainSidebarBlockBackground = "#FFFFFF",
        MarkdownAccent = "#0F766E"
    };

    // Former "LightGray" variant; only its chat color values are still used,
    // the theme name itself now maps to Light.
    private static readonly ApplicationThemePalette LegacyLightGrayPalette = LightPalette with
    {
        WindowBackground = "#F7F7F7",
        DialogBackground = "#FCFCFC",
        DialogHeaderBackground = "#FCFCFC",
        TrainingDialogBackground = "#FCFCFC",
        ContentBackground = "#F1F1F1",
        CardBackground = "#FFFFFF",
        HeaderBackground = "#E4E4E4",
        ButtonBorder = "#D1D5DB",
        ChatBackground = "#F7F7F7",
        VoiceMessageBackground = "#E0E0E0",
        MicrophoneMessageBackground = "#CFCFCF",
        AiMessageBackground = "#EAEAEA",
        AiMessageText = "#000000",
        TranslationMessageBackground = "#E4E4E4",
        TranslationMessageText = "#000000",
        SystemMessageBackground = "#D9534F",
        SystemMessageText = "#FFFFFF",
        QuestionInputBackground = "#FFFFFF",
        TabSelectedBackground = "#DADADA"
    };

    /// <summary>
    /// Case-insensitive match, so "light" and "LIGHTGRAY" both give "Light"; null, empty and any
    /// other text give "Dark", since string.Equals with a null operand is false. The result is
    /// always one of the two constants, so callers can compare it ordinally.
    /// </summary>
    public static string NormalizeTheme(string theme)
        => string.Equals(theme, LightTheme, StringComparison.OrdinalIgnoreCase)
           || string.Equals(theme, LegacyLightGrayTheme, StringComparison.OrdinalIgnoreCase)
            ? LightTheme
            : DarkTheme;

    /// <summary>
    /// Goes through NormalizeTheme, so "LightGray" yields the plain Light palette, not the legacy
    /// one.
    /// </summary>
    public static ApplicationThemePalette GetPalette(string theme)
        => NormalizeTheme(theme) == LightTheme ? LightPalette : DarkPalette;

    /// <summary>
    /// Light gets Antialias; Dark and any unrecognized name get SubpixelAntialias. Normalizing
    /// again is harmless when the caller has already normalized.
    /// </summary>
    public static string GetDefaultTextRenderingMode(string theme)
        => string.Equals(NormalizeTheme(theme), LightTheme, StringComparison.Ordinal)
            ? AntialiasTextRenderingMode
            : SubpixelAntialiasTextRenderingMode;

    /// <summary>
    /// LightGray resolves to the Light palette here; the legacy chat values are reachable only
    /// through GetLegacyLightGrayChatColorValues.
    /// </summary>
    public static IReadOnlyList<(string Key, string Color)> GetDefaultChatColorValues(string theme)
        => GetChatColorValues(GetPalette(theme));

    /// <summary>
    /// The legacy palette is built from LightPalette with a with expression, so properties it does
    /// not override, such as VoiceMessageText and MicrophoneMessageText, still carry the Light
    /// values.
    /// </summary>
    internal static IReadOnlyList<(string Key, string Color)> GetLegacyLightGrayChatColorValues()
        => GetChatColorValues(LegacyLightGrayPalette);

    /// <summary>
    /// Eleven pairs of config key and palette color in a fixed order; the keys are the config names
    /// ApplyDefaultChatColors writes, and ChatBackgroundColor is also the key ApplyFromConfig hands
    /// to ChatBackgroundSettings.
    /// </summary>
    private static IReadOnlyList<(string Key, string Color)> GetChatColorValues(ApplicationThemePalette palette)
        =>
        [
            ("ChatBackgroundColor", palette.ChatBackground),
            ("VoiceMessageBackgroundColor", palette.VoiceMessageBackground),
            ("VoiceMessageTextColor", palette.VoiceMessageText),
            ("MicrophoneVoiceMessageBackgroundColor", palette.MicrophoneMessageBackground),
            ("MicrophoneVoiceMessageTextColor", palette.MicrophoneMessageText),
            ("AiResponseBackgroundColor", palette.AiMessageBackground),
            ("AiResponseTextColor", palette.AiMessageText),
            ("TranslationMessageBackgroundColor", palette.TranslationMessageBackground),
            ("TranslationMessageTextColor", palette.TranslationMessageText),
            ("SystemMessageBackgroundColor", palette.SystemMessageBackground),
            ("SystemMessageTextColor", palette.SystemMessageText)
        ];

    /// <summary>
    /// Overwrites all eleven chat color settings with the theme defaults, discarding any custom
    /// values; it writes only the config and leaves application resources alone.
    /// </summary>
    public static void ApplyDefaultChatColors(JsonConfigStore config, string theme)
    {
        foreach ((string key, string color) in GetDefaultChatColorValues(theme))
            config.SetString(key, color);
    }

    public static void ApplyThemeAndDefaultChatColors(JsonConfigStore config, string theme)
    {
        // Normalizing once means the stored Theme, rendering mode and chat colors all come from
        // one resolved name, e.g. "LightGray" stores "Light", Antialias and the Light chat colors.
        string normalizedTheme = NormalizeTheme(theme);
        config.SetString("Theme", normalizedTheme);
        config.SetString("TextRenderingMode", GetDefaultTextRenderingMode(normalizedTheme));
        ApplyDefaultChatColors(config, normalizedTheme);
        // Runs last so it reads the values just written, including the new ChatBackgroundColor,
        // when it builds brushes.
        ApplyFromConfig(config);
    }

    public static void ApplyFromConfig(JsonConfigStore config)
    {
        // A null config is accepted: GetConfiguredTheme then yields Dark and the border and icon
        // colors fall back to their defaults.
        string normalizedTheme = GetConfiguredTheme(config);
        // Writes the normalized name back, so a stored "LightGray" or unknown value becomes
        // "Light" or "Dark" even when no application is running.
        config?.SetString("Theme", normalizedTheme);

        ApplicationThemePalette palette = GetPalette(normalizedTheme);
        string borderColor = GetConfiguredBorderColor(config, palette);
        string mainIconColor = GetConfiguredMainIconColor(config, palette);
        // Without a current Application there are no resources to update; the config write above
        // has already happened by this point.
        Application? application = Application.Current;
        if (application is null)
            return;

        // Because the name is normalized, only "Dark" selects the dark variant and every other
        // case is "Light".
        application.RequestedThemeVariant = string.Equals(normalizedTheme, DarkTheme, StringComparison.OrdinalIgnoreCase)
            ? ThemeVariant.Dark
            : ThemeVariant.Light;

        IResourceDictionary resources = application.Resources;

        // The chat background is resolved through ChatBackgroundSettings with the palette color as
        // its fallback argument; with no config the palette value is used directly.
        string chatBackground = config is null
            ? palette.ChatBackground
            : ChatBackgroundSettings.GetEffectiveColor(config, "ChatBackgroundColor", palette.ChatBackground);

        // Dark-prefixed keys are written for both themes with the selected palette's colors; the
        // key names do not change with the theme.
        SetBrush(resources, "DarkWindowBackground", palette.WindowBackground);
        SetBrush(resources, "DarkForeground", palette.Foreground);
        SetBrush(resources, "DarkButtonBackground", palette.ButtonBackground);
        SetBrush(resources, "DarkHeaderBackground", palette.HeaderBackground);
        SetBrush(resources, "DarkSidebarBackground", palette.SidebarBackground);
        SetBrush(resources, "DarkButtonHoverBackground", palette.ButtonHoverBackground);
        SetBrush(resources, "DarkButtonPressedBackground", palette.ButtonPressedBackground);
        SetBrush(resources, "DarkAccentColor", palette.Accent);
        SetBrush(resources, "DarkAccentHoverColor", palette.AccentHover);
        SetBrush(resources, "MutedForeground", palette.MutedForeground);
        SetBrush(resources, "TabBackground", palette.TabBackground);
        SetBrush(resources, "TabForeground", palette.TabForeground);
        SetBrush(resources, "TabSelectedBackground", palette.TabSelectedBackground);
        SetBrush(resources, "TabSelectedForeground", palette.TabSelectedForeground);
        SetBrush(resources, "DisabledButtonForeground", palette.DisabledButtonForeground);
        // Opacity is a plain double, so it is assigned directly rather than through SetBrush.
        SetDouble(resources, "DisabledButtonOpacity", palette.DisabledButtonOpacity);
        SetBrush(resources, "PositiveForeground", palette.PositiveForeground);
        SetBrush(resources, "WarningForeground", palette.WarningForeground);
        SetBrush(resources, "ErrorForeground", palette.ErrorForeground);
        SetBrush(resources, "SliderAccentColor", palette.SliderAccent);
        SetBrush(resources, "SliderThumbColor", palette.SliderThumb);
        SetBrush(resources, "SliderAccentHoverColor", palette.SliderAccentHover);
        SetBrush(resources, "SliderThumbPressedColor", palette.SliderThumbPressed);
        SetBrush(resources, "SliderTrackColor", palette.SliderTrack);
        // Several App-prefixed keys take the same palette color as keys above; each key is written
        // separately, so they match only because this method writes both.
        SetBrush(resources, "AppWindowBackgroundBrush", palette.WindowBackground);
        SetBrush(resources, "AppDialogBackgroundBrush", palette.DialogBackground);
        SetBrush(resources, "AppDialogHeaderBackgroundBrush", palette.DialogHeaderBackground);
        SetBrush(resources, "AppTrainingDialogBackgroundBrush", palette.TrainingDialogBackground);
        SetBrush(resources, "AppContentBackgroundBrush", palette.ContentBackground);
        SetBrush(resources, "AppCardBackgroundBrush", palette.CardBackground);
        SetBrush(resources, "AppForegroundBrush", palette.Foreground);
        SetBrush(resources, "AppMutedForegroundBrush", palette.MutedForeground);
        SetBrush(resources, "AppHeaderBackgroundBrush", palette.HeaderBackground);
        SetBrush(resources, "AppSidebarBackgroundBrush", palette.SidebarBackground);
        SetBrush(resources, "AppButtonBackgroundBrush", palette.ButtonBackground);
        SetBrush(resources, "AppBottomControlHoverBackgroundBrush", palette.BottomControlHoverBackground);
        SetBrush(resources, "AppBottomControlPressedBackgroundBrush", palette.BottomControlPressedBackground);
        SetBrush(resources, "AppButtonHoverBackgroundBrush", palette.ButtonHoverBackground);
        SetBrush(resources, "AppButtonPressedBackgroundBrush", palette.ButtonPressedBackground);
        SetBrush(resources, "AppDisabledButtonBackgroundBrush", palette.DisabledButtonBackground);
        SetBrush(resources, "AppActionButtonDisabledBackgroundBrush", palette.ActionButtonDisabledBackground);
        SetBrush(resources, "AppDisabledForegroundBrush", palette.DisabledButtonForeground);
        SetBrush(resources, "AppInputBackgroundBrush", palette.InputBackground);
        // Uses the effective chat background rather than the raw palette value, so a custom chat
        // background reaches this brush and, through the aliases, the Settings surface keys.
        SetBrush(resources, "AppChatBackgroundBrush", chatBackground);
        SetBrush(resources, "AppQuestionInputBackgroundBrush", palette.QuestionInputBackground);
        SetBrush(resources, "AppOverlayButtonBackgroundBrush", palette.OverlayButtonBackground);
        SetBrush(resources, "AppOverlayButtonForegroundBrush", palette.OverlayButtonForeground);
        SetBrush(resources, "AppTabBackgroundBrush", palette.TabBackground);
        SetBrush(resources, "AppTabSelectedBackgroundBrush", palette.TabSelectedBackground);
        SetBrush(resources, "AppAccentBrush", palette.Accent);
        SetBrush(resources, "AppAccentHoverBrush", palette.AccentHover);
        SetBrush(resources, "AppHintForegroundBrush", palette.MutedForeground);
        SetBrush(resources, "AppResizeHintForegroundBrush", palette.ResizeHintForeground);
        SetBrush(resources, "AppCloseButtonForegroundBrush", palette.MutedForeground);
        SetBrush(resources, "AppPositiveBrush", palette.PositiveForeground);
        SetBrush(resources, "AppWarningBrush", palette.WarningForeground);
        SetBrush(resources, "AppWarningBackgroundBrush", palette.WarningBackground);
        SetBrush(resources, "AppErrorBrush", palette.ErrorForeground);
        SetBrush(resources, "AppSliderTrackBrush", palette.SliderTrack);
        SetBrush(resources, "AppSliderThumbBrush", palette.SliderThumb);
        SetBrush(resources, "AppMarkdownAccentBrush", palette.MarkdownAccent);

        // Border, combo box and header accent brushes go through the same helper as
        // ApplyInterfaceColorsFromConfig, so both paths set them the same way.
        ApplyInterfaceColors(resources, palette, borderColor, mainIconColor);
        SetBrush(resources, "PrimaryButtonBackgroundBrush", palette.ButtonBackground);
        SetBrush(resources, "PrimaryButtonHoverBrush", palette.ButtonHoverBackground);
        SetBrush(resources, "PrimaryButtonPressedBrush", palette.ButtonPressedBackground);
        // Must follow every source key written above, because each alias takes whatever object its
        // source key holds at the moment it runs.
        SetCompatibilityAliases(resources);
    }

    /// <summary>
    /// Refreshes only the border, combo box and header accent brushes from the current config;
    /// theme variant, surfaces and chat background are left as they are, and unlike ApplyFromConfig
    /// nothing is written back to the config.
    /// </summary>
    internal static void ApplyInterfaceColorsFromConfig(JsonConfigStore config)
    {
        Application? application = Application.Current;
        if (application is null)
            return;

        ApplicationThemePalette palette = GetPalette(GetConfiguredTheme(config));
        string borderColor = GetConfiguredBorderColor(config, palette);
        string mainIconColor = GetConfiguredMainIconColor(config, palette);
        ApplyInterfaceColors(application.Resources, palette, borderColor, mainIconColor);
        // Aliases are re-pointed so keys such as BorderBrush and InputBorderBrush reference the
        // current border brushes even if SetBrush had to create a new one.
        SetCompatibilityAliases(application.Resources);
    }

    private static void ApplyInterfaceColors(
        IResourceDictionary resources,
        ApplicationThemePalette palette,
        string borderColor,
        string iconColor)
    {
        // All six border keys get the configured border color, e.g. the default #4C673C when no
        // valid setting exists; the combo box then receives that same color rather than the
        // palette's ButtonBorder.
        SetBrush(resources, "DarkButtonBorder", borderColor);
        SetBrush(resources, "DisabledButtonBorder", borderColor);
        SetBrush(resources, "AppButtonBorderBrush", borderColor);
        SetBrush(resources, "AppBottomControlBorderBrush", borderColor);
        SetBrush(resources, "AppInputBorderBrush", borderColor);
        SetBrush(resources, "AppOverlayButtonBorderBrush", borderColor);

        ApplyComboBoxPalette(resources, palette, borderColor);
        ApplyMainChromeAccents(resources, borderColor, iconColor);
    }

    internal static void ApplyComboBoxPalette(
        IResourceDictionary resources,
        ApplicationThemePalette palette,
        string? configuredBorderColor = null)
    {
        // A null argument falls back to the palette's ButtonBorder; ApplyInterfaceColors always
        // passes a non-null configured color, so on that path the fallback is not used.
        string borderColorHex = configuredBorderColor ?? palette.ButtonBorder;

        // Each item state gets its own background, border and foreground on every call: selected
        // states use the tab-selected colors, pressed states the button-pressed background and
        // disabled states the disabled foreground.
        SetBrush(resources, "ComboBoxDropDownBackground", palette.InputBackground);
        SetBrush(resources, "ComboBoxDropDownBorderBrush", borderColorHex);

        SetBrush(resources, "ComboBoxItemBackground", palette.InputBackground);
        SetBrush(resources, "ComboBoxItemForeground", palette.Foreground);
        SetBrush(resources, "ComboBoxItemBackgroundPointerOver", palette.ButtonHoverBackground);
        SetBrush(resources, "ComboBoxItemBorderBrushPointerOver", borderColorHex);
        SetBrush(resources, "ComboBoxItemForegroundPointerOver", palette.Foreground);
        SetBrush(resources, "ComboBoxItemBackgroundPressed", palette.ButtonPressedBackground);
        SetBrush(resources, "ComboBoxItemBorderBrushPressed", borderColorHex);
        SetBrush(resources, "ComboBoxItemForegroundPressed", palette.Foreground);
        SetBrush(resources, "ComboBoxItemBackgroundDisabled", palette.InputBackground);
        SetBrush(resources, "ComboBoxItemBorderBrushDisabled", borderColorHex);
        SetBrush(resources, "ComboBoxItemForegroundDisabled", palette.DisabledButtonForeground);
        SetBrush(resources, "ComboBoxItemBackgroundSelected", palette.TabSelectedBackground);
        SetBrush(resources, "ComboBoxItemBorderBrushSelected", borderColorHex);
        SetBrush(resources, "ComboBoxItemForegroundSelected", palette.TabSelectedForeground);
        SetBrush(resources, "ComboBoxItemBackgroundSelectedPointerOver", palette.TabSelectedBackground);
        SetBrush(resources, "ComboBoxItemBorderBrushSelectedPointerOver", borderColorHex);
        SetBrush(resources, "ComboBoxItemForegroundSelectedPointerOver", palette.TabSelectedForeground);
        SetBrush(resources, "ComboBoxItemBackgroundSelectedPressed", palette.ButtonPressedBackground);
        SetBrush(resources, "ComboBoxItemBorderBrushSelectedPressed", borderColorHex);
        SetBrush(resources, "ComboBoxItemForegroundSelectedPressed", palette.TabSelectedForeground);
        SetBrush(resources, "ComboBoxItemBackgroundSelectedDisabled", palette.TabSelectedBackground);
        SetBrush(resources, "ComboBoxItemBorderBrushSelectedDisabled", borderColorHex);
        SetBrush(resources, "ComboBoxItemForegroundSelectedDisabled", palette.DisabledButtonForeground);
    }

    internal static void ApplyMainChromeAccents(
        IResourceDictionary resources,
        string frameAccentColor,
        string iconAccentColor)
    {
        // The frame uses the border color and the header foreground the icon color; hover and
        // pressed backgrounds are the icon color at reduced alpha.
        SetBrush(resources, "MainFrameAccentBrush", frameAccentColor);
        SetBrush(resources, "MainHeaderForegroundBrush", iconAccentColor);
        // Alpha 0x21 is 33 of 255, about 13% opacity; with the default icon color #8BEB65 this
        // gives ARGB #218BEB65. Pressed uses 0x33, 51 of 255, which is 20%.
        SetTintBrush(resources, "MainHeaderHoverBrush", iconAccentColor, 0x21);
        SetTintBrush(resources, "MainHeaderPressedBrush", iconAccentColor, 0x33);
    }

    private static void SetCompatibilityAliases(IResourceDictionary resources)
    {
        // Each alias holds the same object as its App-prefixed source, so when SetBrush later
        // recolors that SolidColorBrush in place the alias follows without reassignment. All three
        // Settings surface keys share the chat background brush.
        Alias(resources, "WindowBackgroundBrush", "AppWindowBackgroundBrush");
        Alias(resources, "ContentBackgroundBrush", "AppContentBackgroundBrush");
        Alias(resources, "ForegroundBrush", "AppForegroundBrush");
        Alias(resources, "MutedForegroundBrush", "AppMutedForegroundBrush");
        Alias(resources, "MutedBrush", "AppMutedForegroundBrush");
        Alias(resources, "HeaderBackgroundBrush", "AppHeaderBackgroundBrush");
        Alias(resources, "SidebarBackgroundBrush", "AppSidebarBackgroundBrush");
        Alias(resources, "ButtonBrush", "AppButtonBackgroundBrush");
        Alias(resources, "ButtonBorderBrush", "AppButtonBorderBrush");
        Alias(resources, "ButtonHoverBrush", "AppButtonHoverBackgroundBrush");
        Alias(resources, "ButtonPressedBrush", "AppButtonPressedBackgroundBrush");
        Alias(resources, "DisabledButtonBrush", "AppDisabledButtonBackgroundBrush");
        Alias(resources, "DisabledForegroundBrush", "AppDisabledForegroundBrush");
        Alias(resources, "ChatBackgroundBrush", "AppChatBackgroundBrush");
        Alias(resources, "QuestionInputBrush", "AppQuestionInputBackgroundBrush");
        Alias(resources, "OverlayButtonBrush", "AppOverlayButtonBackgroundBrush");
        Alias(resources, "TabSelectedBrush", "AppTabSelectedBackgroundBrush");
        Alias(resources, "BorderBrush", "AppButtonBorderBrush");
        Alias(resources, "InputBorderBrush", "AppInputBorderBrush");
        Alias(resources, "InputBackgroundBrush", "AppInputBackgroundBrush");
        Alias(resources, "SettingsWindowBackgroundBrush", "AppChatBackgroundBrush");
        Alias(resources, "SettingsContentBackgroundBrush", "AppChatBackgroundBrush");
        Alias(resources, "SettingsHeaderBackgroundBrush", "AppChatBackgroundBrush");
        Alias(resources, "SettingsForegroundBrush", "AppForegroundBrush");
        Alias(resources, "SettingsMutedBrush", "AppMutedForegroundBrush");
        Alias(resources, "SettingsBorderBrush", "AppButtonBorderBrush");
        Alias(resources, "SettingsButtonBorderBrush", "AppButtonBorderBrush");
        Alias(resources, "SettingsButtonHoverBrush", "AppButtonHoverBackgroundBrush");
        Alias(resources, "SettingsButtonPressedBrush", "AppButtonPressedBackgroundBrush");
        Alias(resources, "SettingsNavSelectedBrush", "AppTabSelectedBackgroundBrush");
        Alias(resources, "SettingsInputBackgroundBrush", "AppInputBackgroundBrush");
    }

    /// <summary>
    /// Copies the object held under sourceKey, not its color; the alias and source share that
    /// object until either key is assigned a new one.
    /// </summary>
    private static void Alias(IResourceDictionary resources, string key, string sourceKey)
        => resources[key] = resources[sourceKey];

    /// <summary>
    /// A null config or a missing Theme key yields Dark: config?.GetString gives null for a null
    /// config, which NormalizeTheme maps to Dark, and DefaultTheme is Dark as well.
    /// </summary>
    internal static string GetConfiguredTheme(JsonConfigStore? config)
        => NormalizeTheme(config?.GetString("Theme", DefaultTheme));

    internal static void SetBrush(IResourceDictionary resources, string key, string color)
    {
        // Color parsing cannot throw here, since ToColor turns bad input into black.
        Color parsedColor = ToColor(color);
        // An existing SolidColorBrush is recolored in place so controls and aliases already
        // holding it update; no value, or a value of another type, is replaced by a new opaque
        // brush.
        if (resources.TryGetValue(key, out object? existing)
            && existing is SolidColorBrush brush)
        {
            brush.Color = parsedColor;
            return;
        }

        resources[key] = new SolidColorBrush(parsedColor, 1.0);
    }

    private static void SetTintBrush(IResourceDictionary resources, string key, string color, byte alpha)
    {
        Color parsedColor = ToColor(color);
        // The parsed alpha is dropped and replaced by the given one, e.g. #80FFFFFF with alpha
        // 0x21 becomes #21FFFFFF; brush opacity stays 1.0, so the color's alpha alone sets
        // transparency.
        Color tintColor = Color.FromArgb(alpha, parsedColor.R, parsedColor.G, parsedColor.B);
        if (resources.TryGetValue(key, out object? existing)
            && existing is SolidColorBrush brush)
        {
            brush.Color = tintColor;
            return;
        }

        resources[key] = new SolidColorBrush(tintColor, 1.0);
    }

    private static void SetDouble(IResourceDictionary resources, string key, double value)
        => resources[key] = value;

    private static Color ToColor(string color)
    {
        try
        {
            // NormalizeHexColor checks only length, so a seven or nine character string with
            // non-hex characters such as "#GGGGGG" reaches Color.Parse, throws, and ends up black
            // here.
            return Color.Parse(NormalizeHexColor(color, "#000000"));
        }
        catch
        {
            return Colors.Black;
        }
    }

    /// <summary>
    /// Adds a leading '#' when missing and keeps the result only at 7 characters (#RRGGBB) or 9
    /// (#AARRGGBB); null, whitespace and any other length return defaultValue. Digits are left to
    /// Color.Parse: "8BEB65" becomes "#8BEB65", while "#FFF" gives the default.
    /// </summary>
    public static string NormalizeHexColor(string value, string defaultValue)
    {
        if (string.IsNullOrWhiteSpace(value))
            return defaultValue;

        string candidate = value.StartsWith("#", StringComparison.Ordinal) ? value : $"#{value}";
        return candidate.Length is 7 or 9 ? candidate : defaultValue;
    }

    /// <summary>
    /// Builds a new brush on every call rather than returning a shared resource; a null color falls
    /// back through NormalizeHexColor, and a malformed fallback ends up black in ToColor.
    /// </summary>
    public static IBrush CreateBrush(string? color, string fallback = "#000000")
        => new SolidColorBrush(ToColor(NormalizeHexColor(color ?? string.Empty, fallback)), 1.0);

    internal static IBrush CreateConfiguredMainHeaderAccentBrush()
    {
        // Prefers the live resource, so the caller receives the very brush ApplyMainChromeAccents
        // recolors in place; only without an application or such an IBrush resource is a
        // standalone brush built from AppState.Config.
        if (Application.Current?.Resources.TryGetValue("MainHeaderForegroundBrush", out object? resource) == true
            && resource is IBrush brush)
        {
            return brush;
        }

        ApplicationThemePalette palette = GetPalette(GetConfiguredTheme(AppState.Config));
        return CreateBrush(GetConfiguredMainIconColor(AppState.Config, palette));
    }

    internal static IBrush CreateConfiguredBorderBrush()
    {
        // Same lookup order as the header accent brush: the live AppButtonBorderBrush first, then
        // a new brush from the configured border color.
        if (Application.Current?.Resources.TryGetValue("AppButtonBorderBrush", out object? resource) == true
            && resource is IBrush brush)
        {
            return brush;
        }

        ApplicationThemePalette palette = GetPalette(GetConfiguredTheme(AppState.Config));
        return CreateBrush(GetConfiguredBorderColor(AppState.Config, palette));
    }

    /// <summary>
    /// Returns the stored InterfaceBorderColor as uppercase #RRGGBB, or DefaultBorderColor when it
    /// is absent, empty, carries alpha or is otherwise not six hex digits.
    /// </summary>
    internal static string GetConfiguredBorderColor(JsonConfigStore? config, ApplicationThemePalette? palette = null)
        => GetConfiguredColor(config, BorderColorConfigKey, DefaultBorderColor);

    /// <summary>
    /// Same rules for MainWindowIconColor, with DefaultMainIconColor as the fallback.
    /// </summary>
    internal static string GetConfiguredMainIconColor(JsonConfigStore? config, ApplicationThemePalette? palette = null)
        => GetConfiguredColor(config, MainIconColorConfigKey, DefaultMainIconColor);

    /// <summary>
    /// Drops alpha and writes uppercase two-digit channels, e.g. ARGB (0x80, 0x12, 0xAB, 0xCD)
    /// gives "#12ABCD", which TryNormalizeOpaqueHex accepts unchanged.
    /// </summary>
    internal static string ToOpaqueHex(Color color)
        => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    internal static bool TryNormalizeOpaqueHex(string? value, out string normalizedColor)
    {
        // Null becomes empty and fails the length check below; surrounding whitespace is trimmed
        // first.
        string candidate = value?.Trim() ?? string.Empty;
        // Only one '#' is stripped, so "##123456" leaves seven characters and is rejected.
        if (candidate.StartsWith("#", StringComparison.Ordinal))
            candidate = candidate[1..];

        // Exactly six hex digits are required; Uri.IsHexDigit accepts either case, so " #8beb65 "
        // normalizes to "#8BEB65" while an eight-digit #AARRGGBB value fails.
        if (candidate.Length != 6 || !candidate.All(Uri.IsHexDigit))
        {
            normalizedColor = string.Empty;
            return false;
        }

        normalizedColor = $"#{candidate.ToUpperInvariant()}";
        return true;
    }

    /// <summary>
    /// A null config and a missing key both read as empty, which fails normalization and returns
    /// the fallback.
    /// </summary>
    private static string GetConfiguredColor(JsonConfigStore? config, string key, string fallback)
        => TryNormalizeOpaqueHex(config?.GetString(key, string.Empty) ?? string.Empty, out string color)
            ? color
            : fallback;
}
