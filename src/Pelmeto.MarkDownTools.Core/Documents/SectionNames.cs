namespace Pelmeto.MarkDownTools.Core.Documents;

/// <summary>
/// Canonical names of the five building blocks, and the six sections bounded by markers.
/// TOC and FIGURETOC are marked like the others; their content is generated.
/// </summary>
public static class SectionNames
{
    /// <summary>Building block 1: the navigation toolbar.</summary>
    public const string Toolbar = "TOOLBAR";

    /// <summary>Building block 2: the fixed metadata table.</summary>
    public const string DocumentHeader = "DOCUMENT HEADER";

    /// <summary>Building block 3: the open declaration that reproduces ATX headings.</summary>
    public const string Declaration = "DECLARATION";

    /// <summary>Generated table of contents.</summary>
    public const string Toc = "TOC";

    /// <summary>Typed opening summary.</summary>
    public const string Abstract = "ABSTRACT";

    /// <summary>Building block 4.</summary>
    public const string Overview = "OVERVIEW";

    /// <summary>Building block 5.</summary>
    public const string Preparation = "PREPARATION";

    /// <summary>The teaching body.</summary>
    public const string Content = "CONTENT";

    /// <summary>Suspended facts displaced from the body.</summary>
    public const string Appendix = "APPENDIX";

    /// <summary>Generated figure list.</summary>
    public const string FigureToc = "FIGURETOC";

    /// <summary>The last section of the common order; the templates leave it empty.</summary>
    public const string End = "END";
}
