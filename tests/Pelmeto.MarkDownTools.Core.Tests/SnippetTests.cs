/*
 * Checks the Denote, CopyCode and Figure text builders from Snippets.
 */
using Builders = Pelmeto.MarkDownTools.Core.Snippets.Snippets;

namespace Pelmeto.MarkDownTools.Core.Tests;

/// <summary>The snippets the command line's <c>snippet</c> prints for the Notepad++ actions.</summary>
public sealed class SnippetTests
{
    [Fact]
    public void NotepadPlusPlus_snippets_denote_copycode_and_figure()
    {
        // The surrounding spaces and bold markers are dropped, the inner star is kept, and the
        // result is wrapped in backticks.
        Assert.Equal("`a*b`", Builders.Denote(" **a*b** "));

        // CopyCode's first line holds a clipboard call, and two fence lines follow.
        var lines = Builders.CopyCode().Split(Builders.NewLine);
        Assert.Equal(2, lines.Count(l => l == "```"));
        Assert.Contains("navigator.clipboard.writeText", lines[0]);
        Assert.Contains("Fig.x - Chart</figcaption>", Builders.Figure("Chart"));
    }
}
