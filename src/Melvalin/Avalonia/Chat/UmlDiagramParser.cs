/*
 * Parses PlantUML or Mermaid text into a UmlDiagramModel for a class, sequence or flowchart
 * diagram. Parse strips fence and @start/@end wrapper lines, settles a display language and drops
 * blank and comment lines. It then detects the kind from a header line, or else from which
 * patterns match; flowcharts go to MermaidFlowchartParser. The class and sequence parsers each
 * walk the lines once, creating nodes or participants on first mention in case-insensitive
 * dictionaries. Lines that match no pattern are skipped silently, and a result with nothing usable
 * becomes an unsupported model.
 */
using System.Text.RegularExpressions;

namespace Melvalin.Avalonia.Chat;

internal static class UmlDiagramParser
{
    /// <summary>
    /// PlantUML-style declaration: optional abstract, then class, interface or enum, a bare or
    /// quoted name, an optional alias after "as", an optional stereotype and an optional trailing
    /// brace. Example: abstract class "Order Item" as OI &lt;&lt;entity&gt;&gt; { gives alias OI,
    /// annotation entity and an open body.
    /// </summary>
    private static readonly Regex ClassDeclarationRegex = new(
        @"^(?:(?<abstract>abstract)\s+)?(?<kind>class|interface|enum)\s+(?<name>""[^""]+""|[A-Za-z0-9_.$]+)(?:\s+as\s+(?<alias>""[^""]+""|[A-Za-z0-9_.$]+))?(?:\s*<<(?<annotation>[^>]+)>>)?\s*(?<open>\{)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Mermaid declaration with an unquoted name only; ParseClassDiagram tries it before the
    /// PlantUML pattern, so a plain "class Foo {" is handled here.
    /// </summary>
    private static readonly Regex MermaidClassDeclarationRegex = new(
        @"^class\s+(?<name>[A-Za-z0-9_.$]+)(?:\s*<<(?<annotation>[^>]+)>>)?\s*(?<open>\{)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Mermaid member shorthand: "Order : +int id" gives name Order and member "+int id".
    /// </summary>
    private static readonly Regex MermaidMemberRegex = new(
        @"^(?<name>[A-Za-z0-9_.$]+)\s*:\s*(?<member>.+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Mermaid annotation on its own line, such as "&lt;&lt;interface&gt;&gt; Shape".
    /// </summary>
    private static readonly Regex MermaidAnnotationRegex = new(
        @"^<<(?<annotation>[^>]+)>>\s+(?<name>[A-Za-z0-9_.$]+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Participant declaration in either dialect; the id may be quoted, and everything after " as "
    /// is taken as the label.
    /// </summary>
    private static readonly Regex ParticipantRegex = new(
        @"^(participant|actor|boundary|control|entity|database|collections|queue)\s+(?<id>""[^""]+""|[A-Za-z0-9_.$]+)(?:\s+as\s+(?<label>.+))?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Longer arrows are listed before their prefixes, so "--&gt;&gt;" is not read as "--&gt;"
    /// followed by text. Example: "A-&gt;&gt;B: hello" gives from A, arrow "-&gt;&gt;", to B and
    /// text hello.
    /// </summary>
    private static readonly Regex SequenceMessageRegex = new(
        @"^(?<from>[A-Za-z0-9_.$]+)\s*(?<arrow><<--|<<-|-->>|->>|-->|->|--x|-x|--\)|-\))\s*(?<to>[A-Za-z0-9_.$]+)\s*:?\s*(?<text>.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// A note may name several comma-separated targets before the colon.
    /// </summary>
    private static readonly Regex NoteRegex = new(
        @"^Note\s+(?<pos>over|left of|right of)\s+(?<target>[^:]+)\s*:\s*(?<text>.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// TryParseRelation tries these in order, so longer arrows must come before their substrings:
    /// if "--" came first, "A &lt;|-- B" would split there and leave "&lt;|" as the left name.
    /// </summary>
    private static readonly string[] ClassArrows =
    [
        "<|--", "--|>", "<|..", "..|>",
        "<--", "-->", "<..", "..>",
        "*--", "--*", "o--", "--o",
        "--", "..",
    ];

    public static UmlDiagramModel Parse(string text, string language)
    {
        // Language detection sees the text after wrapper and fence lines have been removed.
        var normalized = NormalizeSource(text);
        var displayLanguage = NormalizeDisplayLanguage(language, normalized);
        // Empty input, or input that was only wrapper lines, is reported as unsupported with the
        // detected language.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return UmlDiagramModel.Unsupported(displayLanguage, normalized);
        }

        var lines = GetUsefulLines(normalized).ToList();
        var kind = DetectKind(lines, displayLanguage);
        return kind switch
        {
            UmlDiagramKind.Class => ParseClassDiagram(lines, displayLanguage, normalized),
            UmlDiagramKind.Sequence => ParseSequenceDiagram(lines, displayLanguage, normalized),
            UmlDiagramKind.Flowchart => MermaidFlowchartParser.Parse(lines, displayLanguage, normalized),
            _ => UmlDiagramModel.Unsupported(displayLanguage, normalized),
        };
    }

    /// <summary>
    /// An explicit language wins, matched case-insensitively and returned in canonical form
    /// ("mermaid" gives "Mermaid"); otherwise the source is inspected, with "UML" as the fallback.
    /// </summary>
    public static string NormalizeDisplayLanguage(string language, string source)
    {
        if (string.Equals(language, "PlantUML", StringComparison.OrdinalIgnoreCase))
        {
            return "PlantUML";
        }

        if (string.Equals(language, "Mermaid", StringComparison.OrdinalIgnoreCase))
        {
            return "Mermaid";
        }

        if (source.Contains("@startuml", StringComparison.OrdinalIgnoreCase))
        {
            return "PlantUML";
        }

        if (MermaidFlowchartParser.HasFlowchartHeader(source))
        {
            return "Mermaid";
        }

        return "UML";
    }

    /// <summary>
    /// In the first pass, the earliest header line decides; only when there is none do the pattern
    /// heuristics below run.
    /// </summary>
    private static UmlDiagramKind DetectKind(IReadOnlyCollection<string> lines, string language)
    {
        foreach (var line in lines)
        {
            if (MermaidFlowchartParser.HasFlowchartHeader(line))
            {
                return UmlDiagramKind.Flowchart;
            }

            if (line.StartsWith("sequenceDiagram", StringComparison.OrdinalIgnoreCase))
            {
                return UmlDiagramKind.Sequence;
            }

            if (line.StartsWith("classDiagram", StringComparison.OrdinalIgnoreCase))
            {
                return UmlDiagramKind.Class;
            }
        }

        var hasClass = false;
        var hasSequence = false;
        var hasFlowchart = false;
        foreach (var line in lines)
        {
            if (ClassDeclarationRegex.IsMatch(line)
                || MermaidClassDeclarationRegex.IsMatch(line)
                || MermaidMemberRegex.IsMatch(line)
                || TryParseRelation(line, out _))
            {
                hasClass = true;
            }

            if (ParticipantRegex.IsMatch(line) || SequenceMessageRegex.IsMatch(line) || NoteRegex.IsMatch(line))
            {
                hasSequence = true;
            }

            if (MermaidFlowchartParser.LooksLikeFlowchartLine(line))
            {
                hasFlowchart = true;
            }
        }

        // The heuristics pick a flowchart only for Mermaid with no sequence-like lines. Sequence
        // beats class only when no class-like line exists: "A -> B : hi" matches no class arrow
        // and gives Sequence, but "A --> B : hi" also matches "-->" in ClassArrows and gives
        // Class.
        if (string.Equals(language, "Mermaid", StringComparison.OrdinalIgnoreCase)
            && hasFlowchart
            && !hasSequence)
        {
            return UmlDiagramKind.Flowchart;
        }

        if (hasSequence && !hasClass)
        {
            return UmlDiagramKind.Sequence;
        }

        if (hasClass)
        {
            return UmlDiagramKind.Class;
        }

        return hasSequence ? UmlDiagramKind.Sequence : UmlDiagramKind.Unsupported;
    }

    /// <summary>
    /// The only state is currentClass, which is set by a declaration ending in "{" and cleared by a
    /// line containing "}"; while it is set, every line is read as a member.
    /// </summary>
    private static UmlDiagramModel ParseClassDiagram(IEnumerable<string> lines, string language, string source)
    {
        var model = new UmlDiagramModel { Kind = UmlDiagramKind.Class, Language = language, Source = source };
        var nodes = new Dictionary<string, UmlClassNode>(StringComparer.OrdinalIgnoreCase);
        UmlClassNode? currentClass = null;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (ShouldSkipStructuralLine(trimmed))
            {
                continue;
            }

            // On the closing line, text before the brace is kept as a member: "+name: string }"
            // adds "+name: string" and ends the body.
            if (currentClass is not null)
            {
                var closeIndex = trimmed.IndexOf('}');
                var memberLine = closeIndex >= 0 ? trimmed[..closeIndex].Trim() : trimmed;
                AddMember(currentClass, memberLine);
                if (closeIndex >= 0)
                {
                    currentClass = null;
                }

                continue;
            }

            var mermaidClassMatch = MermaidClassDeclarationRegex.Match(trimmed);
            if (mermaidClassMatch.Success)
            {
                var node = GetNode(nodes, CleanName(mermaidClassMatch.Groups["name"].Value));
                ApplyAnnotation(node, mermaidClassMatch.Groups["annotation"].Value);
                if (mermaidClassMatch.Groups["open"].Success || trimmed.EndsWith("{", StringComparison.Ordinal))
                {
                    currentClass = node;
                }

                continue;
            }

            var plantClassMatch = ClassDeclarationRegex.Match(trimmed);
            if (plantClassMatch.Success)
            {
                // With an alias, the alias becomes the node key, so relations must use the alias;
                // the quoted display name is not stored.
                var nodeName = plantClassMatch.Groups["alias"].Success
                    ? plantClassMatch.Groups["alias"].Value
                    : plantClassMatch.Groups["name"].Value;
                var node = GetNode(nodes, CleanName(nodeName));
                var kind = plantClassMatch.Groups["kind"].Value;
                // ApplyAnnotation overwrites on each call, so a stereotype beats abstract, which
                // beats interface or enum: "abstract class X" gives abstract, and "interface X
                // <<foo>>" gives foo.
                if (!string.Equals(kind, "class", StringComparison.OrdinalIgnoreCase))
                {
                    ApplyAnnotation(node, kind);
                }

                if (plantClassMatch.Groups["abstract"].Success)
                {
                    ApplyAnnotation(node, "abstract");
                }

                ApplyAnnotation(node, plantClassMatch.Groups["annotation"].Value);
                if (plantClassMatch.Groups["open"].Success || trimmed.EndsWith("{", StringComparison.Ordinal))
                {
                    currentClass = node;
                }

                continue;
            }

            var mermaidAnnotationMatch = MermaidAnnotationRegex.Match(trimmed);
            if (mermaidAnnotationMatch.Success)
            {
                ApplyAnnotation(GetNode(nodes, CleanName(mermaidAnnotationMatch.Groups["name"].Value)),
                    mermaidAnnotationMatch.Groups["annotation"].Value);
                continue;
            }

            var mermaidMemberMatch = MermaidMemberRegex.Match(trimmed);
            if (mermaidMemberMatch.Success)
            {
                var node = GetNode(nodes, CleanName(mermaidMemberMatch.Groups["name"].Value));
                AddMember(node, mermaidMemberMatch.Groups["member"].Value);
                continue;
            }

            // Relation endpoints create nodes, so classes mentioned only in relations still
            // appear, and any parsed relation makes the result supported.
            if (TryParseRelation(trimmed, out var relation))
            {
                model.Relations.Add(relation);
                GetNode(nodes, relation.From);
                GetNode(nodes, relation.To);
            }
        }

        // Classes are sorted case-insensitively by name, while relations keep their source order.
        model.Classes.AddRange(nodes.Values.OrderBy(node => node.Name, StringComparer.OrdinalIgnoreCase));
        return model.Classes.Count == 0
            ? UmlDiagramModel.Unsupported(language, source)
            : model;
    }

    private static UmlDiagramModel ParseSequenceDiagram(IEnumerable<string> lines, string language, string source)
    {
        var model = new UmlDiagramModel { Kind = UmlDiagramKind.Sequence, Language = language, Source = source };
        var participants = new Dictionary<string, UmlParticipant>(StringComparer.OrdinalIgnoreCase);

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            // Numbering and activation lines carry nothing this model stores, so they are skipped.
            if (ShouldSkipStructuralLine(trimmed)
                || trimmed.StartsWith("autonumber", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("activate ", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("deactivate ", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var participantMatch = ParticipantRegex.Match(trimmed);
            if (participantMatch.Success)
            {
                var rawId = participantMatch.Groups["id"].Value;
                var rawLabel = participantMatch.Groups["label"].Success
                    ? participantMatch.Groups["label"].Value
                    : string.Empty;
                // In the form participant "Long Name" as L, the alias becomes the id and the
                // quoted text the label; otherwise the first token is the id, and the label is the
                // text after "as" or, failing that, the id. Example: participant A as "Alice"
                // gives id A and label Alice.
                var quotedLabel = rawId.TrimStart().StartsWith('"')
                    && !string.IsNullOrWhiteSpace(rawLabel);
                var id = quotedLabel ? CleanName(rawLabel) : CleanName(rawId);
                var label = quotedLabel
                    ? CleanLabel(rawId)
                    : string.IsNullOrWhiteSpace(rawLabel) ? id : CleanLabel(rawLabel);
                GetParticipant(participants, id, label);
                continue;
            }

            var noteMatch = NoteRegex.Match(trimmed);
            if (noteMatch.Success)
            {
                // "Note over A, B: hi" gives From A and To B; a single target gives From equal to
                // To. A note with no usable target adds no step.
                var targets = noteMatch.Groups["target"].Value
                    .Split(',')
                    .Select(CleanName)
                    .Where(value => value.Length > 0)
                    .ToList();
                if (targets.Count > 0)
                {
                    foreach (var target in targets)
                    {
                        GetParticipant(participants, target, target);
                    }

                    model.SequenceSteps.Add(new UmlSequenceStep
                    {
                        Kind = UmlSequenceStepKind.Note,
                        From = targets[0],
                        To = targets.Count > 1 ? targets[^1] : targets[0],
                        Text = noteMatch.Groups["text"].Value.Trim(),
                    });
                }

                continue;
            }

            var messageMatch = SequenceMessageRegex.Match(trimmed);
            if (!messageMatch.Success)
            {
                continue;
            }

            var from = CleanName(messageMatch.Groups["from"].Value);
            var to = CleanName(messageMatch.Groups["to"].Value);
            // Any arrow containing "--" counts as dashed: "-->>" and "--x" are dashed, "->>" is
            // not.
            var arrow = messageMatch.Groups["arrow"].Value.Trim();
            GetParticipant(participants, from, from);
            GetParticipant(participants, to, to);
            model.SequenceSteps.Add(new UmlSequenceStep
            {
                Kind = UmlSequenceStepKind.Message,
                From = from,
                To = to,
                Arrow = arrow,
                Text = messageMatch.Groups["text"].Value.Trim(),
                IsDashed = arrow.Contains("--", StringComparison.Ordinal),
            });
        }

        model.Participants.AddRange(participants.Values);
        // Needs at least one participant and one step, so a diagram of declarations only is
        // unsupported.
        return model.Participants.Count == 0 || model.SequenceSteps.Count == 0
            ? UmlDiagramModel.Unsupported(language, source)
            : model;
    }

    /// <summary>
    /// Drops blank lines and lines beginning with "%%", "'" or "//", and yields every other line
    /// trimmed.
    /// </summary>
    private static IEnumerable<string> GetUsefulLines(string source)
    {
        var normalized = source.Replace("\r\n", "\n").Replace('\r', '\n');
        foreach (var rawLine in normalized.Split('\n'))
        {
            var trimmed = rawLine.Trim();
            if (trimmed.Length == 0
                || trimmed.StartsWith("%%", StringComparison.Ordinal)
                || trimmed.StartsWith("'", StringComparison.Ordinal)
                || trimmed.StartsWith("//", StringComparison.Ordinal))
            {
                continue;
            }

            yield return trimmed;
        }
    }

    private static string NormalizeSource(string text)
    {
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Trim()
            .Split('\n')
            .Select(line => line.Trim())
            .ToList();

        while (lines.Count > 0
               && (lines[0].StartsWith("@start", StringComparison.OrdinalIgnoreCase)
                   || lines[0].StartsWith("```", StringComparison.Ordinal)
                   || lines[0].StartsWith("~~~", StringComparison.Ordinal)))
        {
            lines.RemoveAt(0);
        }

        while (lines.Count > 0
               && (lines[^1].StartsWith("@end", StringComparison.OrdinalIgnoreCase)
                   || lines[^1].StartsWith("```", StringComparison.Ordinal)
                   || lines[^1].StartsWith("~~~", StringComparison.Ordinal)))
        {
            lines.RemoveAt(lines.Count - 1);
        }

        return string.Join('\n', lines).Trim();
    }

    /// <summary>
    /// Headers and presentation directives are skipped; prefixes with a trailing space need an
    /// argument, so a line such as "titleBar" is not skipped.
    /// </summary>
    private static bool ShouldSkipStructuralLine(string line)
    {
        return line.StartsWith("@start", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("@end", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("classDiagram", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("sequenceDiagram", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("direction ", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("skinparam ", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("title ", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("left to right direction", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keys are case-insensitive, so "Order" and "order" share one node named by the first spelling
    /// seen.
    /// </summary>
    private static UmlClassNode GetNode(Dictionary<string, UmlClassNode> nodes, string name)
    {
        if (!nodes.TryGetValue(name, out var node))
        {
            node = new UmlClassNode(name);
            nodes[name] = node;
        }

        return node;
    }

    /// <summary>
    /// The first label wins: after "A-&gt;B: x", a later "participant A as Alice" leaves the label
    /// as A.
    /// </summary>
    private static UmlParticipant GetParticipant(Dictionary<string, UmlParticipant> participants, string id, string label)
    {
        if (!participants.TryGetValue(id, out var participant))
        {
            participant = new UmlParticipant(id, label);
            participants[id] = participant;
        }

        return participant;
    }

    private static void ApplyAnnotation(UmlClassNode node, string annotation)
    {
        if (string.IsNullOrWhiteSpace(annotation))
        {
            return;
        }

        // "<<Interface>>" becomes "interface"; a blank annotation returns early and leaves the
        // earlier one.
        node.Annotation = annotation.Trim('<', '>', ' ').ToLowerInvariant();
    }

    private static void AddMember(UmlClassNode node, string member)
    {
        var trimmed = member.Trim();
        if (trimmed.Length == 0 || trimmed == "}")
        {
            return;
        }

        node.Members.Add(trimmed);
    }

    /// <summary>
    /// An arrow found at index 0 has no left side and is skipped, as is any arrow whose sides give
    /// an empty name, so the next arrow is tried. Example: Order "1" *-- "many" Item : contains
    /// matches "*--" and gives From Order, To Item, label contains, solid, with no arrowhead at the
    /// start.
    /// </summary>
    private static bool TryParseRelation(string line, out UmlRelation relation)
    {
        foreach (var arrow in ClassArrows)
        {
            var index = line.IndexOf(arrow, StringComparison.Ordinal);
            if (index <= 0)
            {
                continue;
            }

            var left = line[..index].Trim();
            var right = line[(index + arrow.Length)..].Trim();
            var label = string.Empty;
            var labelIndex = right.IndexOf(':');
            if (labelIndex >= 0)
            {
                label = right[(labelIndex + 1)..].Trim();
                right = right[..labelIndex].Trim();
            }

            var from = ExtractRelationName(left, fromLeft: true);
            var to = ExtractRelationName(right, fromLeft: false);
            if (from.Length > 0 && to.Length > 0)
            {
                relation = new UmlRelation
                {
                    From = from,
                    To = to,
                    Arrow = arrow,
                    Label = label,
                    IsDashed = arrow.Contains("..", StringComparison.Ordinal),
                    ArrowAtStart = arrow.StartsWith("<", StringComparison.Ordinal),
                };
                return true;
            }
        }

        relation = new UmlRelation();
        return false;
    }

    /// <summary>
    /// Quoted parts such as multiplicities are blanked out, and the name nearest the arrow is
    /// taken: the last token on the left, the first on the right.
    /// </summary>
    private static string ExtractRelationName(string value, bool fromLeft)
    {
        var tokens = Regex.Replace(value, "\"[^\"]*\"", " ")
            .Trim()
            .Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        // When the side was only a quoted name, the whole value is cleaned instead, so "Order
        // Item" --> Cart gives From Order Item.
        if (tokens.Length == 0)
        {
            return CleanName(value);
        }

        return CleanName(fromLeft ? tokens[^1] : tokens[0]);
    }

    /// <summary>
    /// Also strips brackets and parentheses from both ends, so "[Order]" becomes Order.
    /// </summary>
    private static string CleanName(string value)
    {
        return CleanLabel(value).Trim('[', ']', '(', ')');
    }

    private static string CleanLabel(string value)
    {
        return value.Trim().Trim('"').Trim();
    }
}
