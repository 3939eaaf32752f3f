using System.Text.Json.Serialization;

namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>
/// Viewer settings.
/// </summary>
public sealed record ViewerSettings
{
    /// <summary>
    /// The available reading themes.
    /// </summary>
    public static readonly string[] Themes = ["github", "github-dark"];

    /// <summary>
    /// The available max content width names.
    /// </summary>
    public static readonly string[] Widths =
        ["auto", "full", "wide", "large", "medium", "small", "tiny"];

    /// <summary>
    /// Reading theme.
    /// </summary>
    [JsonPropertyName("Theme")]
    public string Theme { get; init; } = Themes[0];

    /// <summary>
    /// Max content width.
    /// </summary>
    [JsonPropertyName("Width")]
    public string Width { get; init; } = Widths[0];

    /// <summary>
    /// markdown-it capability options.
    /// </summary>
    [JsonPropertyName("MarkdownIt")]
    public MarkdownItSettings MarkdownIt { get; init; } = new();

    /// <summary>
    /// Content parsing settings.
    /// </summary>
    [JsonPropertyName("Content")]
    public ViewerContentSettings Content { get; init; } = new();
}

/// <summary>
/// Capability options for markdown-it.
/// </summary>
public sealed record MarkdownItSettings
{
    /// <summary>
    /// Convert single newlines into breaks.
    /// </summary>
    [JsonPropertyName("Breaks")]
    public bool Breaks { get; init; } = true;

    /// <summary>
    /// Allow raw HTML tags.
    /// </summary>
    [JsonPropertyName("Html")]
    public bool Html { get; init; } = true;

    /// <summary>
    /// Turn bare links into hyperlinks.
    /// </summary>
    [JsonPropertyName("Linkify")]
    public bool Linkify { get; init; } = true;

    /// <summary>
    /// Replace quotes and dashes with typographic ones.
    /// </summary>
    [JsonPropertyName("Typographer")]
    public bool Typographer { get; init; } = true;

    /// <summary>
    /// Produce XHTML-conformant output.
    /// </summary>
    [JsonPropertyName("XhtmlOut")]
    public bool XhtmlOut { get; init; } = true;

    /// <summary>
    /// Language class prefix for fenced code blocks.
    /// </summary>
    [JsonPropertyName("LangPrefix")]
    public string LangPrefix { get; init; } = "language-";

    /// <summary>
    /// Characters of the typographic quotes.
    /// </summary>
    [JsonPropertyName("Quotes")]
    public string Quotes { get; init; } = "“”‘’";

    /// <summary>
    /// Enable abbreviations.
    /// </summary>
    [JsonPropertyName("Abbr")]
    public bool Abbr { get; init; } = true;

    /// <summary>
    /// Block attributes <c>{#id .class key=val}</c>.
    /// </summary>
    [JsonPropertyName("Attrs")]
    public bool Attrs { get; init; } = true;

    /// <summary>
    /// CJK text handling.
    /// </summary>
    [JsonPropertyName("Cjk")]
    public bool Cjk { get; init; } = true;

    /// <summary>
    /// Definition lists.
    /// </summary>
    [JsonPropertyName("Deflist")]
    public bool Deflist { get; init; } = true;

    /// <summary>
    /// Footnotes.
    /// </summary>
    [JsonPropertyName("Footnote")]
    public bool Footnote { get; init; } = true;

    /// <summary>
    /// Inserted text <c>++ins++</c>.
    /// </summary>
    [JsonPropertyName("Ins")]
    public bool Ins { get; init; } = true;

    /// <summary>
    /// Highlighted text <c>==mark==</c>.
    /// </summary>
    [JsonPropertyName("Mark")]
    public bool Mark { get; init; } = true;

    /// <summary>
    /// Subscript <c>~sub~</c>.
    /// </summary>
    [JsonPropertyName("Sub")]
    public bool Sub { get; init; } = true;

    /// <summary>
    /// Superscript <c>^sup^</c>.
    /// </summary>
    [JsonPropertyName("Sup")]
    public bool Sup { get; init; } = true;

    /// <summary>
    /// GFM task lists <c>- [ ]</c>.
    /// </summary>
    [JsonPropertyName("Tasklists")]
    public bool Tasklists { get; init; } = true;
}
