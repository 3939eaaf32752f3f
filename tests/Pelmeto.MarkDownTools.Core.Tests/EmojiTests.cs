using Pelmeto.MarkDownTools.Core.Snippets;

namespace Pelmeto.MarkDownTools.Core.Tests;

/// <summary>The emoji menu: the embedded list joined with the codepoint map in the app build's emoji.js.
/// Returns early (passes) without a built app.</summary>
public sealed class EmojiTests
{
    [Fact]
    public void Load_BuiltEmojiJs_GivesCategoriesWithGlyphs()
    {
        var preview = PreviewPageTests.BuiltPreviewFolder();
        if (preview is null) return;

        var categories = EmojiCatalog.Load(Path.Combine(preview, "viewer", "content", "emoji.js"));

        Assert.Equal("Smileys", categories[0].Name);
        Assert.Contains(new Emoji("smile", "\U0001F604"), categories[0].Items);
        Assert.All(categories, c => Assert.NotEmpty(c.Items));
    }
}
