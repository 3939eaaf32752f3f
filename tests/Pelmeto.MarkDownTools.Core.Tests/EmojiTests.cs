using Pelmeto.MarkDownTools.Core.Snippets;

namespace Pelmeto.MarkDownTools.Core.Tests;

/// <summary>The emoji menu: the embedded list joined with the viewer's codepoint map.</summary>
public sealed class EmojiTests : TempFolderTest
{
    [Fact]
    public void Load_EmbeddedList_GivesCategoriesWithGlyphs()
    {
        var categories = EmojiCatalog.Load(At("emoji.js", "var map = {\"smile\":\"1f604\",\"+1\":\"1f44d\",\"rocket\":\"1f680\"};"));

        Assert.Equal(new[] { "Smileys", "People", "Symbols" }, categories.Select(c => c.Name));
        Assert.Equal(new Emoji("smile", "\U0001F604"), categories[0].Items.Single());
        Assert.Equal(":+1:", categories[1].Items.Single().Markdown);
    }
}
