using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Documents;

/// <summary>One heading: its line, depth and the text after the hashes.</summary>
public sealed record MdHeading(int Line, int Level, string Text);
