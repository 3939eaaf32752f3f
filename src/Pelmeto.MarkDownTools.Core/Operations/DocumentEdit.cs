using System.Text;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Operations;

/// <summary>
/// Eine geplante, noch nicht geschriebene Aenderung an einem Dokument.
///
/// Durch die Trennung von Planung (<see cref="DocumentOperations.Plan"/>) und
/// Ausfuehrung (<see cref="DocumentOperations.Commit"/>) kann jede Operation
/// als Vorschau angezeigt werden, ohne die Datei anzufassen.
/// </summary>
public sealed record DocumentEdit(
    string FilePath,
    Encoding Encoding,
    string Before,
    string After,
    IReadOnlyList<LineChange> LineChanges,
    IReadOnlyList<string> Messages)
{
    /// <summary>Ob die Operation ueberhaupt etwas veraendert haette.</summary>
    public bool Changed => Before != After;
}
