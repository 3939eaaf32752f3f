namespace Pelmeto.MarkDownTools.Core.Creation;

/// <summary>
/// A reference to practice assets: an id, a scope and a path.
/// </summary>
public sealed record PracticeReference(string Id, string Scope, string Path);

/// <summary>
/// The fields of a request to create a new document.
/// </summary>
public sealed record NewDocumentRequest(DocumentKind Kind, string Folder, string Title, string Language, bool AddResourcesFolder, PracticeReference? Practice = null);
