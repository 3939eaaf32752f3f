using Pelmeto.MarkDownTools.Core.Snippets;

namespace Pelmeto.MarkDownTools.Core.Tests;

/// <summary>Text to table with the options' own defaults.</summary>
public sealed class TextTableTests
{
    [Fact]
    public void Convert_DefaultOptions_DetectsTheSeparator()
    {
        var result = TextTable.Convert("Name;Count\nApples;12\n", new TextTableOptions());

        Assert.NotNull(result);
        Assert.Equal(TableSeparator.Semicolon, result.Separator);
        Assert.Equal("| Name   | Count |\r\n| :----- | :---- |\r\n| Apples | 12    |", result.Markdown);
        // An explicit tab is kept, even where detection would pick another separator.
        Assert.Equal(TableSeparator.Tab, TextTable.Convert("a;b\tc\nd;e\n", new TextTableOptions { Separator = TableSeparator.Tab })!.Separator);
    }
}
