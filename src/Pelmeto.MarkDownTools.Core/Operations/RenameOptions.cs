namespace Pelmeto.MarkDownTools.Core.Operations;

/// <summary>Optionen fuer das Umbenennen eines Dokuments: Titel, Links in anderen Dokumenten, bisheriger Resource-Ordner.</summary>
public sealed record RenameOptions(
    bool UpdateTitle = true,
    bool UpdateLinksInOtherDocuments = false,
    string? ResourceFolderName = null);
