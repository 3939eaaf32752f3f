namespace Pelmeto.MarkDownTools.Core.Headers;

/// <summary>
/// A section whose numbering continues from another section's numbering.
/// </summary>
public sealed record NumberingStart
{
    /// <summary>The name of the earlier section.</summary>
    public string? SectionName { get; init; }

    /// <summary>The document line the setting is read from.</summary>
    public int? Line { get; init; }

    /// <summary>
    /// Default has neither SectionName nor Line set.
    /// </summary>
    public static NumberingStart Default { get; } = new();
}
