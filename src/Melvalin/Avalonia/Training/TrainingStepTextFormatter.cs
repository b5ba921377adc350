/*
 * Fills a TextBlock with the text of a training step, replacing a marker token with a highlighted
 * phrase. The phrase is drawn in the given brush at semibold weight, while the text around it
 * keeps the block's own foreground and weight.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Melvalin.Avalonia.Training
{
    internal static class TrainingStepTextFormatter
    {
        internal const string HighlightMarker = "{QUESTION_DETECTION_HIGHLIGHT}";

        public static void SetText(
            TextBlock textBlock,
            string text,
            string highlightedText,
            IBrush? highlightBrush)
        {
            // Matching is ordinal. When there is no marker, any runs left from an earlier call are
            // cleared and the plain text is set.
            var markerIndex = text.IndexOf(HighlightMarker, StringComparison.Ordinal);
            if (markerIndex < 0)
            {
                textBlock.Inlines?.Clear();
                textBlock.Text = text;
                return;
            }

            var prefix = text.Substring(0, markerIndex);
            // Only the first marker is split on, so a second marker would stay literal in the
            // suffix. For example, "Press {QUESTION_DETECTION_HIGHLIGHT} now" gives the prefix
            // "Press " and the suffix " now".
            var suffix = text.Substring(markerIndex + HighlightMarker.Length);

            var inlines = textBlock.Inlines;
            // Without an inline collection, the highlight falls back to plain concatenation and
            // loses its colour and weight.
            if (inlines is null)
            {
                textBlock.Text = prefix + highlightedText + suffix;
                return;
            }

            textBlock.Text = string.Empty;
            inlines.Clear();
            AddRun(inlines, prefix, textBlock.Foreground, textBlock.FontWeight);
            AddRun(inlines, highlightedText, highlightBrush, FontWeight.SemiBold);
            AddRun(inlines, suffix, textBlock.Foreground, textBlock.FontWeight);
        }

        private static void AddRun(
            InlineCollection inlines,
            string text,
            IBrush? foreground,
            FontWeight fontWeight)
        {
            // Empty pieces, such as a marker at the very start, add no run.
            if (text.Length == 0)
                return;

            inlines.Add(new Run(text)
            {
                Foreground = foreground,
                FontWeight = fontWeight
            });
        }
    }
}
