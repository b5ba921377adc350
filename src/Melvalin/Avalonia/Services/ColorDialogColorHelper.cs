/*
 * Converts between Avalonia colors and two text forms: hex strings like "#RRGGBB", and lists of
 * three 16-bit components handled by the Mac helpers. Parsing failures fall back to opaque white,
 * and alpha is never kept.
 */
using System;
using System.Globalization;
using Avalonia.Media;

namespace Melvalin.Avalonia.Services
{
    internal static class ColorDialogColorHelper
    {
        public static Color ParseOrDefault(string? value)
        {
            return TryParse(value, out var color)
                ? color
                : Colors.White;
        }

        /// <summary>
        /// Accepts 3, 6 or 8 hex digits with an optional '#' and surrounding spaces: "abc" expands
        /// to "aabbcc", and "#80FF0000" drops its first byte to become FF0000, so TransparentColor
        /// "#00000000" parses as opaque black.
        /// </summary>
        public static bool TryParse(string? value, out Color color)
        {
            color = Colors.White;

            var text = value?.Trim();
            if (string.IsNullOrWhiteSpace(text))
                return false;

            if (text[0] == '#')
                text = text[1..];

            if (text.Length == 3)
            {
                text = $"{text[0]}{text[0]}{text[1]}{text[1]}{text[2]}{text[2]}";
            }

            if (text.Length == 8)
            {
                // Формат AARRGGBB: альфа-канал отбрасывается, для UI используем RGB.
                text = text[2..];
            }

            if (text.Length != 6 ||
                !byte.TryParse(text[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r) ||
                !byte.TryParse(text.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g) ||
                !byte.TryParse(text.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
            {
                return false;
            }

            color = Color.FromRgb(r, g, b);
            return true;
        }

        /// <summary>
        /// Writes uppercase #RRGGBB without alpha, e.g. R=255, G=0, B=128 gives "#FF0080".
        /// </summary>
        public static string ToHex(Color color)
        {
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        /// <summary>
        /// Scales 0..255 to 0..65535 by 257, so 255 maps to 65535 and 128 to 32896.
        /// </summary>
        public static int ToMacComponent(byte value)
        {
            return value * 257;
        }

        public static bool TryParseMacColorOutput(string? output, out Color color)
        {
            color = Colors.White;
            if (string.IsNullOrWhiteSpace(output))
                return false;

            // Braces, commas and whitespace all separate values, so "{65535, 0, 32896}" and "65535
            // 0 32896" both parse; parts after the third are ignored.
            var parts = output.Split(new[] { ',', ' ', '\t', '\r', '\n', '{', '}' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
                return false;

            if (!TryParseMacComponent(parts[0], out var r) ||
                !TryParseMacComponent(parts[1], out var g) ||
                !TryParseMacComponent(parts[2], out var b))
            {
                return false;
            }

            color = Color.FromRgb(r, g, b);
            return true;
        }

        private static bool TryParseMacComponent(string value, out byte component)
        {
            component = 0;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                return false;

            if (parsed < 0 || parsed > ushort.MaxValue)
                return false;

            // Maps back to 8 bits with rounding: 32896 gives (32896+128)/257 = 128 and 65535 gives
            // 255; values outside 0..65535 were already rejected above.
            component = (byte)Math.Clamp((parsed + 128) / 257, 0, 255);
            return true;
        }
    }
}
