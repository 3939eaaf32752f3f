/*
 * Declares the alignment choices for a table, with Auto beside the three fixed sides.
 */
namespace Pelmeto.MarkDownTools.Core.Snippets
{
    public enum TableAlignment
    {
        Left,
        Center,
        Right,
        Auto
    }
}
