namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>
/// The rendering defaults. Templates can reference <c>{author}</c>, <c>{web}</c>, <c>{mail}</c>,
/// <c>{version}</c>, <c>{language}</c>, and <c>{sectionIndex}</c>; the document's own values
/// win over these defaults where both exist.
/// Filenames derive from the type code and the title in either script, so nothing here
/// requires the document to declare a script.
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// The properties have setters rather than init so Normalize can assign Viewer, Pdf, Setup,
    /// Preview, Layout and Shortcuts after its with expression. A property missing from the file
    /// keeps the initializer value below. An explicit null in the file becomes null and is repaired
    /// by Normalize. Dictionaries read from the file replace these initializers, so their
    /// case-insensitive comparer comes back only through Normalize.
    /// </summary>
    public NewDocumentSettings NewDocument { get; set; } = new();

    /// <summary>Folder holding the starter documents; empty means the app's Templates folder.</summary>
    public string TemplatesFolder { get; set; } = string.Empty;

    /// <summary>Type code from the file name (<c>s01-blockchain.md</c>) to a full type name.</summary>
    public Dictionary<string, string> TypeCodes { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["m"] = "Modul",
        ["s"] = "skript",
        ["f"] = "foliensatz",
        ["h"] = "handout",
        ["e"] = "exposé",
    };

    /// <summary>Course code to the course name that replaces it; empty keeps the code.</summary>
    public Dictionary<string, string> CourseNames { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["w12"] = "OWTA",
        ["ecom"] = "E-Commerce",
        ["e commerce"] = "E-Commerce",
    };

    /// <summary>Resource folder name; tokens <c>{type}</c>, <c>{index}</c>, <c>{title}</c>.</summary>
    public string ResourceFolderNameTemplate { get; set; } = "{type}_{index}_{title}_resources";

    /// <summary>Folder for save point copies; tokens <c>{index}</c>, <c>{type}</c> and optional <c>{title}</c>.</summary>
    public string SavePointFolderTemplate { get; set; } = "savepoints";

    /// <summary>Path of the external editor; empty prefers Notepad++ and falls back to Notepad.</summary>
    public string Editor { get; set; } = string.Empty;

    /// <summary>UI language as a culture name; empty follows the system.</summary>
    public string UiLanguage { get; set; } = string.Empty;

    /// <summary>Preview profile and preview capabilities.</summary>
    public PreviewSettings Preview { get; set; } = new();

    /// <summary>Pane layout and editor options.</summary>
    public LayoutSettings Layout { get; set; } = new();

    /// <summary>Browser profile setup state and completed product version.</summary>
    public SetupSettings Setup { get; set; } = new();

    /// <summary>The recently opened folders, most recent first; stored in the file, not the registry.</summary>
    public List<string> RecentFolders { get; set; } = new();

    /// <summary>The recently opened documents, most recent first; stored in the file, not the registry.</summary>
    public List<string> RecentFiles { get; set; } = new();

    /// <summary>Viewer theme, width and rendering options.</summary>
    public ViewerSettings Viewer { get; set; } = new();

    /// <summary>PDF page layout.</summary>
    public PdfSettings Pdf { get; set; } = new();

    /// <summary>Context-menu commands added by the host, opt-in; never written from the UI.</summary>
    public List<ExternalProgram> ExternalPrograms { get; set; } = new();

    /// <summary>
    /// Keyboard shortcuts: command name to a list of normalized chords, such as "Ctrl+Shift+F".
    /// An empty list disables the command. Unknown commands and unparsable chords are ignored.
    /// Stored in the file only, never in the registry.
    /// </summary>
    public Dictionary<string, List<string>> Shortcuts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
