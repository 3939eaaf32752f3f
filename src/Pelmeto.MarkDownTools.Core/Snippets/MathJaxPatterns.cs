namespace Pelmeto.MarkDownTools.Core.Snippets;

/// <summary>MathJax sample pattern.</summary>
/// <param name="Id">Key within this list, e.g. "fraction".</param>
/// <param name="Inline">Formula within the line of text (the pattern carries its own <c>$</c> delimiters).</param>
/// <param name="Skeleton">Placeholder skeleton (word <c>x</c>).</param>
/// <param name="Sample">Filled sample example.</param>
public sealed record MathJaxPattern(string Id, bool Inline, string Skeleton, string Sample);

/// <summary>
/// MathJax sample patterns: https://www.mathjax.org.
/// Fixed, non-configurable list.
/// </summary>
public static class MathJaxPatterns
{
    /// <summary>Project page of MathJax.</summary>
    public static readonly Uri Site = new("https://www.mathjax.org");

    /// <summary>All patterns, the first one is the default (inline formula).</summary>
    public static IReadOnlyList<MathJaxPattern> All { get; } =
    [
        new("inline", true, "$x$", "Satz des Pythagoras: $a^2 + b^2 = c^2$"),

        new("display", false,
            "x",
            """
            E = mc^2
            """),

        new("fraction", false,
            "\\frac{a}{b}",
            "x_{1,2} = \\frac{-b \\pm \\sqrt{b^2 - 4ac}}{2a}"),

        new("scripts", false,
            "x^{n} x_{i}",
            "a_{n+1} = a_{n}^{2} + c, \\quad e^{i\\pi} + 1 = 0"),

        new("root", false,
            "\\sqrt{x} \\sqrt[n]{x}",
            "\\sqrt[3]{8} = 2, \\quad \\sqrt{x^2 + y^2}"),

        new("sum", false,
            "\\sum_{i=1}^{n} a_i \\prod_{i=1}^{n} a_i",
            "\\sum_{k=1}^{n} k = \\frac{n(n+1)}{2}, \\quad n! = \\prod_{k=1}^{n} k"),

        new("integral", false,
            "\\int_{a}^{b} f(x)\\,dx",
            "\\int_{0}^{\\infty} e^{-x^2}\\,dx = \\frac{\\sqrt{\\pi}}{2}"),

        new("limit", false,
            "\\lim_{x \\to a} f(x)",
            "\\lim_{n \\to \\infty} \\left(1 + \\frac{1}{n}\\right)^{n} = e"),

        new("matrix", false,
            """
            \begin{pmatrix}
            a & b \\
            c & d
            \end{pmatrix}
            """,
            """
            A = \begin{pmatrix}
            1 & 2 & 3 \\
            4 & 5 & 6 \\
            7 & 8 & 9
            \end{pmatrix},
            \quad \det\begin{vmatrix} a & b \\ c & d \end{vmatrix} = ad - bc
            """),

        new("aligned", false,
            """
            \begin{aligned}
            a &= b \\
            c &= d
            \end{aligned}
            """,
            """
            \begin{aligned}
            (a + b)^2 &= (a + b)(a + b) \\
                      &= a^2 + ab + ba + b^2 \\
                      &= a^2 + 2ab + b^2
            \end{aligned}
            """),
    ];

    /// <summary>Pattern by ID; throws <see cref="ArgumentException"/> if the ID is unknown.</summary>
    public static MathJaxPattern Find(string id)
        => All.FirstOrDefault(p => p.Id == id)
           ?? throw new ArgumentException(id, nameof(id));

    /// <summary>
    /// The pattern as snippet text: display patterns get their own <c>$$</c> lines; line breaks of the multi-line
    /// patterns are CRLF (document line style), leading and trailing line breaks removed.
    /// </summary>
    public static string Snippet(string id, bool sample)
    {
        // An unknown ID throws here before anything is built.
        var pattern = Find(id);
        // CRLF is first folded to LF, so raw string literals give the same result whatever the
        // file's line endings; outer line breaks are trimmed before the delimiters are added.
        var body = (sample ? pattern.Sample : pattern.Skeleton).Replace("\r\n", "\n", StringComparison.Ordinal).Trim('\n');
        // Display patterns get the $$ delimiters on their own lines, and every inner line break
        // becomes CRLF. Example: the matrix skeleton becomes six lines, $$, four body lines, $$.
        if (!pattern.Inline)
            return "$$\r\n" + body.Replace("\n", "\r\n", StringComparison.Ordinal) + "\r\n$$";
        // Inline patterns already carry their own $ delimiters and are one line, so they are
        // returned as they are.
        return body;
    }
}
