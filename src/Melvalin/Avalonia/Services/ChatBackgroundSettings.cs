/*
 * Central definitions for chat color settings: default color strings, the configuration key names
 * for each message kind's background and text color, and helpers that pair a color key with an
 * on/off flag stored under a derived key. GetEffectiveColor combines the two, so callers get
 * either the stored color or a fully transparent one.
 */
using System;
using System.Collections.Generic;

namespace Melvalin.Avalonia.Services
{
    internal static class ChatBackgroundSettings
    {
        public const string TransparentColor = "#00000000";
        public const string DefaultBackgroundColor = "#091A22";
        public const string DefaultTextColor = "#FFFFFF";
        public const string DefaultVoiceMessageTextColor = "#FFC993";
        public const string DefaultMicrophoneVoiceMessageTextColor = "#FFC993";
        public const string DefaultSystemMessageTextColor = "#9DEEE0";
        public const string DefaultTranslationMessageTextColor = "#8CFFD1";
        public const bool BackgroundEnabledByDefault = true;

        public const string ChatBackgroundColorKey = "ChatBackgroundColor";
        public const string VoiceMessageBackgroundColorKey = "VoiceMessageBackgroundColor";
        public const string VoiceMessageTextColorKey = "VoiceMessageTextColor";
        public const string MicrophoneVoiceMessageBackgroundColorKey = "MicrophoneVoiceMessageBackgroundColor";
        public const string MicrophoneVoiceMessageTextColorKey = "MicrophoneVoiceMessageTextColor";
        public const string AiResponseBackgroundColorKey = "AiResponseBackgroundColor";
        public const string AiResponseTextColorKey = "AiResponseTextColor";
        public const string TranslationMessageBackgroundColorKey = "TranslationMessageBackgroundColor";
        public const string TranslationMessageTextColorKey = "TranslationMessageTextColor";
        public const string SystemMessageBackgroundColorKey = "SystemMessageBackgroundColor";
        public const string SystemMessageTextColorKey = "SystemMessageTextColor";

        /// <summary>
        /// Keys of the background colors, including the chat background itself; text color keys are
        /// kept apart in TextColorKeys.
        /// </summary>
        public static IReadOnlyList<string> ColorKeys { get; } =
        [
            VoiceMessageBackgroundColorKey,
            MicrophoneVoiceMessageBackgroundColorKey,
            AiResponseBackgroundColorKey,
            TranslationMessageBackgroundColorKey,
            SystemMessageBackgroundColorKey,
            ChatBackgroundColorKey
        ];

        public static IReadOnlyList<string> TextColorKeys { get; } =
        [
            VoiceMessageTextColorKey,
            MicrophoneVoiceMessageTextColorKey,
            AiResponseTextColorKey,
            TranslationMessageTextColorKey,
            SystemMessageTextColorKey
        ];

        /// <summary>
        /// Derives the flag key by swapping the trailing "Color" for "Enabled", e.g.
        /// "ChatBackgroundColor" becomes "ChatBackgroundEnabled"; a key not ending in "Color"
        /// (ordinal, case-sensitive) is rejected with ArgumentException.
        /// </summary>
        public static string GetEnabledKey(string colorKey)
        {
            if (!colorKey.EndsWith("Color", StringComparison.Ordinal))
            {
                throw new ArgumentException("Background color key must end with 'Color'.", nameof(colorKey));
            }

            return string.Concat(colorKey.AsSpan(0, colorKey.Length - "Color".Length), "Enabled");
        }

        public static bool IsEnabled(JsonConfigStore config, string colorKey)
        {
            // A flag that has never been written counts as enabled, because
            // BackgroundEnabledByDefault is passed as the fallback.
            return config.GetBool(GetEnabledKey(colorKey), BackgroundEnabledByDefault);
        }

        public static void SetEnabled(JsonConfigStore config, string colorKey, bool enabled)
        {
            config.SetBool(GetEnabledKey(colorKey), enabled);
        }

        /// <summary>
        /// A disabled key yields TransparentColor whatever color is stored, and since SetEnabled
        /// never touches the color key the chosen color is still there when the flag is turned back
        /// on; otherwise the stored value or defaultColor is returned.
        /// </summary>
        public static string GetEffectiveColor(JsonConfigStore config, string colorKey, string defaultColor)
        {
            if (!IsEnabled(config, colorKey))
            {
                return TransparentColor;
            }

            return config.GetString(colorKey, defaultColor);
        }
    }
}
