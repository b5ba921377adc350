/*
 * Maps a numeric theme choice to a fixed set of solid brushes for drawing code blocks: background,
 * border and header colors, plus one foreground per token category. Get picks the hex strings by
 * index, and the private constructor turns each one into a SolidColorBrush, so callers receive
 * ready brushes and never handle color strings. GetForeground then maps a free-form classification
 * name to one of those foreground brushes by substring matching, and falls back to the plain text
 * brush.
 */
using Avalonia.Media;

namespace Melvalin.Avalonia.Chat
{
    /// <summary>
    /// Every brush property is assigned once in the constructor and has no setter, so a palette's
    /// brush set cannot be swapped after creation.
    /// </summary>
    internal sealed class CodeThemePalette
    {
        public IBrush Background { get; }
        public IBrush Border { get; }
        public IBrush HeaderBackground { get; }
        public IBrush HeaderForeground { get; }
        /// <summary>
        /// Default foreground: GetForeground returns it for blank names and for names that match no
        /// category.
        /// </summary>
        public IBrush Text { get; }
        public IBrush Keyword { get; }
        public IBrush Type { get; }
        public IBrush StringLiteral { get; }
        public IBrush Comment { get; }
        public IBrush Number { get; }
        public IBrush Preprocessor { get; }
        public IBrush Punctuation { get; }

        /// <summary>
        /// Arguments are hex color strings in a fixed order: background, border, header background,
        /// header foreground, text, then the seven token colors. Get passes them by position, so
        /// swapping two arguments silently swaps colors instead of failing to compile.
        /// </summary>
        private CodeThemePalette(
            string background,
            string border,
            string headerBackground,
            string headerForeground,
            string text,
            string keyword,
            string type,
            string stringLiteral,
            string comment,
            string number,
            string preprocessor,
            string punctuation)
        {
            Background = Brush(background);
            Border = Brush(border);
            HeaderBackground = Brush(headerBackground);
            HeaderForeground = Brush(headerForeground);
            Text = Brush(text);
            Keyword = Brush(keyword);
            Type = Brush(type);
            StringLiteral = Brush(stringLiteral);
            Comment = Brush(comment);
            Number = Brush(number);
            Preprocessor = Brush(preprocessor);
            Punctuation = Brush(punctuation);
        }

        /// <summary>
        /// Any index other than 1 to 8, including 0 and negative values, falls to the default arm.
        /// Each call builds a new palette with new brush objects. Indices 1 and 5 pass identical
        /// values, so they render the same.
        /// </summary>
        public static CodeThemePalette Get(int themeIndex)
        {
            return themeIndex switch
            {
                1 => new CodeThemePalette(
                    "#FFFFFF",
                    "#D0D7DE",
                    "#F6F8FA",
                    "#57606A",
                    "#24292F",
                    "#CF222E",
                    "#8250DF",
                    "#0A3069",
                    "#6E7781",
                    "#0550AE",
                    "#953800",
                    "#24292F"),

                2 => new CodeThemePalette(
                    "#333333",
                    "#555555",
                    "#2A2A2A",
                    "#E6E6E6",
                    "#FFFFFF",
                    "#FFCC66",
                    "#6C99BB",
                    "#A8FF60",
                    "#888888",
                    "#FF73FD",
                    "#FFCC66",
                    "#FFFFFF"),

                3 => new CodeThemePalette(
                    "#282B2E",
                    "#3C3F41",
                    "#232629",
                    "#A9B7C6",
                    "#A9B7C6",
                    "#CC7832",
                    "#FFC66D",
                    "#6A8759",
                    "#808080",
                    "#6897BB",
                    "#BBB529",
                    "#A9B7C6"),

                4 => new CodeThemePalette(
                    "#282C34",
                    "#3E4451",
                    "#21252B",
                    "#ABB2BF",
                    "#ABB2BF",
                    "#C678DD",
                    "#E5C07B",
                    "#98C379",
                    "#5C6370",
                    "#D19A66",
                    "#56B6C2",
                    "#ABB2BF"),

                5 => new CodeThemePalette(
                    "#FFFFFF",
                    "#D0D7DE",
                    "#F6F8FA",
                    "#57606A",
                    "#24292F",
                    "#CF222E",
                    "#8250DF",
                    "#0A3069",
                    "#6E7781",
                    "#0550AE",
                    "#953800",
                    "#24292F"),

                6 => new CodeThemePalette(
                    "#272822",
                    "#49483E",
                    "#1E1F1C",
                    "#F8F8F2",
                    "#F8F8F2",
                    "#F92672",
                    "#66D9EF",
                    "#E6DB74",
                    "#75715E",
                    "#AE81FF",
                    "#A6E22E",
                    "#F8F8F2"),

                7 => new CodeThemePalette(
                    "#FFFFFF",
                    "#D4D4D4",
                    "#F3F3F3",
                    "#444444",
                    "#000000",
                    "#0000FF",
                    "#2B91AF",
                    "#A31515",
                    "#008000",
                    "#098658",
                    "#808000",
                    "#000000"),

                8 => new CodeThemePalette(
                    "#1E1E1E",
                    "#3C3C3C",
                    "#252526",
                    "#CCCCCC",
                    "#D4D4D4",
                    "#569CD6",
                    "#4EC9B0",
                    "#CE9178",
                    "#6A9955",
                    "#B5CEA8",
                    "#C586C0",
                    "#D4D4D4"),

                _ => new CodeThemePalette(
                    "#2B2B2B",
                    "#4A4A4A",
                    "#202020",
                    "#F8F8F2",
                    "#F8F8F2",
                    "#FFB86C",
                    "#8BE9FD",
                    "#ABE338",
                    "#D4D0AB",
                    "#F5AB35",
                    "#FFB86C",
                    "#F8F8F2")
            };
        }

        /// <summary>
        /// Tests the lowercased name against groups of fragments in a fixed order and returns the
        /// first match, so the order decides overlapping names. "Character Literal" contains "char"
        /// and maps to StringLiteral before the "literal" test for Number is reached. "Preprocessor
        /// Keyword" maps to Preprocessor because that test comes before the keyword test.
        /// </summary>
        public IBrush GetForeground(string colorName)
        {
            if (string.IsNullOrWhiteSpace(colorName))
            {
                return Text;
            }

            // Lowercasing with the invariant culture keeps matching independent of the user's
            // locale; Contains then does an ordinal check against the lowercase fragments.
            var normalized = colorName.ToLowerInvariant();

            if (normalized.Contains("comment"))
            {
                return Comment;
            }

            if (normalized.Contains("string") || normalized.Contains("char"))
            {
                return StringLiteral;
            }

            if (normalized.Contains("number") || normalized.Contains("digit") || normalized.Contains("literal"))
            {
                return Number;
            }

            if (normalized.Contains("preprocessor") || normalized.Contains("directive"))
            {
                return Preprocessor;
            }

            if (normalized.Contains("keyword"))
            {
                return Keyword;
            }

            // Plain substring tests also catch longer names: any name containing "class" or "type"
            // lands here once the earlier groups have failed.
            if (normalized.Contains("type") || normalized.Contains("class") || normalized.Contains("interface") || normalized.Contains("struct"))
            {
                return Type;
            }

            if (normalized.Contains("punctuation") || normalized.Contains("operator") || normalized.Contains("delimiter"))
            {
                return Punctuation;
            }

            // Names matching none of the fragments, such as "identifier", use the plain text
            // brush.
            return Text;
        }

        /// <summary>
        /// Every palette brush is created through this helper from the hex strings listed in Get.
        /// </summary>
        private static IBrush Brush(string color)
        {
            return new SolidColorBrush(Color.Parse(color));
        }
    }
}
