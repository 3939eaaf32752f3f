using System.Text.Encodings.Web;
using System.Text.Json;

namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>
/// Outcome of loading settings: the settings to use, whether a fresh file was created,
/// and a message describing a recovery if the previous file was broken.
/// </summary>
public sealed record SettingsLoadResult(AppSettings Settings, bool Created, string? Problem);

/// <summary>
/// Stores settings at a fixed path, under the current user's application data.
/// Edits outside the app are picked up at the next start.
/// </summary>
public sealed class SettingsStore
{
    /// <summary>Backup of the last previous file.</summary>
    public const string BackupSuffix = ".bak";

    /// <summary>Copy of a file that could not be read, kept for inspection.</summary>
    public const string InvalidSuffix = ".invalid";

    /// <summary>
    /// One options instance is used for both reading and writing. Matching is camelCase and
    /// case-insensitive, so a hand-edited "LeftWidth" or "leftWidth" binds the same way. Comments
    /// and trailing commas in the file are skipped instead of failing the load.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        // Keep ä and ∑ legible in external editors instead of writing \u00E4 and \u2211.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public SettingsStore(string path)
    {
        // The path is made absolute once, so the .bak, .invalid and .tmp siblings always sit in
        // the same folder, even if the working directory changes later.
        Path = System.IO.Path.GetFullPath(path);
    }

    /// <summary>
    /// The standard location: %APPDATA%\Pelmeto\MarkDownTools\settings.json.
    /// </summary>
    public static string DefaultPath =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Pelmeto", "MarkDownTools", "settings.json");

    /// <summary>The normalized path of this store.</summary>
    public string Path { get; }

    /// <summary>
    /// Reads the settings. A missing file is created with the defaults. An unreadable file
    /// is copied to a .invalid file, replaced with the defaults, and the problem reported.
    /// </summary>
    public SettingsLoadResult Load()
    {
        if (!File.Exists(Path))
        {
            var fresh = new AppSettings();
            // A missing file is written with the defaults right away. Any IO failure here
            // propagates out of Load.
            Save(fresh);
            return new SettingsLoadResult(fresh, Created: true, Problem: null);
        }

        try
        {
            var text = File.ReadAllText(Path);
            // A file that contains only "null" deserializes to null. The fallback to defaults
            // keeps Normalize from receiving null.
            var loaded = JsonSerializer.Deserialize<AppSettings>(text, Options) ?? new AppSettings();
            // The repaired values are returned but not written back. The file keeps its original
            // text until the next Save.
            return new SettingsLoadResult(Normalize(loaded), Created: false, Problem: null);
        }
        catch (JsonException ex)
        {
            // Keep the file for inspection and start from the defaults.
            File.Copy(Path, Path + InvalidSuffix, overwrite: true);
            // The broken file stays in place and Created is false. The next Save copies it to .bak
            // and then replaces it. Only JSON parse errors are handled here; read errors
            // propagate.
            return new SettingsLoadResult(new AppSettings(), Created: false, Problem: ex.Message);
        }
    }

    /// <summary>Writes the settings, saving the previous file as a backup.</summary>
    public void Save(AppSettings settings)
    {
        // Path is absolute and ends in a file name, so GetDirectoryName is non-null.
        // CreateDirectory does nothing if the folder already exists.
        _ = Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);

        if (File.Exists(Path))
        {
            // The backup is taken before the new file is written, so .bak holds the previous
            // contents even if writing fails. Only one generation is kept.
            File.Copy(Path, Path + BackupSuffix, overwrite: true);
        }

        // Write to a .tmp file first, then move it over settings.json in one
        // step. This way the destination is either the old file or the complete
        // new one, even if writing stops halfway.
        var temp = Path + ".tmp";
        // A .tmp file left over from an interrupted save is simply overwritten.
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Options));
        File.Move(temp, Path, overwrite: true);
    }

    /// <summary>
    /// Restores properties that the file may have lost. Objects and collections that do
    /// not exist fall back to their defaults, and theme, width, profile and layout values
    /// that cannot work fall back to their defaults or are clamped.
    /// </summary>
    private static AppSettings Normalize(AppSettings s)
    {
        // Defaults are created fresh on each call, so no two loads share mutable default objects.
        var defaults = new AppSettings();

        // The with expression copies the record shallowly, so properties not listed here, such as
        // OpenFiles, are carried over as loaded. The deserialized dictionaries use the
        // default comparer, which is why TypeCodes is rebuilt case-insensitive.
        var normalized = s with
        {
            NewDocument = s.NewDocument ?? defaults.NewDocument,
            TemplatesFolder = string.IsNullOrWhiteSpace(s.TemplatesFolder)
                ? defaults.TemplatesFolder
                : s.TemplatesFolder,
            // Case-insensitive, like the defaults: a kind such as "practice" or
            // "Practice" finds its type code in any case. Of keys that differ only in case the
            // first is kept.
            TypeCodes = s.TypeCodes is null
                ? defaults.TypeCodes
                : new Dictionary<string, string>(
                    s.TypeCodes.DistinctBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase),
            CourseNames = s.CourseNames ?? defaults.CourseNames,
            ResourceFolderNameTemplate = s.ResourceFolderNameTemplate ?? defaults.ResourceFolderNameTemplate,
            SavePointFolderTemplate = s.SavePointFolderTemplate ?? defaults.SavePointFolderTemplate,
            Editor = s.Editor ?? string.Empty,
            UiLanguage = s.UiLanguage ?? string.Empty,
            RecentFolders = s.RecentFolders ?? new(),
            RecentFiles = s.RecentFiles ?? new(),
        };

        normalized.Viewer = s.Viewer is null
            ? defaults.Viewer
            : s.Viewer with
            {
                Theme = ViewerSettings.Themes.Contains(s.Viewer.Theme)
                    ? s.Viewer.Theme
                    : defaults.Viewer.Theme,
                Width = ViewerSettings.Widths.Contains(s.Viewer.Width)
                    ? s.Viewer.Width
                    : defaults.Viewer.Width,
                MarkdownIt = s.Viewer.MarkdownIt ?? defaults.Viewer.MarkdownIt,
                Content = s.Viewer.Content ?? defaults.Viewer.Content,
            };
        normalized.Pdf = s.Pdf is null
            ? defaults.Pdf
            : s.Pdf with { Paper = s.Pdf.Paper ?? defaults.Pdf.Paper };

        normalized.Setup = s.Setup is null
            ? defaults.Setup
            : s.Setup with
            {
                CompletedVersion = s.Setup.CompletedVersion ?? string.Empty,
                EdgeProfile = string.IsNullOrWhiteSpace(s.Setup.EdgeProfile)
                    ? defaults.Setup.EdgeProfile
                    : s.Setup.EdgeProfile,
            };
        // The profile name is trimmed, so " Standard " becomes "Standard"; blank falls back to the
        // default profile.
        normalized.Preview = s.Preview is null
            ? defaults.Preview
            : s.Preview with
            {
                Profile = string.IsNullOrWhiteSpace(s.Preview.Profile)
                    ? defaults.Preview.Profile
                    : s.Preview.Profile.Trim(),
            };
        // Clamping, for example LeftWidth 50 becomes 160, EditorShare 0.95 becomes 0.90, and NaN
        // width becomes 300.
        normalized.Layout = (s.Layout ?? defaults.Layout).Normalized();
        // Entries with a null list are dropped, while an empty list is kept because it disables
        // the command. The copy makes command lookup case-insensitive; of commands that differ only
        // in case the first is kept.
        normalized.Shortcuts = s.Shortcuts is null
            ? defaults.Shortcuts
            : new Dictionary<string, List<string>>(
                s.Shortcuts.Where(kv => kv.Value is not null).DistinctBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);
        return normalized;
    }
}
