using System.Threading.Tasks;
using Pelmeto.MarkDownTools.App.Preview;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>Refreshes the live preview of the edited text, or turns a document into a
/// single html or pdf file.</summary>
public interface IPreviewService
{
    /// <summary>Writes the document as the page the preview shows - or a pdf of the same.
    /// Returns where it was saved.</summary>
    Task<string> ExportAsync(string documentPath, ExportFormat format);

    /// <summary>Shows the edited text in the preview.</summary>
    void RefreshPreview();
}
