namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>PDF-export settings (paper, layout, margins, header/footer, backgrounds).</summary>
public sealed record PdfSettings
{
    /// <summary>Known paper sizes; "A4" is the default.</summary>
    public static readonly string[] Papers = { "A4", "A3", "A5", "Letter", "Legal" };

    // Backing fields (set only via `with` / the default constructor below).
    private readonly string paper;
    private readonly bool landscape;
    private readonly double marginMm;
    private readonly bool headerAndFooter;
    private readonly bool backgrounds;

    /// <summary>
    /// Landscape is left false, so portrait is the default orientation; the margin defaults to 12
    /// mm on every side.
    /// </summary>
    public PdfSettings()
    {
        paper = "A4";
        marginMm = 12;
        headerAndFooter = true;
        backgrounds = true;
    }

    public string Paper
    {
        get { return paper; }
        init { paper = value; }
    }

    public bool Landscape
    {
        get { return landscape; }
        init { landscape = value; }
    }

    public double MarginMm
    {
        get { return marginMm; }
        init { marginMm = value; }
    }

    public bool HeaderAndFooter
    {
        get { return headerAndFooter; }
        init { headerAndFooter = value; }
    }

    public bool Backgrounds
    {
        get { return backgrounds; }
        init { backgrounds = value; }
    }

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
