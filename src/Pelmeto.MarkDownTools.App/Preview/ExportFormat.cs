namespace Pelmeto.MarkDownTools.App.Preview;
/// <summary>What an export writes: a very simple HTML page, or a PDF of the same.</summary>
public enum ExportFormat
{
    /// <summary>
    /// Html is the zero value, so default(ExportFormat) exports HTML.
    /// </summary>
    Html,
    Pdf
}
