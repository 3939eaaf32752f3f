namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>PDF-export settings (paper, layout, margins, header/footer, backgrounds).</summary>
/// <remarks>
/// Landscape is left false, so portrait is the default orientation; the margin defaults to 12
/// mm on every side.
/// </remarks>
public sealed record PdfSettings
{
    /// <summary>Known paper sizes; "A4" is the default.</summary>
    public static readonly string[] Papers = { "A4", "A3", "A5", "Letter", "Legal" };

    public string Paper { get; init; } = "A4";

    public bool Landscape { get; init; }

    public double MarginMm { get; init; } = 12;

    public bool HeaderAndFooter { get; init; } = true;

    public bool Backgrounds { get; init; } = true;

    /// <summary>
    /// Returns portrait width and height in inches; the match ignores case, and any name not
    /// listed, including A4 or an unknown string, falls back to A4 at 8.27 by 11.69.
    /// </summary>
    public (double W, double H) PaperInches()
    {
        // Paper must be non-null here, since ToUpperInvariant is called on it directly.
        return Paper.ToUpperInvariant() switch
        {
            "A3" => (11.69, 16.54),
            "A5" => (5.83, 8.27),
            "LETTER" => (8.5, 11),
            "LEGAL" => (8.5, 14),
            _ => (8.27, 11.69),
        };
    }
}
