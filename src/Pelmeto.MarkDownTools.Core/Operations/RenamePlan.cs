namespace Pelmeto.MarkDownTools.Core.Operations;

/// <summary>
/// The complete, still uncommitted effect of renaming a document: what would
/// be changed and what affected documents exist.
/// </summary>
public sealed record RenamePlan(
    string OldPath,
    string NewPath,
    /// <summary>Current resource folder, or null when there is none.</summary>
    string? OldResourceFolder,
    /// <summary>Resource folder after the rename, or null when there is none.</summary>
    string? NewResourceFolder,
    /// <summary>Title, document-header and resource-reference changes to the renamed document itself.</summary>
    DocumentEdit ContentEdit,
    /// <summary>Every reference to the document found in the enclosing folder.</summary>
    IReadOnlyList<LinkReference> IncomingLinks,
    /// <summary>Reference updates for the other documents.</summary>
    IReadOnlyList<DocumentEdit> LinkEdits,
    IReadOnlyList<string> Messages);

/// <summary>
/// Raised by Plan before anything changes, for an invalid title or an occupied target.
/// </summary>
public sealed class RenameException(string message) : Exception(message);
