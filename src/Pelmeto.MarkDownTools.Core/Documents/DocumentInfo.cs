using Pelmeto.MarkDownTools.Core.Figures;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Documents;

/// <summary>
///   Everything the form wants to know about a document's contents, gathered in
///   one read rather than independent scans of the same text.
/// </summary>
public sealed record DocumentInfo(
    string FilePath,
    IReadOnlyList<MdSection> Sections,
    DocHeader? Header,
    IReadOnlyList<MdHeading> Headings,
    FigureScan Figures,
    int LineCount)
{
    /// <summary>The header block's document type and title, when there is one.</summary>
    public string? Type => Header?["Type"];
    /// <summary>
    /// Key lookup ignores case, so "title" in the header also fills this.
    /// </summary>
    public string? Title => Header?["Title"];

    public static DocumentInfo Load(string path)
    {
        TextDocument doc = TextFile.Load(path).Document;
        // Parse and scan results all refer to this one document snapshot's line numbers.
        return Analyze(path, doc);
    }

    public static DocumentInfo Analyze(string path, TextDocument doc) => new(
        path,
        Pelmeto.MarkDownTools.Core.Documents.Sections.Parse(doc),
        DocHeader.Parse(doc),
        Pelmeto.MarkDownTools.Core.Documents.Headings.Parse(doc),
        FigureNumbering.Scan(doc),
        doc.Count);
}
