namespace Pelmeto.MarkDownTools.Core.Text;

/// <summary>
/// A mutable, line-based text. The lines hold no break characters; the document keeps the break style it
/// was parsed with, so <see cref="ToString"/> gives back consistently terminated text unchanged.
/// </summary>
public sealed class TextDocument
{
    private readonly List<string> _lines;

    private TextDocument(List<string> lines, string newLine)
    {
        _lines = lines;
        NewLine = newLine;
    }

    /// <summary>
    /// Splits <paramref name="text"/> at "\r\n", "\n" and "\r", each counted as one break. A trailing break
    /// yields a final empty line, and "" gives one empty line.
    /// </summary>
    public static TextDocument Parse(string text)
    {
        var lines = new List<string>();
        string? newLine = null;
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '\r' && text[i] != '\n')
                continue;
            var pair = text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n';
            newLine ??= pair ? "\r\n" : text[i].ToString();
            lines.Add(text[start..i]);
            if (pair) i++;
            start = i + 1;
        }
        lines.Add(text[start..]);
        // The style of the first break found; a text without breaks gets the Windows default.
        return new TextDocument(lines, newLine ?? "\r\n");
    }

    /// <summary>The line break the document is written with.</summary>
    public string NewLine { get; }

    /// <summary>The number of lines, including a final empty line after a trailing break.</summary>
    public int Count => _lines.Count;

    /// <summary>The line at the zero-based index <paramref name="line"/>.</summary>
    public string this[int line] => _lines[line];

    /// <summary>All lines, in order.</summary>
    public IReadOnlyList<string> Lines => _lines;

    /// <summary>Replaces the text of one line.</summary>
    public void SetLine(int line, string text) => _lines[line] = text;

    /// <summary>Removes <paramref name="count"/> lines at <paramref name="start"/> and inserts <paramref name="lines"/> there.</summary>
    public void ReplaceRange(int start, int count, IReadOnlyList<string> lines)
    {
        _lines.RemoveRange(start, count);
        _lines.InsertRange(start, lines);
    }

    /// <summary>A deep copy, with the same break style.</summary>
    public TextDocument Clone() => new(new List<string>(_lines), NewLine);

    /// <summary>The lines joined with <see cref="NewLine"/>.</summary>
    public override string ToString() => string.Join(NewLine, _lines);
}
