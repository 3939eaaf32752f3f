namespace Pelmeto.MarkDownTools.App.Preview;
/// <summary>What an export writes: the preview as one self-contained HTML page, or as a PDF.</summary>
public enum ExportFormat
{
    /// <summary>
    /// Html is the zero value, so default(ExportFormat) exports HTML.
    /// </summary>
    Html,
    Pdf
}
