using System.Text.RegularExpressions;
using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.Core.Headers;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Figures;

/// <summary>
/// A figure found in a document. Numbers are dense 1..n in document order and are assigned by
/// each scan.
/// </summary>
/// <param name="Number">1-based, in document order.</param>
/// <param name="StartLine">0-based line of the opening figure tag.</param>
/// <param name="EndLine">0-based line of the closing figure tag.</param>
/// <param name="CaptionLine">0-based line of the first figure caption, or null if there is none.</param>
/// <param name="Title">The first caption's text without its "Fig.&lt;n&gt; - " prefix.</param>
public sealed record MdFigure(int Number, int StartLine, int EndLine, int? CaptionLine, string Title)
{
    /// <summary>Anchor target and link fragment.</summary>
    public string Id => "Fig" + Number.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The formatted caption text, also used as the link text in the figure list.</summary>
    public string Caption => "Fig." + Number.ToString(System.Globalization.CultureInfo.InvariantCulture) + " - " + Title;
}

/// <summary>The scan result. Warnings report figures without a closing tag or without a caption.</summary>
public sealed record FigureScan(
    IReadOnlyList<MdFigure> Figures,
    IReadOnlyList<string> Warnings);

public static partial class FigureNumbering
{
    /// <summary>
    /// Bounds the forward search for a closing tag, counting the opening line itself, so a figure
    /// whose close lies 40 or more lines below its opening tag is reported as unclosed.
    /// </summary>
    private const int MaxFigureLines = 40;

    [GeneratedRegex(@"<figure\b", RegexOptions.IgnoreCase)]
    private static partial Regex FigureOpen();

    [GeneratedRegex(@"</figure\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex FigureClose();

    /// <summary>
    /// Captures everything up to the opening quote of an existing id and the closing quote, so only
    /// the id value between them is rewritten.
    /// </summary>
    [GeneratedRegex(@"(<figure\b[^>]*?\bid\s*=\s*"")[^""]*("")", RegexOptions.IgnoreCase)]
    private static partial Regex FigureId();

    [GeneratedRegex(@"(?<open><figcaption\b[^>]*>)(?<text>.*?)(?<close></figcaption\s*>)", RegexOptions.IgnoreCase)]
    private static partial Regex Caption();

    /// <summary>
    /// Matches any earlier number token after "Fig.", so a stale or hand-typed number is stripped
    /// before the fresh one is written.
    /// </summary>
    [GeneratedRegex(@"^\s*Fig\.\s*[^\s-]*\s*-\s*", RegexOptions.IgnoreCase)]
    private static partial Regex CaptionPrefix();

    /// <summary>The attribute-free title: the caption text minus its own "Fig.&lt;n&gt; - " prefix.</summary>
    public static string TitleFromCaption(string captionText) =>
        CaptionPrefix().Replace(captionText, string.Empty, 1).Trim();

    /// <summary>
    /// Numbers figures in document order, skipping opening tags inside code fences; an opening tag
    /// on a fenced line is never counted.
    /// </summary>
    public static FigureScan Scan(TextDocument document)
    {
        var mask = CodeFences.Mask(document.Lines);
        var figures = new List<MdFigure>();
        var warnings = new List<string>();

        for (var i = 0; i < document.Count; i++)
        {
            if (mask[i] || !FigureOpen().IsMatch(document[i]))
            {
                continue;
            }

            var end = -1;
            // Starts at the opening line itself, so a figure opened and closed on one line has
            // StartLine equal to EndLine.
            for (var j = i; j < document.Count && j < i + MaxFigureLines; j++)
            {
                if (FigureClose().IsMatch(document[j]))
                {
                    end = j;
                    break;
                }
            }

            if (end < 0)
            {
                // Without a closing tag within reach the figure is reported and not numbered.
                warnings.Add(CoreText.F("Figures_NoEnd", i + 1, MaxFigureLines));
                continue;
            }

            int? captionLine = null;
            var title = string.Empty;
            // Only the first caption between the tags counts; later captions in the same figure
            // are left untouched.
            for (var j = i; j <= end; j++)
            {
                var match = Caption().Match(document[j]);
                if (match.Success)
                {
                    captionLine = j;
                    title = TitleFromCaption(match.Groups["text"].Value);
                    break;
                }
            }

            if (captionLine is null)
            {
                // A figure without a caption is still numbered, but reported.
                warnings.Add(CoreText.F("Figures_NoCaption", i + 1));
            }

            figures.Add(new MdFigure(figures.Count + 1, i, end, captionLine, title));
            // Resumes after the closing tag, so an opening tag nested inside a figure is not
            // scanned as a figure of its own.
            i = end;
        }

        return new FigureScan(figures, warnings);
    }

    /// <summary>Writes every figure's number and caption, idempotently.</summary>
    public static IReadOnlyList<LineChange> Apply(TextDocument document, FigureScan scan)
    {
        var changes = new List<LineChange>();

        foreach (var fig in scan.Figures)
        {
            var open = document[fig.StartLine];
            // An existing id is overwritten in place; otherwise the id is appended right after
            // "<figure", e.g. "<figure class=x>" becomes "<figure id=\"Fig3\" class=x>".
            var updated = FigureId().IsMatch(open)
                ? FigureId().Replace(open, "${1}" + fig.Id + "${2}", 1)
                : FigureOpen().Replace(open, match => match.Value + " id=\"" + fig.Id + "\"", 1);
            Set(document, fig.StartLine, updated, changes);

            if (fig.CaptionLine is { } line)
            {
                var text = document[line];
                var refreshed = Caption().Replace(text, match =>
                    match.Groups["open"].Value + fig.Caption + match.Groups["close"].Value, 1);
                Set(document, line, refreshed, changes);
            }
        }

        return changes;
    }

    /// <summary>The FIGURETOC content, one link per figure in reading order.</summary>
    public static IReadOnlyList<string> TocContent(IReadOnlyList<MdFigure> figures)
    {
        // A blank line, a bold heading and a blank line lead the list, and a blank line closes it.
        var lines = new List<string> { string.Empty, "**Figures**", string.Empty };
        lines.AddRange(figures.Select(f => $"- <a href=\"#{f.Id}\">{f.Caption}</a>"));
        lines.Add(string.Empty);
        return lines;
    }

    public static (IReadOnlyList<string> Before, IReadOnlyList<string> After) UpdateToc(
        TextDocument document, IReadOnlyList<MdFigure> figures)
    {
        // Throws when the document has no FIGURETOC section; nothing is changed in that case.
        var section = Sections.Find(Sections.Parse(document), SectionNames.FigureToc)
            ?? throw new SectionNotFoundException(SectionNames.FigureToc);

        var content = TocContent(figures);
        // Captured before the replacement so the caller gets the old and new content side by side.
        var before = document.Lines.Skip(section.ContentStart).Take(section.ContentLength).ToList();
        Sections.ReplaceContent(document, section, content);
        return (before, content);
    }

    private static void Set(TextDocument document, int line, string text, List<LineChange> changes)
    {
        var old = document[line];
        // Unchanged lines are skipped so a second Apply reports no changes.
        if (old == text)
        {
            return;
        }

        document.SetLine(line, text);
        changes.Add(new LineChange(line, old, text));
    }
}
