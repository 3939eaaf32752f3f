using System.Globalization;
using System.Text;
using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.Core.Operations;
using Pelmeto.MarkDownTools.Core.Settings;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Creation;

/// <summary>
/// Writes new documents: from the type templates that <see cref="TemplateLocator"/> finds (user
/// folder before app folder), from any other template, or blank. A template's header and
/// level-1 title are filled in; the rest of it is copied as it is.
/// </summary>
/// <param name="settings">Type codes, course names, the new-document defaults and the resource-folder name.</param>
/// <param name="templates">Where the type templates are looked up.</param>
public sealed class DocumentFactory(AppSettings settings, TemplateLocator templates)
{
    /// <summary>
    /// Checks that <paramref name="title"/> can serve as a document's title and file name (without ".md").
    /// Returns <see langword="null"/> when it can, else the reason as a localized message.
    /// </summary>
    public static string? ValidateTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return CoreText.T("Title_Empty");
        var invalid = title.Where(c => Path.GetInvalidFileNameChars().Contains(c)).Distinct().ToArray();
        if (invalid.Length > 0)
            return CoreText.F("Title_InvalidChars", string.Join(" ", invalid.Select(c => char.IsControl(c) ? $"U+{(int)c:X4}" : c.ToString())));
        // Windows drops a trailing dot or space from a file name, so the file would not get the title's name.
        if (title.EndsWith('.') || title.EndsWith(' '))
            return CoreText.T("Title_BadEnd");
        return null;
    }

    /// <summary>The file a document with this title gets in the folder.</summary>
    public static string TargetPath(string folder, string title) =>
        Path.GetFullPath(Path.Combine(folder, title.Trim() + ".md"));

    /// <summary>
    /// The template file of a document kind, from <see cref="TemplateLocator.TypeTemplateNames"/>,
    /// whose order is the order of the kinds. <see cref="DocumentKind.Empty"/> has none.
    /// </summary>
    public static string TemplateFileName(DocumentKind kind) =>
        kind is >= DocumentKind.Common and <= DocumentKind.Solution
            ? TemplateLocator.TypeTemplateNames[(int)kind]
            : throw new ArgumentOutOfRangeException(nameof(kind));

    /// <summary>
    /// A new document of the requested kind. A practice gets a new practice id; a solution
    /// carries the given practice reference, or the one its folder gives.
    /// </summary>
    public CreatedDocument Create(NewDocumentRequest request)
    {
        string target = CheckTarget(request.Folder, request.Title, false);
        if (request.Kind == DocumentKind.Empty)
        {
            // No template: an empty file, UTF-8 without byte order mark.
            return Write(target, TextDocument.Parse(string.Empty), new UTF8Encoding(false), request.AddResourcesFolder);
        }

        LoadedText loaded = TextFile.Load(FindTemplate(request.Kind));
        PracticeReference? practice = request.Practice ?? request.Kind switch
        {
            DocumentKind.Practice => SolutionInfo.Derive(request.Folder, NewPracticeId(), settings.CourseNames),
            DocumentKind.Solution => SolutionInfo.Derive(request.Folder, string.Empty, settings.CourseNames),
            _ => null
        };
        Fill(loaded.Document, request.Title, request.Language, TypeCode(request.Kind), practice);
        return Write(target, loaded.Document, loaded.Encoding, request.AddResourcesFolder);
    }

    /// <summary>A document holding exactly the given text, with no template and no resource folder.</summary>
    public CreatedDocument CreateBlank(string folder, string title, string text)
    {
        string target = CheckTarget(folder, title, false);
        File.WriteAllText(target, text, new UTF8Encoding(false));
        return new CreatedDocument(target);
    }

    /// <summary>A document from any template file; the template's own type is kept.</summary>
    public CreatedDocument CreateFromTemplate(string templatePath, string folder, string title, string language, bool addResourcesFolder)
    {
        string target = CheckTarget(folder, title, false);
        LoadedText loaded = TextFile.Load(templatePath);
        Fill(loaded.Document, title, language, null, null);
        return Write(target, loaded.Document, loaded.Encoding, addResourcesFolder);
    }

    /// <summary>
    /// Reads a practice and works out the solution that belongs to it: same folder, the practice's
    /// id, scope and path, its title and language.
    /// </summary>
    /// <exception cref="DocumentCreationException">The file has no header or is not a practice.</exception>
    public SolutionPlan PlanSolution(string practicePath)
    {
        string path = Path.GetFullPath(practicePath);
        DocHeader? header = DocHeader.Parse(TextFile.Load(path).Document);
        if (header is null || !string.Equals(header["Type"]?.Trim(), TypeCode(DocumentKind.Practice), StringComparison.OrdinalIgnoreCase))
        {
            throw new DocumentCreationException(CoreText.F("Create_NotPractice", path));
        }

        string folder = Path.GetDirectoryName(path)!;
        string title = NonEmpty(header["Title"]) ?? Path.GetFileNameWithoutExtension(path);
        PracticeReference practice = SolutionInfo.Derive(folder, header["Practice.Id"]?.Trim() ?? string.Empty, settings.CourseNames);
        return new SolutionPlan(folder, SolutionInfo.Title(practice.Path, title), NonEmpty(header["Language"]) ?? settings.NewDocument.Language, practice);
    }

    /// <summary>Writes the planned solution; an existing file is replaced only with <paramref name="overwrite"/>.</summary>
    public CreatedDocument CreateSolution(SolutionPlan plan, bool overwrite)
    {
        string target = CheckTarget(plan.Folder, plan.Title, overwrite);
        LoadedText loaded = TextFile.Load(FindTemplate(DocumentKind.Solution));
        Fill(loaded.Document, plan.Title, plan.Language, TypeCode(DocumentKind.Solution), plan.Practice);
        return Write(target, loaded.Document, loaded.Encoding, false);
    }

    /// <summary>The folder exists, the title is valid and, unless overwriting, the file is new.</summary>
    private static string CheckTarget(string folder, string title, bool overwrite)
    {
        if (!Directory.Exists(folder))
        {
            throw new DocumentCreationException(CoreText.F("Create_FolderMissing", folder));
        }
        if (ValidateTitle(title) is { } problem)
        {
            throw new DocumentCreationException(problem);
        }
        string target = TargetPath(folder, title);
        if (!overwrite && File.Exists(target))
        {
            throw new DocumentCreationException(CoreText.F("Create_TargetExists", target));
        }
        return target;
    }

    private string FindTemplate(DocumentKind kind) =>
        templates.Find(TemplateFileName(kind))?.Path
        ?? throw new DocumentCreationException(CoreText.F("Create_TemplateMissing", TemplateFileName(kind)));

    private string? TypeCode(DocumentKind kind) => settings.TypeCodes.GetValueOrDefault(kind.ToString());

    /// <summary>
    /// Sets the level-1 title in DOCUMENT HEADER and the header fields the template has; a field
    /// the template lacks is not added, and a null value leaves the template's own.
    /// </summary>
    private void Fill(TextDocument document, string title, string language, string? type, PracticeReference? practice)
    {
        title = title.Trim();
        // The same rule as a rename: the first level-1 heading inside DOCUMENT HEADER is the title.
        if (DocumentRenamer.TitleHeading(document) is { } heading)
        {
            document.SetLine(heading.Line, "# " + title);
        }

        if (DocHeader.Parse(document) is not { } header)
        {
            return;
        }
        NewDocumentSettings defaults = settings.NewDocument;
        (string Key, string? Value)[] fields =
        [
            ("Title", title),
            ("Type", type),
            ("Author", defaults.Author),
            ("Web", defaults.Web),
            ("Mail", defaults.Mail),
            ("Version", defaults.Version),
            ("Language", NonEmpty(language) ?? defaults.Language),
            ("DateLastChanged", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("Practice.Id", practice?.Id),
            ("Practice.Scope", practice?.Scope),
            ("Practice.Path", practice?.Path)
        ];
        foreach ((string key, string? value) in fields)
        {
            if (value is not null)
            {
                header.TrySetValue(document, key, value);
            }
        }
    }

    private CreatedDocument Write(string target, TextDocument document, Encoding encoding, bool addResourcesFolder)
    {
        TextFile.Save(target, document, encoding);
        if (addResourcesFolder)
        {
            Directory.CreateDirectory(DocumentFolder.ResourceFolderPath(target, settings.ResourceFolderNameTemplate));
        }
        return new CreatedDocument(target);
    }

    /// <summary>A short id that is new for every practice.</summary>
    private static string NewPracticeId() => Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

    private static string? NonEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
