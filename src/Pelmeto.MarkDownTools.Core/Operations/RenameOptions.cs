namespace Pelmeto.MarkDownTools.Core.Operations;

/// <summary>Optionen fuer Resource-Verschiebungen und -Umbenennungen.</summary>
public sealed record RenameOptions(
    bool UpdateTitle = true,
    bool UpdateLinksInOtherDocuments = false,
    string? ResourceFolderName = null);
