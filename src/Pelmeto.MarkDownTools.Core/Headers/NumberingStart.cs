namespace Pelmeto.MarkDownTools.Core.Headers;

/// <summary>
/// Where heading numbering, and the table of contents, begin: a given line, else the content of a section.
/// </summary>
public sealed record NumberingStart
{
    /// <summary>The section whose content numbering starts at; null for the default start.</summary>
    public string? SectionName { get; init; }

    /// <summary>The one-based line numbering starts at; when set it wins over <see cref="SectionName"/>.</summary>
    public int? Line { get; init; }

    /// <summary>
    /// Default has neither SectionName nor Line set.
    /// </summary>
    public static NumberingStart Default { get; } = new();
}
