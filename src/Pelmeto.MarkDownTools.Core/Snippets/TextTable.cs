using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelmeto.MarkDownTools.Core.Snippets;

/// <summary>Layout options of a text-to-table conversion.</summary>
public sealed record TextTableOptions
{
    /// <summary>Separator of the source text.</summary>
    public TableSeparator Separator { get; init; } = TableSeparator.Auto;

    /// <summary>The free separator string when <see cref="Separator"/> is Other.</summary>
    public string Other { get; init; } = string.Empty;

    /// <summary>Use the first line as the table header.</summary>
    public bool FirstLineIsHeader { get; init; } = true;

    /// <summary>Cell alignment.</summary>
    public TableAlignment Alignment { get; init; } = TableAlignment.Left;

    public bool Quotes { get; init; } = true;

    /// <summary>Trim leading and trailing blanks of cells and header names.</summary>
    public bool Trim { get; init; } = true;

    /// <summary>Pad all cells of a column to one common width.</summary>
    public bool Pad { get; init; } = true;

    /// <summary>Prefix of generated header names.</summary>
    public string HeadingPrefix { get; init; } = "Spalte ";
}

/// <summary>Result of a table rendering: the Markdown plus the detected layout.</summary>
public sealed record TextTableResult(string Markdown, int Columns, int Rows, TableSeparator Separator);

/// <summary>
/// Format tabular text that has been declared in a character-separated file as Markdown
/// </summary>
public static partial class TextTable
{
    [GeneratedRegex(@"^\s*\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)*\|?\s*$")]
    private static partial Regex MarkdownSeparatorLine();
    
    [GeneratedRegex(@"^-?[0-9]+([.,'\s][0-9]{3})*([.,][0-9]+)?\s*%?$|^-?[.,][0-9]+$")]
    private static partial Regex Number();

    [GeneratedRegex(@"[ \t]+")]
    private static partial Regex Blanks();
    
    [GeneratedRegex(@"\r\n|\n|\r")]
    private static partial Regex LineBreak();

    // (a Markdown separator line such as "---|---" is not data)
    private static List<string> Lines(string text) => LineBreak().Split(text).Where(l => l.Trim().Length > 0 && !MarkdownSeparatorLine().IsMatch(l)).ToList();

    /// <summary>
    /// Auto-detect the separator: tab, then semicolon, then pipe, then comma (with the same number of at least two cells on every row);
    /// otherwise the delimiter that gives at least two cells on the most rows; otherwise spaces
    /// </summary>
    public static TableSeparator Detect(string text, bool quotes = true)
    {
        // With no data lines there is nothing to test, so tab is returned as a neutral answer.
        List<string> lines = Lines(text); if(lines.Count == 0) return TableSeparator.Tab;

        (TableSeparator separator, int positive)[] candidates = { (TableSeparator.Tab, 0), (TableSeparator.Semicolon, 0), (TableSeparator.Pipe, 0), (TableSeparator.Comma, 0) };
        foreach(TableSeparator s in new[] { TableSeparator.Tab, TableSeparator.Semicolon, TableSeparator.Pipe, TableSeparator.Comma })
        {
            List<int> counts = lines.Select(l => SplitLine(l, s, string.Empty, quotes).Count).Distinct().ToList();
            // The first separator that yields one consistent count of at least two cells on every
            // row wins, so the tab, semicolon, pipe, comma order breaks ties.
            if(counts.Count == 1 && counts[0] >= 2) return s;
        }

        (TableSeparator separator, int positive) best = candidates.Select(c => (c.separator, lines.Count(l => SplitLine(l, c.separator, string.Empty, quotes).Count >= 2)))
                                                                  .Where(x => x.Item2 > 0).OrderByDescending(x => x.Item2).FirstOrDefault();
        // When no delimiter gives two cells on any row, the text is split on runs of spaces and
        // tabs instead.
        return best.positive > 0 ? best.separator : TableSeparator.Spaces;
    }

    /// <summary>
    /// Split a text line into cells, honouring simple quoting (a delimiter wrapped in double quotes is kept within the cell).
    /// For pipe tables, '\|' is kept as a literal pipe in a cell (without starting a cell) so that <see cref="Convert"/> keeps it escaped.
    /// </summary>
    public static List<string> SplitLine(string line, TableSeparator separator, string other, bool quotes)
    {
        if(separator == TableSeparator.Spaces) return Blanks().Split(line.Trim()).ToList();

        string separatorText = separator switch { TableSeparator.Tab => "\t", TableSeparator.Semicolon => ";", TableSeparator.Comma => ",", TableSeparator.Pipe => "|",
                                                  TableSeparator.Other => other, _ => throw new ArgumentOutOfRangeException(nameof(separator)) };
        // An empty custom separator cannot split anything, so the whole line becomes a single
        // cell.
        if(separatorText.Length == 0) return new List<string> { line };

        // A pipe table's row often starts and ends with '|', which would otherwise add empty first/last cells
        if(separator == TableSeparator.Pipe)
        {
            string trimmed = line.Trim();
            if(trimmed.StartsWith('|')) trimmed = trimmed[1..];
            // A trailing "\|" is an escaped pipe inside the last cell, not the row's closing pipe,
            // so it is kept.
            if(trimmed.EndsWith('|') && !trimmed.EndsWith(@"\|", StringComparison.Ordinal)) trimmed = trimmed[..^1];
            line = trimmed;
        }

        List<string> cells = new(); StringBuilder cell = new(); bool inQuotes = false, quoted = false;
        for(int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if(quotes && c == '"')
            {
                // Inside quotes a doubled quote stands for one literal quote; a quote opens a
                // quoted cell only when nothing but blanks precede it, otherwise it is kept as
                // text.
                if(inQuotes && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                else if(!inQuotes && cell.ToString().Trim().Length == 0) { inQuotes = true; cell.Clear(); quoted = true; }
                else if(inQuotes) { inQuotes = false; }
                else cell.Append(c);
                continue;
            }
            // An escaped pipe is copied through whole so that it neither ends the cell nor gets
            // escaped twice later.
            if(!inQuotes && separator == TableSeparator.Pipe && c == '\\' && i + 1 < line.Length && line[i + 1] == '|') { cell.Append(@"\|"); i++; continue; }
            // Multi-character custom separators are matched in place and skipped as a unit; the
            // quoted flag resets for the next cell.
            if(!inQuotes && string.CompareOrdinal(line, i, separatorText, 0, separatorText.Length) == 0) { cells.Add(cell.ToString()); cell.Clear(); quoted = false; i += separatorText.Length - 1; continue; }
            if(quoted && !inQuotes && char.IsWhiteSpace(c)) continue; // ignore padding after a closing quote
            cell.Append(c);
        }
        // The last cell is always added, so a line ending in a separator yields a trailing empty
        // cell.
        cells.Add(cell.ToString());
        return cells;
    }

    public static TextTableResult? Convert(string text, TextTableOptions options)
    {
        List<string> lines = Lines(text); if(lines.Count == 0) return null;
        // Auto, the default, detects the separator from the text.
        TableSeparator separator = options.Separator == TableSeparator.Auto ? Detect(text, options.Quotes) : options.Separator;
        // Without trimming, only a stray carriage return is removed, keeping deliberate leading
        // and trailing spaces.
        List<List<string>> rows = lines.Select(l => SplitLine(l, separator, options.Other, options.Quotes).Select(c => Escape(options.Trim ? c.Trim() : c.TrimEnd('\r'))).ToList()).ToList();

        int columns = rows.Max(r => r.Count);
        static string Row(IEnumerable<string> cells) => $"| {string.Join(" | ", cells)} |";
        // Short rows are padded with empty cells so every row has as many cells as the widest one.
        foreach(List<string> r in rows) while(r.Count < columns) r.Add(string.Empty);

        List<string> header;
        // The header row is taken from the data, so the row count reported later excludes it.
        if(options.FirstLineIsHeader) { header = rows[0]; rows.RemoveAt(0); }
        else header = Enumerable.Range(1, columns).Select(i => $"{options.HeadingPrefix}{i.ToString(CultureInfo.InvariantCulture)}").ToList();

        List<TableAlignment> align = Enumerable.Range(0, columns).Select(i =>
        {
            TableAlignment explicitAlignment = options.Alignment;
            // A column is right-aligned only if every non-empty cell looks like a number and at
            // least one cell is non-empty; for example "1,234.5" and "-12 %" match, while an
            // all-empty column stays left.
            return explicitAlignment == TableAlignment.Auto
                ? (rows.Count > 0 && rows.All(r => r[i].Trim().Length == 0 || Number().IsMatch(r[i].Trim())) && rows.Any(r => r[i].Trim().Length > 0) ? TableAlignment.Right : TableAlignment.Left)
                : explicitAlignment;
        }).ToList();
        // Widths are at least 3 because a separator cell needs three dashes; for example cells
        // "ab" and "abcde" give a width of 5.
        List<int> width = Enumerable.Range(0, columns).Select(i => Math.Max(3, rows.Select(r => r[i].Length).Append(header[i].Length).Max())).ToList();

        StringBuilder output = new();
        // Centering pads left to (width + length) / 2, then right to full width; for example "ab"
        // in width 7 gets 2 spaces before and 3 after.
        output.Append(Row(header.Select((s, i) => options.Pad ? (align[i] == TableAlignment.Right ? s.PadLeft(width[i]) : align[i] == TableAlignment.Center ? s.PadLeft((width[i] + s.Length) / 2).PadRight(width[i]) : s.PadRight(width[i])) : s)));
        output.Append("\r\n").Append(Row(Enumerable.Range(0, columns).Select(i =>
        {
            int w = options.Pad ? width[i] : 3;
            // Colons mark the alignment and count toward the width; for example a right column of
            // width 5 becomes "----:" and a left one ":----".
            return align[i] == TableAlignment.Right ? new string('-', w - 1) + ":" : align[i] == TableAlignment.Center ? ":" + new string('-', Math.Max(1, w - 2)) + ":" : ":" + new string('-', w - 1);
        })));
        foreach(List<string> row in rows) output.Append("\r\n").Append(Row(row.Select((s, i) => options.Pad ? (align[i] == TableAlignment.Right ? s.PadLeft(width[i]) : align[i] == TableAlignment.Center ? s.PadLeft((width[i] + s.Length) / 2).PadRight(width[i]) : s.PadRight(width[i])) : s)));

        return new TextTableResult(output.ToString(), columns, rows.Count, separator);
    }

    /// <summary>
    /// Escape the pipes in a cell so that they don't split the cells of the Markdown table (an already escaped pipe stays as it is).
    /// </summary>
    private static string Escape(string cell)
    {
        StringBuilder escaped = new(cell.Length);
        for(int i = 0; i < cell.Length; i++)
        {
            // A pipe that is already escaped is copied once, so running a cell through twice does
            // not add backslashes.
            if(cell[i] == '\\' && i + 1 < cell.Length && cell[i + 1] == '|') { escaped.Append(@"\|"); i++; continue; }
            if(cell[i] == '|') { escaped.Append(@"\|"); continue; }
            escaped.Append(cell[i]);
        }
        return escaped.ToString();
    }
}
