namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>Which optional content types the viewer embeds/loads.</summary>
/// <remarks>
/// Every content type defaults to on, so a settings instance built without initializers enables
/// all of them; disabling one needs an explicit init value or a with expression.
/// </remarks>
public sealed record ViewerContentSettings
{
    /// <summary>
    /// Init-only accessors keep the record immutable after construction; changes produce a copy
    /// that differs only in the set property.
    /// </summary>
    public bool Autoreload { get; init; } = true;

    public bool Emoji { get; init; } = true;

    public bool Mathjax { get; init; } = true;

    public bool Mermaid { get; init; } = true;

    public bool Syntax { get; init; } = true;

    public bool Toc { get; init; } = true;
}
