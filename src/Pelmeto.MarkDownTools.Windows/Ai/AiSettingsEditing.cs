using System.Text;

namespace Pelmeto.MarkDownTools.Windows.Ai;

/// <summary>An argument list as one editable line, quoted as on a Windows command line.</summary>
public static class AiSettingsEditing
{
    /// <summary>Joins the arguments; one that is empty or holds a space or quote is quoted.</summary>
    public static string JoinArguments(IReadOnlyList<string> arguments) =>
        string.Join(' ', arguments.Select(Quote));

    /// <summary>Splits a line as Windows programs split their command line.</summary>
    public static IReadOnlyList<string> SplitArguments(string line)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false, any = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '\\')
            {
                var run = 0;
                while (i < line.Length && line[i] == '\\') { run++; i++; }
                // Backslashes are literal unless a quote follows: then each pair is one
                // backslash, and an odd one escapes the quote.
                if (i < line.Length && line[i] == '"')
                {
                    current.Append('\\', run / 2);
                    if (run % 2 == 1) { current.Append('"'); } else { inQuotes = !inQuotes; }
                }
                else
                {
                    current.Append('\\', run);
                    i--;
                }
                any = true;
            }
            else if (c == '"')
            {
                inQuotes = !inQuotes;
                any = true;
            }
            else if ((c == ' ' || c == '\t') && !inQuotes)
            {
                if (any) { result.Add(current.ToString()); }
                current.Clear();
                any = false;
            }
            else
            {
                current.Append(c);
                any = true;
            }
        }
        if (any) { result.Add(current.ToString()); }
        return result;
    }

    private static string Quote(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0)
        {
            return argument;
        }
        var quoted = new StringBuilder("\"");
        for (var i = 0; i < argument.Length; i++)
        {
            var run = 0;
            while (i < argument.Length && argument[i] == '\\') { run++; i++; }
            // Backslashes are doubled before a quote, the inner one or the closing one.
            if (i == argument.Length) { quoted.Append('\\', run * 2); break; }
            if (argument[i] == '"') { quoted.Append('\\', run * 2 + 1).Append('"'); }
            else { quoted.Append('\\', run).Append(argument[i]); }
        }
        return quoted.Append('"').ToString();
    }
}
