using Pelmeto.MarkDownTools.Core.Operations;

namespace Pelmeto.MarkDownTools.Core.Bulk;

/// <summary>A reviewed-before-written plan for a whole folder.</summary>
/// <param name="Folder">The scanned folder, which is also backed up before writing.</param>
/// <param name="Changed">One entry per file whose planned edit changes something.</param>
/// <param name="Skipped">One message per file left out, such as one without a header or without the field.</param>
public sealed record BulkPlan(string Folder, IReadOnlyList<BulkFileChange> Changed, IReadOnlyList<string> Skipped);

/// <summary>The planned edit of one file.</summary>
/// <param name="Edit">The edit, with the text before and after.</param>
/// <param name="Count">The number of changes in the file.</param>
public sealed record BulkFileChange(DocumentEdit Edit, int Count);
