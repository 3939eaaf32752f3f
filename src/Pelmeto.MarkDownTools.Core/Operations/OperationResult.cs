using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.Core.SavePoints;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Operations;

/// <summary>
/// What a completed operation leaves behind: the file, whether it was written,
/// the save point made, the line changes, and the messages.
/// </summary>
public sealed record OperationResult(
    string FilePath,
    bool Written,
    SavePoint? SavePoint,
    IReadOnlyList<LineChange> LineChanges,
    IReadOnlyList<string> Messages);
