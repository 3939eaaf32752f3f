using System.Net;
using System.Text;
using System.Text.Json;
using Pelmeto.MarkDownTools.Core.Settings;

namespace Pelmeto.MarkDownTools.Core.Preview;

/// <summary>
/// Builds the full HTML page that hosts the markdown-it pipeline and every
/// client-side feature: GitHub-flavored markdown, math, callouts, containers,
/// and heading anchors.
///
/// The viewer scripts and styles are shared by the VS Code extension and the
/// desktop app (they ship in Pelmeto.MarkDownTools.App/Preview/viewer/), so this page references them
/// rather than carrying its own copies. A plugin that ships its own viewer
/// serves that copy under whatever prefix it chooses and passes it here as
/// <paramref name="assetPrefix"/> — the document's own rendering stays the
/// same everywhere.
/// </summary>
public static class PreviewPage
{
    public static string Build(
        ViewerSettings settings,
        string title,
        string assetPrefix = PreviewPaths.AssetPrefix,
        StyleProfile? profile = null,
        PreviewSettings? extensions = null)
    {
        // assetPrefix must end in "/", since paths are joined by plain concatenation: "/__nafmd/"
        // gives "/__nafmd/viewer/".
        var viewer = assetPrefix + "viewer/";
        // A transform's theme follows the color mode here too — switching Apply
        // and Preview applies the same theme either way.
        var theme = profile?.EffectiveTheme(settings) ?? settings.Theme;
        // These three names must match the prism switch below; a dark theme missing from either
        // list gets a light body class or no Prism stylesheet.
        bool dark = theme == "github-dark" || theme == "dracula" || theme == "one-dark-pro";
        string? prism = theme switch
        {
            "github-dark" => "prism-okaidia",
            "dracula" => "prism-dracula",
            "one-dark-pro" => "prism-one-dark",
            _ => null,
        };
        // With no preview settings passed, a default PreviewSettings supplies the alert, container
        // and copy-code flags.
        var preview = extensions ?? new PreviewSettings();
        var config = new Config(
            theme,
            dark ? "dark" : "light",
            settings.Width,
            new Features(settings.Content.Emoji, settings.Content.Mathjax, settings.Content.Mermaid,
                settings.Content.Syntax, settings.Content.Toc),
            settings.MarkdownIt,
            assetPrefix,
            preview.Alerts, preview.Containers, preview.CopyCodeInPreview, preview.CopyCodeInExport,
            CoreText.T("Preview_CopyCode"), CoreText.T("Preview_CodeCopied"),
            CoreText.T("Preview_ResizeImage"));

        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html><head><meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{WebUtility.HtmlEncode(title)}</title>");
        Css(sb, viewer + "content/index.css");
        Css(sb, viewer + "content/themes.css");
        // Ids let the client swap a stylesheet later without knowing its href.
        Css(sb, viewer + "themes/" + theme + ".css", "_theme");
        // The Prism stylesheet needs both syntax on and a theme with a mapped style; other themes
        // load Prism scripts without one.
        if (settings.Content.Syntax && prism is not null)
            Css(sb, viewer + "vendor/" + prism + ".min.css", "_prism");
        Css(sb, assetPrefix + "nafmd/preview.css");
        if (profile is not null && profile.Css.Length > 0)
        {
            // Last, so it can complement or override any theme beneath it.
            sb.AppendLine("<style id=\"_nafmd-profile\">");
            // Escaping "</style" keeps profile CSS from closing the style element early; matched
            // case-insensitively because HTML end tags ignore case.
            sb.AppendLine(profile.Css.Replace("</style", "<\\/style", StringComparison.OrdinalIgnoreCase));
            sb.AppendLine("</style>");
        }
        // The config is serialized before any viewer script tag, so every script that runs after
        // it can read window.NAFMD_CONFIG.
        sb.AppendLine($"<script>window.NAFMD_CONFIG = {JsonSerializer.Serialize(config)};</script>");
        // markdown-it loads before the feature scripts and before extensions.js and preview.js,
        // which come last so everything they use is already defined.
        Script(sb, viewer + "vendor/markdown-it.min.js");
        if (settings.Content.Syntax)
        {
            Script(sb, viewer + "vendor/prism.min.js");
            Script(sb, viewer + "vendor/prism-autoloader.min.js");
        }
        if (settings.Content.Emoji) Script(sb, viewer + "content/emoji.js");
        if (settings.Content.Mermaid)
        {
            Script(sb, viewer + "vendor/mermaid.min.js");
            // Wheel-zoom and drag-pan for enlarged diagrams.
            Script(sb, viewer + "vendor/panzoom.min.js");
        }
        if (settings.Content.Mathjax)
        {
            // The MathJax config script comes first so its settings are in place when
            // tex-mml-chtml.js starts.
            Script(sb, assetPrefix + "nafmd/mathjax-config.js");
            Script(sb, viewer + "vendor/mathjax/tex-mml-chtml.js");
        }
        Script(sb, assetPrefix + "nafmd/extensions.js");
        Script(sb, assetPrefix + "nafmd/preview.js");
        sb.AppendLine("</head>");

        // Writing the width class here, rather than waiting for preview.js,
        // means the preview starts at its real width instead of snapping to it
        // once the script has run.
        string widthClass = settings.Width == "auto" ? string.Empty : $" _width-{settings.Width}";
        // For example theme "dracula" with the TOC on gives "_theme-dracula _color-dark
        // _toc-left".
        string bodyClass = $"_theme-{theme} _color-{(dark ? "dark" : "light")}" + (settings.Content.Toc ? " _toc-left" : string.Empty);
        sb.AppendLine($"<body class=\"{bodyClass}\">");
        sb.AppendLine($"<div id=\"_html\" class=\"markdown-body{widthClass}\"></div>");
        // The tex2jax-ignore class keeps MathJax from typesetting heading text copied into the
        // TOC.
        if (settings.Content.Toc) sb.AppendLine("<div id=\"_toc\" class=\"tex2jax-ignore\"></div>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Href and id are written unencoded, so they must not contain a double quote.
    /// </summary>
    private static void Css(StringBuilder sb, string href, string? id = null) =>
        sb.AppendLine($"<link{(id is null ? string.Empty : " id=\"" + id + "\"")} rel=\"stylesheet\" type=\"text/css\" href=\"{href}\">");

    private static void Script(StringBuilder sb, string src) =>
        sb.AppendLine($"<script src=\"{src}\"></script>");

    /// <summary>The page configuration, serialized into <c>window.NAFMD_CONFIG</c>.</summary>
    /// <param name="Color">"dark" or "light", after the theme.</param>
    private sealed record Config(
        string Theme, string Color, string Width, Features Features, MarkdownItSettings MarkdownIt,
        string AssetPrefix, bool Alerts, bool Containers, bool CopyCodeInPreview, bool CopyCodeInExport,
        string CopyCodeLabel, string CodeCopiedLabel, string ResizeImageLabel);

    /// <summary>The content features the viewer switches on.</summary>
    private sealed record Features(bool Emoji, bool Mathjax, bool Mermaid, bool Syntax, bool Toc);
}
