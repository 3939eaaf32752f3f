using System.Text.Json.Serialization;

namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>
/// 浏览设置。 Viewer settings.
/// </summary>
public sealed record ViewerSettings
{
    /// <summary>
    /// 可用的浏览主题名称。 The available reading themes.
    /// </summary>
    public static readonly string[] Themes = ["github", "github-dark"];

    /// <summary>
    /// 可用的最大宽度名称。 The available max content width names.
    /// </summary>
    public static readonly string[] Widths =
        ["auto", "full", "wide", "large", "medium", "small", "tiny"];

    /// <summary>
    /// 浏览主题。 Reading theme.
    /// </summary>
    [JsonPropertyName("Theme")]
    public string Theme { get; init; } = Themes[0];

    /// <summary>
    /// 内容区最大宽度。 Max content width.
    /// </summary>
    [JsonPropertyName("Width")]
    public string Width { get; init; } = Widths[0];

    /// <summary>
    /// markdown-it 的能力配置。 markdown-it capability options.
    /// </summary>
    [JsonPropertyName("MarkdownIt")]
    public MarkdownItSettings MarkdownIt { get; init; } = new();

    /// <summary>
    /// 内容解释设置。 Content parsing settings.
    /// </summary>
    [JsonPropertyName("Content")]
    public ViewerContentSettings Content { get; init; } = new();
}

/// <summary>
/// markdown-it 的能力配置。 Capability options for markdown-it.
/// </summary>
public sealed record MarkdownItSettings
{
    /// <summary>
    /// 解释单个换行为换行。Convert single newlines into breaks.
    /// </summary>
    [JsonPropertyName("Breaks")]
    public bool Breaks { get; init; } = true;

    /// <summary>
    /// 允许嵌入 HTML 标记。Allow raw HTML tags.
    /// </summary>
    [JsonPropertyName("Html")]
    public bool Html { get; init; } = true;

    /// <summary>
    /// 把裸链接变为超链接。Turn bare links into hyperlinks.
    /// </summary>
    [JsonPropertyName("Linkify")]
    public bool Linkify { get; init; } = true;

    /// <summary>
    /// 替换成印刷样式的引号和连字符。Replace quotes and dashes with typographic ones.
    /// </summary>
    [JsonPropertyName("Typographer")]
    public bool Typographer { get; init; } = true;

    /// <summary>
    /// 以 XHTML 规范（自闭合标记）生成 HTML。Produce XHTML-conformant output.
    /// </summary>
    [JsonPropertyName("XhtmlOut")]
    public bool XhtmlOut { get; init; } = true;

    /// <summary>
    /// 围栏代码块上语言类的前缀。Language class prefix for fenced code blocks.
    /// </summary>
    [JsonPropertyName("LangPrefix")]
    public string LangPrefix { get; init; } = "language-";

    /// <summary>
    /// 印刷样式引号的字符。Characters of the typographic quotes.
    /// </summary>
    [JsonPropertyName("Quotes")]
    public string Quotes { get; init; } = "“”‘’";

    /// <summary>
    /// 启用缩写。Enable abbreviations.
    /// </summary>
    [JsonPropertyName("Abbr")]
    public bool Abbr { get; init; } = true;

    /// <summary>
    /// 块级属性 <c>{#id .class key=val}</c>。Block attributes <c>{#id .class key=val}</c>.
    /// </summary>
    [JsonPropertyName("Attrs")]
    public bool Attrs { get; init; } = true;

    /// <summary>
    /// CJK 文本处理。CJK text handling.
    /// </summary>
    [JsonPropertyName("Cjk")]
    public bool Cjk { get; init; } = true;

    /// <summary>
    /// 定义列表。Definition lists.
    /// </summary>
    [JsonPropertyName("Deflist")]
    public bool Deflist { get; init; } = true;

    /// <summary>
    /// 脚注。Footnotes.
    /// </summary>
    [JsonPropertyName("Footnote")]
    public bool Footnote { get; init; } = true;

    /// <summary>
    /// 插入文本 <c>++插入++</c>。Inserted text <c>++ins++</c>.
    /// </summary>
    [JsonPropertyName("Ins")]
    public bool Ins { get; init; } = true;

    /// <summary>
    /// 高亮文本 <c>==高亮==</c>。Highlighted text <c>==mark==</c>.
    /// </summary>
    [JsonPropertyName("Mark")]
    public bool Mark { get; init; } = true;

    /// <summary>
    /// 下标 <c>~下标~</c>。Subscript <c>~sub~</c>.
    /// </summary>
    [JsonPropertyName("Sub")]
    public bool Sub { get; init; } = true;

    /// <summary>
    /// 上标 <c>^上标^</c>。Superscript <c>^sup^</c>.
    /// </summary>
    [JsonPropertyName("Sup")]
    public bool Sup { get; init; } = true;

    /// <summary>
    /// GFM 任务列表 <c>- [ ]</c>。GFM task lists <c>- [ ]</c>.
    /// </summary>
    [JsonPropertyName("Tasklists")]
    public bool Tasklists { get; init; } = true;
}
