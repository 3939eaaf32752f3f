using System.Globalization;
using Pelmeto.MarkDownTools.Core.Creation;
using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.Core.Settings;

namespace Pelmeto.MarkDownTools.Core.Tests;

/// <summary>New documents, practices and solutions from the templates the app ships (copied to the test output).</summary>
public sealed class CreationTests : TempFolderTest
{
    private readonly string _folder;
    private readonly AppSettings _settings = new();
    private readonly DocumentFactory _factory;

    public CreationTests()
    {
        // A course folder, so practice and solution get a scope and a path.
        _folder = Directory.CreateDirectory(At("SQL_Dev/Day1")).FullName;
        // With no user folder given, only the templates copied next to the test binary can be
        // found.
        _factory = new DocumentFactory(_settings, new TemplateLocator(null, Path.Combine(AppContext.BaseDirectory, "Templates")));
    }

    [Theory]
    [InlineData(DocumentKind.Common, "ND-CD", true)]
    [InlineData(DocumentKind.Codelib, "ND-MCL", false)]
    [InlineData(DocumentKind.Practice, "ND-PSP", true)]
    [InlineData(DocumentKind.Solution, "ND-PSS", false)]
    public void Create_FromShippedTemplate_FillsHeaderTitleAndResourceFolder(DocumentKind kind, string type, bool resources)
    {
        var created = _factory.Create(new NewDocumentRequest(kind, _folder, "My Doc", "EN", resources));

        Assert.Equal(Path.Combine(_folder, "My Doc.md"), created.FilePath);
        var info = DocumentInfo.Load(created.FilePath);
        Assert.Equal("My Doc", info.Title);
        Assert.Equal(type, info.Type);
        Assert.Equal("EN", info.Header!["Language"]);
        Assert.Equal(_settings.NewDocument.Author, info.Header["Author"]);
        // The header date is today's date in yyyy-MM-dd with the invariant culture, so the
        // expected value is built the same way.
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), info.Header["DateLastChanged"]);
        Assert.Contains(info.Headings, h => h.Level == 1 && h.Text == "My Doc");
        Assert.Equal(resources, Directory.Exists(DocumentFolder.ResourceFolderPath(created.FilePath, _settings.ResourceFolderNameTemplate)));
        if (kind == DocumentKind.Practice)
        {
            Assert.Equal("SQL_Dev", info.Header["Practice.Scope"]);
            Assert.Equal("Day1", info.Header["Practice.Path"]);
            // The practice id has to be filled in, not left as "n/a".
            Assert.NotEqual("n/a", info.Header["Practice.Id"]);
        }
    }

    [Fact]
    public void Solution_ForPractice_CarriesItsReference_AndOverwritesOnlyWhenAsked()
    {
        var practice = _factory.Create(new NewDocumentRequest(DocumentKind.Practice, _folder, "Joins", "", false));
        string id = DocumentInfo.Load(practice.FilePath).Header!["Practice.Id"]!;

        var plan = _factory.PlanSolution(practice.FilePath);
        var solution = _factory.CreateSolution(plan, overwrite: false);

        // The title combines the practice's folder, its title and a suffix: "Day1" + "Joins" gives
        // "Day1_Joins_Solution".
        Assert.Equal("Day1_Joins_Solution", plan.Title);
        // The practice was made with an empty language, so the plan falls back to the settings'
        // default.
        Assert.Equal(_settings.NewDocument.Language, plan.Language);
        var info = DocumentInfo.Load(solution.FilePath);
        Assert.Equal("ND-PSS", info.Type);
        Assert.Equal("Day1_Joins_Solution", info.Title);
        Assert.Equal(id, info.Header!["Practice.Id"]);
        Assert.Equal("SQL_Dev", info.Header["Practice.Scope"]);

        // The solution file now exists, so a second creation needs overwrite; with it, the same
        // path is written again.
        Assert.Throws<DocumentCreationException>(() => _factory.CreateSolution(plan, overwrite: false));
        Assert.Equal(solution.FilePath, _factory.CreateSolution(plan, overwrite: true).FilePath);
    }

    [Fact]
    public void Blank_And_Empty_UseNoTemplate()
    {
        // The text mixes \r\n, \n and \r, so the equality below proves that a blank document is
        // written byte for byte.
        const string text = "# Notes\r\n\nmixed\rbreaks";
        var blank = _factory.CreateBlank(_folder, "Notes", text);
        var empty = _factory.Create(new NewDocumentRequest(DocumentKind.Empty, _folder, "Empty", "", true));

        Assert.Equal(text, File.ReadAllText(blank.FilePath));
        // A blank document never gets a resource folder, but an empty one does when the request
        // asks for it.
        Assert.False(Directory.Exists(DocumentFolder.ResourceFolderPath(blank.FilePath)));
        Assert.Equal(string.Empty, File.ReadAllText(empty.FilePath));
        Assert.True(Directory.Exists(DocumentFolder.ResourceFolderPath(empty.FilePath)));
    }

    [Fact]
    public void FromCustomTemplate_KeepsItsType()
    {
        // The template's own Type is kept, while its Title, Language and first heading are
        // replaced by the request.
        string template = At("template_md_letter.md", "<!-- SECTION DOCUMENT HEADER -->\n# x\n```json\n{\n  Title: x,\n  Type: LETTER,\n  Language: DE\n}\n```\n");

        var created = _factory.CreateFromTemplate(template, _folder, "Letter", "FR", false);

        var info = DocumentInfo.Load(created.FilePath);
        Assert.Equal(("Letter", "LETTER", "FR"), (info.Title, info.Type, info.Header!["Language"]));
        Assert.StartsWith("<!-- SECTION DOCUMENT HEADER -->\n# Letter\n", File.ReadAllText(created.FilePath));
    }

    [Fact]
    public void Errors_InvalidTitle_TargetExists_MissingFolder_NotAPractice_MissingTemplate()
    {
        var common = _factory.Create(new NewDocumentRequest(DocumentKind.Common, _folder, "Doc", "", false));

        // A title ending in a dot is rejected.
        Assert.Throws<DocumentCreationException>(() => _factory.Create(new NewDocumentRequest(DocumentKind.Common, _folder, "Doc.", "", false)));
        // "Doc.md" already exists from the first creation.
        Assert.Throws<DocumentCreationException>(() => _factory.Create(new NewDocumentRequest(DocumentKind.Common, _folder, "Doc", "", false)));
        Assert.Throws<DocumentCreationException>(() => _factory.CreateBlank(At("nope"), "New", ""));
        // A common document has no practice header to plan a solution from.
        Assert.Throws<DocumentCreationException>(() => _factory.PlanSolution(common.FilePath));
        // Root holds no template files, so the Codelib template cannot be found.
        var noTemplates = new DocumentFactory(_settings, new TemplateLocator(null, Root));
        Assert.Throws<DocumentCreationException>(() => noTemplates.Create(new NewDocumentRequest(DocumentKind.Codelib, _folder, "Lib", "", false)));
        // A failed creation leaves no partial file behind.
        Assert.False(File.Exists(Path.Combine(_folder, "Lib.md")));
    }
}
