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
    }
}
