namespace Pelmeto.MarkDownTools.Core.Tests;

/// <summary>Gives each test a fresh folder under the system temp folder, deleted after the test.</summary>
public abstract class TempFolderTest : IDisposable
{
    protected string Root { get; } = Directory.CreateTempSubdirectory("mdtools-").FullName;

    /// <summary>The path of <paramref name="name"/> in the folder, written first when <paramref name="text"/> is given.</summary>
    protected string At(string name, string? text = null)
    {
        var path = Path.Combine(Root, name);
        if (text is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        return path;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);

    private const string Divider = "<!-- *** -->";

    private static string Section(string name) => $"{Divider}\n<!-- SECTION {name} -->\n{Divider}\n\n";

    /// <summary>A document in the common shape, with a header block and the given body under ABSTRACT.</summary>
    protected static string Document(string title, string body, string header = "Type: ND-CD,\n  Author: Anna,") =>
        Section("DOCUMENT HEADER") + $"# {title}\n\n```json\n{{\n  Title: {title},\n  {header}\n  DateLastChanged: 2020-01-01\n}}\n```\n\n"
        + Section("TOC") + Section("ABSTRACT") + body + "\n" + Section("FIGURETOC");
}
