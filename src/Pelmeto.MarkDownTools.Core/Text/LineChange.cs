namespace Pelmeto.MarkDownTools.Core.Text;

/// <summary>One changed line of a document.</summary>
/// <param name="Line">The zero-based line index.</param>
/// <param name="OldText">The line before the change.</param>
/// <param name="NewText">The line after the change.</param>
public sealed record LineChange(int Line, string OldText, string NewText);
