using System.Text.Json.Serialization;

namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>
/// All user-configurable settings
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// Settings applied when creating a new Markdown document
    /// </summary>
    public NewDocumentSettings NewDocument { init; get; } = new();

    /// <summary>
    /// Folder holding the Markdown templates (defaults to %APPDATA%\Pelmeto\MarkDownTools\Templates)
    /// </summary>
    public string TemplatesFolder { init; get; } = DefaultTemplatesFolder;

    /// <summary>
    /// Document kinds (DocumentKind names) mapped to the type code a new document of that kind gets in its header
    /// </summary>
    public Dictionary<string, string> TypeCodes { init; get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Common"] = "ND-CD",
        ["Codelib"] = "ND-MCL",
        ["Practice"] = "ND-PSP",
        ["Solution"] = "ND-PSS"
    };

    /// <summary>
    /// Names of courses
    /// </summary>
    public List<string> CourseNames { init; get; } = new()
    {
        "Data_Vault", "Fabric", "KQL", "Power_BI", "Power_Query", "Python", "SQL_Admin", "SQL_Classroom", "SQL_Dev", "SQL_RS", "SQL_SSAS", "SQL_SSIS", "SQL_WhatsNew"
    };

    /// <summary>
    /// The angle-bracket token is part of the template text and is meant to be replaced by the
    /// document title.
    /// </summary>
    public string ResourceFolderNameTemplate { init; get; } = "_resource_<DOC_TITLE>";

    /// <summary>
    /// The angle-bracket token is meant to be replaced by the document name when the backup folder
    /// is named.
    /// </summary>
    public string SavePointFolderTemplate { init; get; } = "_backup_<DOC_NAME>";

    /// <summary>
    /// Optional external editor (empty = none)
    /// </summary>
    public string Editor { init; get; } = string.Empty;

    /// <summary>
    /// Culture code of the UI language ("" = the default)
    /// </summary>
    public string UiLanguage { init; get; } = string.Empty;

    public ViewerSettings Viewer { set; get; } = new();

    public PdfSettings Pdf { set; get; } = new();

    public SetupSettings Setup { set; get; } = new();

    public PreviewSettings Preview { set; get; } = new();

    /// <summary>
    /// User defined shortcut and custom key bindings (command identifier mapped to the bound key chords)
    /// </summary>
    public Dictionary<string, List<string>> Shortcuts { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// How the editor panes are arranged
    /// </summary>
    public LayoutSettings Layout { set; get; } = new();

    /// <summary>
    /// Most recently opened folders (maximum 10)
    /// </summary>
    public List<string> RecentFolders { init; get; } = new();

    /// <summary>
    /// Most recently opened files (maximum 15)
    /// </summary>
    public List<string> RecentFiles { init; get; } = new();

    /// <summary>
    /// Documents that were open when the app last closed
    /// </summary>
    public List<string> OpenFiles { init; get; } = new();

    /// <summary>
    /// The document that was last active
    /// </summary>
    public string? ActiveFile { init; get; }

    /// <summary>
    /// The caps apply only through WithRecentFolder and WithRecentFile; lists set directly on init
    /// are not trimmed.
    /// </summary>
    public const int MaxRecentFolders = 10;
    public const int MaxRecentFiles = 15;

    /// <summary>
    /// The file moves to the front, any earlier entry differing only in case is dropped, and the
    /// list is cut to MaxRecentFiles.
    /// </summary>
    public AppSettings WithRecentFile(string file) => this with
    {
        RecentFiles = new List<string> { file }.Concat(RecentFiles.Where(f => !string.Equals(f, file, StringComparison.OrdinalIgnoreCase))).Take(MaxRecentFiles).ToList()
    };

    /// <summary>
    /// Forget a document (e.g. one that no longer exists), so that it is not listed in the recent list any more
    /// </summary>
    public AppSettings WithoutRecentFile(string file) => this with { RecentFiles = RecentFiles.Where(f => !string.Equals(f, file, StringComparison.OrdinalIgnoreCase)).ToList() };

    /// <summary>
    /// Built from the roaming application data folder, so the path differs per user and machine.
    /// </summary>
    public static string DefaultTemplatesFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelmeto", "MarkDownTools", "Templates");

    /// <summary>
    /// Same move-to-front rule as recent files, capped at MaxRecentFolders.
    /// </summary>
    public AppSettings WithRecentFolder(string folder) => this with
    {
        RecentFolders = new List<string> { folder }.Concat(RecentFolders.Where(f => !string.Equals(f, folder, StringComparison.OrdinalIgnoreCase))).Take(MaxRecentFolders).ToList()
    };
}
