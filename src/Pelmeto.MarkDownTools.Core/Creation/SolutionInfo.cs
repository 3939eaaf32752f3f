namespace Pelmeto.MarkDownTools.Core.Creation;

/// <summary>Where a practice belongs, and what its solution is called.</summary>
public static class SolutionInfo
{
    /// <summary>The value of a scope when the folder lies in no course folder.</summary>
    private const string NoScope = "n/a";

    /// <summary>
    /// The reference of a practice in <paramref name="folder"/>: the scope is the first folder
    /// that is named like a course (case ignored, written as in the list), the path the folders
    /// below it, joined with '/'. Outside any course the scope is "n/a" and the path empty.
    /// </summary>
    public static PracticeReference Derive(string folder, string id, IEnumerable<string> courseNames)
    {
        string[] parts = folder.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        List<string> courses = courseNames.ToList();
        for (int i = 0; i < parts.Length; i++)
        {
            string? course = courses.FirstOrDefault(c => c.Equals(parts[i], StringComparison.OrdinalIgnoreCase));
            if (course is not null)
            {
                return new PracticeReference(id, course, string.Join('/', parts[(i + 1)..]));
            }
        }
        return new PracticeReference(id, NoScope, string.Empty);
    }

    /// <summary>
    /// The solution's title: the folders of the path, the practice's title and "Solution", joined
    /// with '_', e.g. "Day1_Joins_Solution" for the path "Day1" and the title "Joins".
    /// </summary>
    public static string Title(string path, string practiceTitle) =>
        string.Join('_', path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
            .Append(practiceTitle.Trim())
            .Append("Solution"));
}
