namespace Pelmeto.MarkDownTools.Core.Creation;

/// <summary>A document that has just been written.</summary>
public sealed record CreatedDocument(string FilePath);

/// <summary>
/// The solution that belongs to a practice, worked out before anything is written.
/// </summary>
/// <param name="Folder">The folder the solution goes in: the practice's own.</param>
/// <param name="Title">The solution's title, see <see cref="SolutionInfo.Title"/>.</param>
/// <param name="Language">The practice's language.</param>
/// <param name="Practice">The practice's id, scope and path.</param>
public sealed record SolutionPlan(string Folder, string Title, string Language, PracticeReference Practice);

/// <summary>Raised before anything is written: missing folder or template, invalid title, existing file, not a practice.</summary>
public sealed class DocumentCreationException(string message) : Exception(message);
