using Pelmeto.MarkDownTools.Core.Snippets;

namespace Pelmeto.MarkDownTools.Core.Tests;

/// <summary>The emoji menu: the embedded list joined with the viewer's codepoint map.</summary>
public sealed class EmojiTests
{
    [Fact]
    public void Load_EmbeddedList_GivesCategoriesWithGlyphs()
    {
        string js = Path.Combine(Directory.CreateTempSubdirectory("mdtools-emoji-").FullName, "emoji.js");
        File.WriteAllText(js, "var map = {\"smile\":\"1f604\",\"+1\":\"1f44d\",\"rocket\":\"1f680\"};");
        try
        {
            var categories = EmojiCatalog.Load(js);

            Assert.Equal(new[] { "Smileys", "People", "Symbols" }, categories.Select(c => c.Name));
            Assert.Equal(new Emoji("smile", "\U0001F604"), categories[0].Items.Single());
            Assert.Equal(":+1:", categories[1].Items.Single().Markdown);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(js)!, true);
        }
    }
}
