/*
 * Inline text style choices; Normal is zero, so an unset value means Normal.
 */
namespace Pelmeto.MarkDownTools.Core.Text
{
    public enum InlineStyle
    {
        Normal,
        Italic,
        Bold,
        Underline,
        BoldItalic,
        Strikethrough,
        Color,
        Highlight
    }
}
