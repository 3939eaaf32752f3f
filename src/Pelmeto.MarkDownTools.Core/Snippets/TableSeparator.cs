/*
 * Column separator choices for table snippets; Auto is zero, so it is the default value.
 */
namespace Pelmeto.MarkDownTools.Core.Snippets
{
    public enum TableSeparator
    {
        Auto,

        Tab,
        Semicolon,
        Comma,
        Pipe,

        Spaces,

        Other,
    }
}
