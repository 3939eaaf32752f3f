using System.Text.RegularExpressions;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Documents;

/// <summary>One leaf entry's dotted key and value, and the line it is on.</summary>
public sealed record DocHeaderEntry(string Key, string Value, int Line);

/// <summary>
///   A parsed <c>DOC</c> header. It holds the block's extent, every leaf entry
///   with its source line, and the editing operation - none of which belong in
///   the form that presents the header.
/// </summary>
public sealed partial class DocHeader
{
    private readonly Dictionary<string, DocHeaderEntry> _entries;

    private DocHeader(int blockStart, int blockEnd, List<DocHeaderEntry> entries)
    {
        BlockStart = blockStart;
        BlockEnd = blockEnd;
        Entries = entries;
        // Duplicate keys keep their first entry, and lookups ignore case, so "type" finds "Type".
        _entries = new Dictionary<string, DocHeaderEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
            _entries.TryAdd(entry.Key, entry);
    }

    public int BlockStart { get; }
    public int BlockEnd { get; }
    public IReadOnlyList<DocHeaderEntry> Entries { get; }

    /// <summary>A leaf's value by dotted key ("metadata.author"), or <c>null</c>.</summary>
    public string? this[string key] => _entries.TryGetValue(key, out var e) ? e.Value : null;

    /// <summary>
    /// Keys and values may stand in JSON's quotes, which stay outside the groups. The lazy value
    /// stops before the quote that closes an opening one, and before trailing spaces and a comma,
    /// which the tail group captures, so an edit replaces the value and leaves quotes and comma.
    /// </summary>
    [GeneratedRegex(@"^(?<indent>\s*)""?(?<key>[A-Za-z_][A-Za-z0-9_]*)""?\s*:\s?(?<quote>""?)(?<value>.*?)\k<quote>(?<tail>\s*,?\s*)$")]
    private static partial Regex Entry();

    public static DocHeader? Parse(TextDocument document)
    {
        // Without a "DOCUMENT HEADER" section the whole document is searched for the first json
        // fence.
        var header = Sections.Find(Sections.Parse(document), SectionNames.DocumentHeader);
        int from = header?.ContentStart ?? 0;
        int until = header?.ContentEnd ?? document.Count;

        int open = -1;
        for (int i = from; i < until; i++)
            if (document[i].Trim().StartsWith("```json", StringComparison.OrdinalIgnoreCase)) { open = i; break; }
        if (open < 0) return null;

        int close = -1;
        // An unclosed fence gives no header rather than reading to the end.
        for (int i = open + 1; i < until; i++)
            if (document[i].Trim() == "```") { close = i; break; }
        if (close < 0) return null;

        var entries = new List<DocHeaderEntry>();
        var stack = new Stack<string>();
        for (int i = open + 1; i < close; i++)
        {
            string line = document[i];
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed == "{") continue;
            // A closing brace pops one nesting level; an extra brace with an empty stack is
            // ignored.
            if (trimmed.StartsWith('}')) { if (stack.Count > 0) stack.Pop(); continue; }

            Match m = Entry().Match(line);
            if (!m.Success) continue;

            // Stack enumerates top first, so it is reversed to build outer.inner.leaf keys.
            string key = string.Join('.', stack.Reverse().Append(m.Groups["key"].Value));
            string value = m.Groups["value"].Value.Trim();
            // An object opener pushes its key and adds no entry; arrays and multi-line values are
            // not nested and stay as their raw first-line text.
            if (value == "{") stack.Push(m.Groups["key"].Value);
            else entries.Add(new DocHeaderEntry(key, value, i));
        }

        return new DocHeader(open, close, entries);
    }

    /// <summary>
    ///   Change one leaf value in place, leaving key, indentation, quoting and the
    ///   comma after it exactly as they were. Returns false if the leaf is absent.
    /// </summary>
    public bool TrySetValue(TextDocument document, string key, string value)
    {
        if (!_entries.TryGetValue(key, out var entry)) return false;
        // The stored line number is used as is, so edits that shift lines after parsing require a
        // fresh Parse.
        string line = document[entry.Line];
        Match m = Entry().Match(line);
        if (!m.Success) return false;

        Group g = m.Groups["value"];
        // The value is inserted verbatim between the old quotes, if there were any.
        document.SetLine(entry.Line, line[..g.Index] + value + line[(g.Index + g.Length)..]);
        return true;
    }
}
