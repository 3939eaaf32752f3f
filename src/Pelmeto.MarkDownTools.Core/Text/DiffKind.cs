/*
 * Tags each line that LineDiff produces as kept in both texts, removed from the old, or added.
 */
namespace Pelmeto.MarkDownTools.Core.Text
{
    public enum DiffKind
    {
        Equal,
        Removed,
        Added
    }
}
