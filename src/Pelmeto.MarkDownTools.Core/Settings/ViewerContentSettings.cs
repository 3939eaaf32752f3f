namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>Which optional content types the viewer embeds/loads.</summary>
public sealed record ViewerContentSettings
{
    // Backing fields (set only via `with` / the default constructor below).
    private readonly bool autoreload;
    private readonly bool emoji;
    private readonly bool mathjax;
    private readonly bool mermaid;
    private readonly bool syntax;
    private readonly bool toc;

    /// <summary>
    /// Every content type defaults to on, so a settings instance built without initializers enables
    /// all of them; disabling one needs an explicit init value or a with expression.
    /// </summary>
    public ViewerContentSettings()
    {
        autoreload = true;
        emoji = true;
        mathjax = true;
        mermaid = true;
        syntax = true;
        toc = true;
    }

    /// <summary>
    /// Init-only accessors keep the record immutable after construction; changes produce a copy
    /// that differs only in the set property.
    /// </summary>
    public bool Autoreload
    {
        get { return autoreload; }
        init { autoreload = value; }
    }

    public bool Emoji
    {
        get { return emoji; }
        init { emoji = value; }
    }

    public bool Mathjax
    {
        get { return mathjax; }
        init { mathjax = value; }
    }

    public bool Mermaid
    {
        get { return mermaid; }
        init { mermaid = value; }
    }

    public bool Syntax
    {
        get { return syntax; }
        init { syntax = value; }
    }

    public bool Toc
    {
        get { return toc; }
        init { toc = value; }
    }
}
