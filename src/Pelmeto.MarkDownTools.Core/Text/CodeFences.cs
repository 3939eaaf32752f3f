using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Pelmeto.MarkDownTools.Core.Text
{
    /// <summary>
    /// Identifies the lines that belong to fenced code blocks (``` or ~~~ fences, CommonMark-style).
    /// </summary>
    public static partial class CodeFences
    {
        /// <summary>Opening fence: up to 3 leading spaces, at least three backticks or tildes. A backtick fence
        /// whose info string contains a backtick is not an opening fence (it may be an inline code span).</summary>
        [GeneratedRegex(@"^ {0,3}(?<fence>`{3,}|~{3,})(?<info>.*)$")]
        private static partial Regex OpeningFence();

        /// <summary>True for each line that is a fence line or lies inside a fenced code block.</summary>
        public static bool[] Mask(IReadOnlyList<string> lines)
        {
            var mask = new bool[lines.Count];
            char fenceChar = '\0';
            int fenceLen = 0;
            bool inFence = false;

            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                if (!inFence)
                {
                    Match open = OpeningFence().Match(line);
                    if (open.Success)
                    {
                        string run = open.Groups["fence"].Value;
                        // Tilde fences may have backticks in the info string; only backtick fences
                        // reject them.
                        if (run[0] != '`' || !open.Groups["info"].Value.Contains('`'))
                        {
                            inFence = true;
                            // The closer must use the same character and be at least this long, so
                            // a ```` opener is not closed by ```.
                            fenceChar = run[0];
                            fenceLen = run.Length;
                            mask[i] = true;
                        }
                    }
                }
                else
                {
                    // The closing fence line itself is marked, so every line from opener to closer
                    // inclusive is true.
                    mask[i] = true;
                    if (IsClosingFence(line, fenceChar, fenceLen)) inFence = false;
                }
            }

            // If no closing fence is found, every line after the opener stays marked.
            return mask;
        }

        /// <summary>A closing fence: up to 3 leading spaces, the same fence character, at least as many as the
        /// opener, and nothing after it but optional trailing whitespace. (An unclosed fence runs to end of text.)</summary>
        private static bool IsClosingFence(string line, char fenceChar, int minLength)
        {
            // A line indented four or more spaces never closes the fence, because the fence run is
            // counted only after at most three spaces.
            int p = 0;
            while (p < line.Length && p < 3 && line[p] == ' ') p++;
            int run = 0;
            while (p < line.Length && line[p] == fenceChar) { p++; run++; }
            // Example: with an opener of 3 backticks, "`````  " closes the fence but "``` x" does
            // not.
            return run >= minLength && string.IsNullOrWhiteSpace(line[p..]);
        }
    }
}
