namespace Pelmeto.MarkDownTools.Core.Text
{
    /// <summary>A single text edit: replacement text plus the resulting selection.</summary>
    public sealed record InlineEdit(int Start, int Length, string Text, int SelectionStart, int SelectionLength);
}
