namespace Pelmeto.MarkDownTools.Core.Operations;

/// <summary>Ein Link auf eine Resource, gefunden in irgendeinem Dokument.</summary>
public sealed record LinkReference(string FilePath, int Line, string Text);
