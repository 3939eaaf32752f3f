namespace Pelmeto.MarkDownTools.Core.Operations;

/// <summary>Ein Link auf ein Dokument, gefunden in einem anderen Dokument desselben Ordners; Line zaehlt ab 1.</summary>
public sealed record LinkReference(string FilePath, int Line, string Text);
