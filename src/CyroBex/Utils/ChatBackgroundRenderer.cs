using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace CyroBex.Utils;

/// <summary>
/// Рендерер, подкрашивающий фон строк чата заданными для них кистями
/// на всю ширину области текста.
/// </summary>
public class ChatBackgroundRenderer : IBackgroundRenderer
{
    /// <summary>
    /// Слой, на котором рисуется фон строки. Выбираем Background —
    /// это нижний слой, раньше всех остальных визуальных элементов.
    /// </summary>
    public KnownLayer Layer => KnownLayer.Background;

    private readonly TextDocument? _document;
    /// <summary>
    /// Holds at most one entry per line number. The list is searched linearly, which is fine for a
    /// small number of colored lines.
    /// </summary>
    private readonly List<(int LineNumber, IBrush Brush)> _lineBrushes = new();

    public ChatBackgroundRenderer(TextDocument? document)
    {
        _document = document;
    }

    /// <summary>
    /// Задаёт цвет фона для строки с указанным индексом строки (1-based).
    /// </summary>
    public void SetLineBrush(int lineNumber, IBrush? brush)
    {
        for (var i = 0; i < _lineBrushes.Count; i++)
        {
            if (_lineBrushes[i].LineNumber == lineNumber)
            {
                // Replaces an existing entry so a line never has two brushes.
                _lineBrushes[i] = (lineNumber, brush!);
                return;
            }
        }

        _lineBrushes.Add((lineNumber, brush!));
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // VisualLines can only be read while they are valid, so drawing is skipped otherwise.
        if (_document == null || !textView.VisualLinesValid)
            return;

        foreach (var visualLine in textView.VisualLines)
        {
            // A wrapped line is keyed by its first document line, so one brush covers the whole
            // visual block.
            var lineNr = visualLine.FirstDocumentLine.LineNumber;
            // Find returns a default tuple with a null Brush when nothing matches, which the next
            // check skips.
            var brushEntry = _lineBrushes.Find(x => x.LineNumber == lineNr);
            if (brushEntry.Brush == null)
                continue;

            var size = textView.Bounds;
            // Fills the full view width rather than the text width, so the color spans the whole
            // row.
            var rect = new Rect(size.X, visualLine.VisualTop - textView.VerticalOffset, size.Width, visualLine.Height);
            drawingContext.FillRectangle(brushEntry.Brush, rect);
        }
    }
}
