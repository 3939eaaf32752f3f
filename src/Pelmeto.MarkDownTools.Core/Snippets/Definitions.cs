namespace Pelmeto.MarkDownTools.Core.Snippets;

/// <summary>Builds Markdown definition-list entries: the term on one line, <c>: explanation</c> on the next.</summary>
public static class Definitions
{
    public static string Entry(string term, string explanation)
    {
        string t = OneLine(term);
        if (t.Length == 0)
            throw new ArgumentException("Empty term", nameof(term));
        // The term must be non-empty; an empty explanation still yields ": " on the second line.
        return t + "\r\n: " + OneLine(explanation);
    }

    private static string OneLine(string s) =>
        string.Join(" ", s.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
}
