/*
 * Wraps flowchart nodes and subgraphs in display objects that carry the id, label, order and a
 * resolved colour style, plus a record for edge labels and a singleton empty string set. To
 * resolve a style, fallback colours are first chosen from keywords found in the element's id and
 * label, with separate palettes for light and dark themes. Explicit colours from the element's own
 * style are laid over those fallbacks. The fill is then lightened or darkened to suit the theme,
 * and the text colour is adjusted so it contrasts with the final fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;

namespace Melvalin.Avalonia.Chat;

internal sealed class FlowchartGraphNode
{
    public FlowchartGraphNode(FlowchartNode source, bool useDarkDiagramStyle)
    {
        Id = source.Id;
        Label = source.Label;
        Shape = source.Shape;
        Order = source.Order;
        SubgraphId = source.SubgraphId;
        Style = FlowchartGraphStyle.ForNode(source, useDarkDiagramStyle);
    }

    public string Id { get; }
    public string Label { get; }
    public FlowchartNodeShape Shape { get; }
    public int Order { get; }
    public string? SubgraphId { get; }
    public FlowchartGraphStyle Style { get; }

    /// <summary>
    /// ToString gives the label, not the id.
    /// </summary>
    public override string ToString() => Label;
}

internal sealed class FlowchartGraphGroup
{
    public FlowchartGraphGroup(FlowchartSubgraph source, bool useDarkDiagramStyle)
    {
        Id = source.Id;
        Label = source.Label;
        Order = source.Order;
        Style = FlowchartGraphStyle.ForSubgraph(source, useDarkDiagramStyle);
        // Member ids are copied into a set that ignores case, matching the way the builder looks
        // up nodes.
        NodeIds = source.NodeIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public string Id { get; }
    public string Label { get; }
    public int Order { get; }
    public FlowchartGraphStyle Style { get; }
    public HashSet<string> NodeIds { get; }

    public override string ToString() => Label;
}

/// <summary>
/// Carries the ids of both endpoints along with the text; ToString gives only the text.
/// </summary>
internal sealed record FlowchartGraphEdgeLabel(string Text, string From, string To)
{
    public override string ToString() => Text;
}

/// <summary>
/// An immutable empty set. Its constructor is private, so Instance is the only object. Each set
/// relation follows from being empty: it is a proper subset of any non-empty sequence, and a
/// superset of, or equal to, only an empty one. Note that calling Any on the other sequence
/// enumerates it.
/// </summary>
internal sealed class EmptyStringSet : IReadOnlySet<string>
{
    private EmptyStringSet()
    {
    }

    public int Count => 0;
    public bool Contains(string item) => false;

    public IEnumerator<string> GetEnumerator()
    {
        yield break;
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public bool IsProperSubsetOf(IEnumerable<string> other) => other.Any();
    public bool IsProperSupersetOf(IEnumerable<string> other) => false;
    public bool IsSubsetOf(IEnumerable<string> other) => true;
    public bool IsSupersetOf(IEnumerable<string> other) => !other.Any();
    public bool Overlaps(IEnumerable<string> other) => false;
    public bool SetEquals(IEnumerable<string> other) => !other.Any();

    public static readonly EmptyStringSet Instance = new();
}

internal sealed class FlowchartGraphStyle
{
    /// <summary>
    /// These defaults hold only for objects created without initializers; Build sets all four
    /// properties.
    /// </summary>
    public IBrush Fill { get; private init; } = Brushes.White;
    public IBrush Stroke { get; private init; } = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#FF94A3B8"));
    public IBrush Text { get; private init; } = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#FF0F172A"));
    public double StrokeWidth { get; private init; } = 1.2;

    /// <summary>
    /// Nodes fall back to a stroke width of 1.2, and subgraphs use 1.1.
    /// </summary>
    public static FlowchartGraphStyle ForNode(FlowchartNode node, bool useDarkDiagramStyle)
    {
        var fallback = GetNodeCategoryColors(node, useDarkDiagramStyle);
        return Build(
            node.Style,
            fallback.FillColor,
            fallback.StrokeColor,
            fallback.TextColor,
            1.2,
            useDarkDiagramStyle);
    }

    public static FlowchartGraphStyle ForSubgraph(FlowchartSubgraph subgraph, bool useDarkDiagramStyle)
    {
        var fallback = GetSubgraphCategoryColors(subgraph, useDarkDiagramStyle);
        return Build(
            subgraph.Style,
            fallback.FillColor,
            fallback.StrokeColor,
            fallback.TextColor,
            1.1,
            useDarkDiagramStyle);
    }

    private static FlowchartGraphStyle Build(
        FlowchartStyle source,
        string fallbackFill,
        string fallbackStroke,
        string fallbackText,
        double fallbackStrokeWidth,
        bool useDarkDiagramStyle)
    {
        var fill = ColorFromText(source.FillColor, fallbackFill);
        var fillIsDark = IsDark(fill);

        // In dark mode, a light fill that is not transparent is moved 72% toward black; for
        // example, white becomes 255×0.28 = 71.4, which rounds to 71 on each channel (#474747).
        // The A > 0 check leaves transparent fills alone.
        if (useDarkDiagramStyle && fill.A > 0 && !fillIsDark)
        {
            fill = Mix(fill, global::Avalonia.Media.Colors.Black, 0.72);
            fillIsDark = true;
        }
        else if (!useDarkDiagramStyle && fillIsDark)
        {
            fill = Mix(fill, global::Avalonia.Media.Colors.White, 0.82);
            fillIsDark = false;
        }

        // With no explicit text colour and a dark fill, the text becomes near-white and the
        // fallback text colour is ignored.
        var text = string.IsNullOrWhiteSpace(source.TextColor) && fillIsDark
            ? global::Avalonia.Media.Color.Parse("#F8FAFC")
            : ColorFromText(source.TextColor, fallbackText);
        // In light mode, light text on a light fill, whether explicit or fallback, is replaced by
        // dark slate; dark mode has no matching override.
        if (!useDarkDiagramStyle && !fillIsDark && !IsDark(text))
            text = global::Avalonia.Media.Color.Parse("#0F172A");

        return new FlowchartGraphStyle
        {
            Fill = new SolidColorBrush(fill),
            Stroke = new SolidColorBrush(ColorFromText(source.StrokeColor, fallbackStroke)),
            Text = new SolidColorBrush(text),
            StrokeWidth = source.StrokeWidth ?? fallbackStrokeWidth
        };
    }

    private static (string FillColor, string StrokeColor, string TextColor) GetNodeCategoryColors(
        FlowchartNode node,
        bool useDarkDiagramStyle)
    {
        // The key joins id, label and subgraph id in lower case; a null subgraph id adds nothing.
        // Checks run in order, use plain substring matching, and the first match wins. For
        // example, id "api" with label "Orders DB" contains "db", so it gets storage orange, not
        // the service green. "user" appears in both the service and client lists, and the service
        // check runs first.
        var key = $"{node.Id} {node.Label} {node.SubgraphId}".ToLowerInvariant();
        if (useDarkDiagramStyle)
            return GetDarkNodeCategoryColors(key);

        if (ContainsAny(key, "redis", "postgres", "postgresql", "sql", "database", "db", "storage", "object storage",
                "search index", "index", "cache", "хранил", "база", "индекс", "кэш"))
            return ("#FFF7ED", "#F97316", "#0F172A");

        if (ContainsAny(key, "broker", "queue", "message", "kafka", "rabbit", "event", "очеред", "сообщ"))
            return ("#FEF3C7", "#D97706", "#0F172A");

        if (ContainsAny(key, "gateway", "load balancer", "balancer", "proxy", "ingress", "cdn", "waf", "шлюз", "баланс"))
            return ("#EFF6FF", "#2563EB", "#0F172A");

        if (ContainsAny(key, "external", "provider", "third", "payment provider", "внеш", "провайдер"))
            return ("#F5F3FF", "#7C3AED", "#0F172A");

        if (ContainsAny(key, "worker", "service", "api", "auth", "payment", "order", "user", "application", "сервис", "служба",
                "воркер"))
            return ("#ECFDF5", "#059669", "#0F172A");

        if (ContainsAny(key, "client", "web", "mobile", "user", "клиент", "пользователь"))
            return ("#EFF6FF", "#2563EB", "#0F172A");

        return ("#FFFFFF", "#94A3B8", "#0F172A");
    }

    private static (string FillColor, string StrokeColor, string TextColor) GetSubgraphCategoryColors(
        FlowchartSubgraph subgraph,
        bool useDarkDiagramStyle)
    {
        // Subgraphs match only on their id and label.
        var key = $"{subgraph.Id} {subgraph.Label}".ToLowerInvariant();
        if (useDarkDiagramStyle)
            return GetDarkSubgraphCategoryColors(key);

        if (ContainsAny(key, "storage", "database", "хранил", "база"))
            return ("#DBEAFE", "#60A5FA", "#1D4ED8");

        if (ContainsAny(key, "external", "provider", "внеш", "провайдер"))
            return ("#F5F3FF", "#A78BFA", "#6D28D9");

        if (ContainsAny(key, "service", "backend", "сервис", "бекенд", "бэкенд"))
            return ("#DCFCE7", "#86EFAC", "#047857");

        return ("#EFF6FF", "#93C5FD", "#2563EB");
    }

    /// <summary>
    /// Uses the same keyword lists in the same order as the light palette, so a node falls into the
    /// same category in both themes and only the colours change.
    /// </summary>
    private static (string FillColor, string StrokeColor, string TextColor) GetDarkNodeCategoryColors(string key)
    {
        if (ContainsAny(key, "redis", "postgres", "postgresql", "sql", "database", "db", "storage", "object storage",
                "search index", "index", "cache", "хранил", "база", "индекс", "кэш"))
            return ("#7C2D12", "#FB923C", "#FFF7ED");

        if (ContainsAny(key, "broker", "queue", "message", "kafka", "rabbit", "event", "очеред", "сообщ"))
            return ("#78350F", "#FBBF24", "#FFFBEB");

        if (ContainsAny(key, "gateway", "load balancer", "balancer", "proxy", "ingress", "cdn", "waf", "шлюз", "баланс"))
            return ("#1E3A8A", "#60A5FA", "#EFF6FF");

        if (ContainsAny(key, "external", "provider", "third", "payment provider", "внеш", "провайдер"))
            return ("#581C87", "#C084FC", "#F5F3FF");

        if (ContainsAny(key, "worker", "service", "api", "auth", "payment", "order", "user", "application", "сервис", "служба",
                "воркер"))
            return ("#064E3B", "#34D399", "#ECFDF5");

        if (ContainsAny(key, "client", "web", "mobile", "user", "клиент", "пользователь"))
            return ("#1E40AF", "#93C5FD", "#EFF6FF");

        return ("#1F2937", "#64748B", "#F8FAFC");
    }

    private static (string FillColor, string StrokeColor, string TextColor) GetDarkSubgraphCategoryColors(string key)
    {
        if (ContainsAny(key, "storage", "database", "хранил", "база"))
            return ("#182334", "#60A5FA", "#93C5FD");

        if (ContainsAny(key, "external", "provider", "внеш", "провайдер"))
            return ("#241632", "#A78BFA", "#C4B5FD");

        if (ContainsAny(key, "service", "backend", "сервис", "бекенд", "бэкенд"))
            return ("#102820", "#86EFAC", "#86EFAC");

        return ("#172033", "#93C5FD", "#93C5FD");
    }

    private static bool ContainsAny(string text, params string[] needles)
    {
        return needles.Any(needle => text.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    private static global::Avalonia.Media.Color ColorFromText(string? colorText, string fallback)
    {
        // A blank value uses the fallback. Otherwise the value is trimmed of whitespace and then
        // of surrounding quote characters, so "'#FFF7ED'" parses as #FFF7ED.
        var value = string.IsNullOrWhiteSpace(colorText) ? fallback : colorText.Trim().Trim('"', '\'');
        // "none" and "transparent" give a colour with alpha 0, which the theme adjustments in
        // Build leave untouched.
        if (value.Equals("none", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("transparent", StringComparison.OrdinalIgnoreCase))
        {
            return global::Avalonia.Media.Colors.Transparent;
        }

        try
        {
            return global::Avalonia.Media.Color.Parse(value);
        }
        catch
        {
            return global::Avalonia.Media.Color.Parse(fallback);
        }
    }

    private static bool IsDark(global::Avalonia.Media.Color color)
    {
        // A fully transparent colour is never dark, whatever its channels hold.
        if (color.A == 0)
            return false;

        // Computes relative luminance from sRGB-linearized channels and calls it dark below 0.38.
        // A grey counts as dark below about 166 per channel: for #808080, 128/255 ≈ 0.502
        // linearizes to about 0.216, which is dark.
        var red = ToLinear(color.R / 255.0);
        var green = ToLinear(color.G / 255.0);
        var blue = ToLinear(color.B / 255.0);
        var luminance = 0.2126 * red + 0.7152 * green + 0.0722 * blue;
        return luminance < 0.38;
    }

    private static double ToLinear(double value)
    {
        return value <= 0.03928
            ? value / 12.92
            : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    private static global::Avalonia.Media.Color Mix(
        global::Avalonia.Media.Color color,
        global::Avalonia.Media.Color target,
        double targetWeight)
    {
        // Alpha is kept from the source colour. Each channel is a rounded weighted average, so
        // weights between 0 and 1 keep every result within the byte range.
        var sourceWeight = 1 - targetWeight;
        return global::Avalonia.Media.Color.FromArgb(
            color.A,
            (byte)Math.Round(color.R * sourceWeight + target.R * targetWeight),
            (byte)Math.Round(color.G * sourceWeight + target.G * targetWeight),
            (byte)Math.Round(color.B * sourceWeight + target.B * targetWeight));
    }
}
