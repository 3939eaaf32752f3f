using System.Text;
using Pelmeto.MarkDownTools.Core;
using Pelmeto.MarkDownTools.Core.Creation;

namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>
/// Locator for markdown template files.
/// </summary>
/// <param name="userFolder">User templates folder; <see langword="null"/> means no writable user folder.</param>
/// <param name="appFolder">Templates folder next to the application file (read-only).</param>
public sealed class TemplateLocator(string? userFolder, string appFolder)
{
    /// <summary>
    /// File name pattern of templates.
    /// </summary>
    public const string Pattern = "template_md_*.md";

    /// <summary>
    /// Name of the templates subfolder under the app base directory.
    /// </summary>
    public const string AppSubfolder = "Templates";

    /// <summary>
    /// Suffix of the backup file created when a template is saved.
    /// </summary>
    public const string BackupSuffix = ".bak";

    /// <summary>
    /// User templates folder.
    /// </summary>
    public string? UserFolder { get; } = userFolder;

    /// <summary>
    /// Templates folder next to the application file (read-only).
    /// </summary>
    public string AppFolder { get; } = appFolder;

    /// <summary>
    /// Gets the templates folder path beside the app.
    /// </summary>
    public static string AppTemplatesFolder(string appBaseDirectory) =>
        Path.Combine(appBaseDirectory, AppSubfolder);

    /// <summary>
    /// Finds a template file by name.
    /// </summary>
    public TemplateInfo? Find(string fileName)
    {
        // User folder is checked before the app folder, so the first hit wins and a user copy
        // shadows the app copy.
        foreach ((string folder, TemplateSource source) in Folders())
        {
            string candidate = Path.Combine(folder, fileName);
            if (File.Exists(candidate))
            {
                return new TemplateInfo(fileName, candidate, source);
            }
        }
        return null;
    }

    /// <summary>
    /// Lists all templates; user templates override app templates.
    /// </summary>
    public IReadOnlyList<TemplateInfo> List()
    {
        Dictionary<string, TemplateInfo> templates = new(StringComparer.OrdinalIgnoreCase);
        // Folders are walked in reverse (app first, then user) so a user file with the same name
        // overwrites the app entry in the dictionary; names match case-insensitively.
        foreach ((string folder, TemplateSource source) in Folders().Reverse())
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }
            foreach (string file in Directory.EnumerateFiles(folder, Pattern))
            {
                string name = Path.GetFileName(file);
                templates[name] = new TemplateInfo(name, file, source);
            }
        }
        return templates.Values.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Whether the file is a preset type template.
    /// </summary>
    public static bool IsTypeTemplate(string fileName) =>
        TypeTemplateNames.Contains(fileName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// File names of the preset type templates.
    /// </summary>
    public static readonly string[] TypeTemplateNames =
    {
        "template_md_common.md",
        "template_md_codelib.md",
        "template_md_ps_practice.md",
        "template_md_ps_solution.md"
    };

    /// <summary>
    /// Display name of a template; strips the template_md_ prefix and .md suffix.
    /// </summary>
    public static string DisplayName(string fileName)
    {
        string bare = Path.GetFileNameWithoutExtension(fileName);
        const string prefix = "template_md_";
        // The length check keeps a bare "template_md_" name from becoming an empty display name;
        // for example "template_md_common.md" gives "common".
        return bare.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && bare.Length > prefix.Length
            ? bare[prefix.Length..]
            : bare;
    }

    /// <summary>
    /// Template file name for a template name.
    /// </summary>
    public static string FileNameFor(string name) => name.Trim() + ".md";

    /// <summary>
    /// Lists all Markdown templates; preset ones first in their fixed order, the rest by display name.
    /// </summary>
    public IReadOnlyList<TemplateInfo> ListAll()
    {
        Dictionary<string, TemplateInfo> templates = new(StringComparer.OrdinalIgnoreCase);
        // Same override order as List: app entries are added first and user entries replace them
        // by name.
        foreach ((string folder, TemplateSource source) in Folders().Reverse())
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }
            foreach (string file in Directory.EnumerateFiles(folder, "*.md"))
            {
                string name = Path.GetFileName(file);
                // Repeats the extension check on the enumerated names, so only names that really
                // end in ".md" are kept.
                if (name.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                {
                    templates[name] = new TemplateInfo(name, file, source);
                }
            }
        }
        // Preset templates sort by their index in TypeTemplateNames (0 to 3); every other template
        // gets 4, so it falls after all presets and is then ordered by display name.
        return templates.Values
            .OrderBy(t => IsTypeTemplate(t.Name) ? Array.FindIndex(TypeTemplateNames, n => n.Equals(t.Name, StringComparison.OrdinalIgnoreCase)) : TypeTemplateNames.Length)
            .ThenBy(t => DisplayName(t.Name), StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Copies app templates that are missing from the user folder into it.
    /// </summary>
    /// <returns>Names of the copied templates.</returns>
    public IReadOnlyList<string> SeedUserFolder()
    {
        List<string> copied = new();
        // Skips seeding when there is no user folder, no app folder, or both paths resolve to the
        // same folder (case-insensitive, trailing backslash ignored), so app files are never
        // copied onto themselves.
        if (string.IsNullOrWhiteSpace(UserFolder) || !Directory.Exists(AppFolder) ||
            string.Equals(Path.GetFullPath(UserFolder).TrimEnd('\\'), Path.GetFullPath(AppFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            return copied;
        }
        foreach (string file in Directory.EnumerateFiles(AppFolder, "*.md"))
        {
            string name = Path.GetFileName(file);
            string destination = Path.Combine(UserFolder, name);
            // Existing user files are left untouched; only missing ones are copied, and copying
            // never overwrites.
            if (name.EndsWith(".md", StringComparison.OrdinalIgnoreCase) && !File.Exists(destination))
            {
                // The user folder is created only once there is something to copy.
                Directory.CreateDirectory(UserFolder);
                File.Copy(file, destination, false);
                copied.Add(name);
            }
        }
        return copied;
    }

    /// <summary>
    /// Lists all non-preset-type templates.
    /// </summary>
    public IReadOnlyList<TemplateInfo> ListCustom() =>
        ListAll().Where(t => !IsTypeTemplate(t.Name)).ToList();

    /// <summary>
    /// Whether the app contains a template with the given file name.
    /// </summary>
    public bool HasAppTemplate(string fileName) =>
        File.Exists(Path.Combine(AppFolder, fileName));

    /// <summary>
    /// Whether a user template differs from its app counterpart.
    /// </summary>
    public bool IsCustomized(string fileName)
    {
        // Requires a user folder; the null-forgiving operator means a null UserFolder is not
        // handled here.
        string user = Path.Combine(UserFolder!, fileName);
        string app = Path.Combine(AppFolder, fileName);
        // Byte-for-byte comparison; true only when both files exist and their contents differ.
        return File.Exists(user) && File.Exists(app) &&
            !File.ReadAllBytes(user).AsSpan().SequenceEqual(File.ReadAllBytes(app));
    }

    /// <summary>
    /// Saves the text of a template in the user folder (backed up first).
    /// </summary>
    public TemplateInfo Save(string fileName, string text)
    {
        string? problem = ValidateFileName(fileName);
        if (problem is not null)
        {
            throw new ArgumentException(problem, nameof(fileName));
        }
        Directory.CreateDirectory(UserFolder!);
        string destination = Path.Combine(UserFolder!, fileName);
        // Keeps the previous content as a ".bak" next to the file, replacing any older backup.
        if (File.Exists(destination))
        {
            File.Copy(destination, destination + BackupSuffix, true);
        }
        // Text is written to a ".tmp" file first and then moved over the destination, so the
        // destination is replaced in a single move after the write succeeds.
        string renamePath = destination + ".tmp";
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(renamePath, text, new UTF8Encoding(false));
        File.Move(renamePath, destination, true);
        return new TemplateInfo(fileName, destination, TemplateSource.User);
    }

    /// <summary>
    /// Deletes a template in the user folder (backed up for restore).
    /// </summary>
    public bool Delete(string fileName)
    {
        // Invalid names return false instead of throwing, unlike Save.
        if (ValidateFileName(fileName) is not null)
        {
            return false;
        }
        string user = Path.Combine(UserFolder!, fileName);
        if (!File.Exists(user))
        {
            return false;
        }
        // A ".bak" copy is made before deleting so the template can be restored; only files in the
        // user folder are deleted.
        File.Copy(user, user + BackupSuffix, true);
        File.Delete(user);
        return true;
    }

    /// <summary>
    /// Validates a template file name; <see langword="null"/> when valid.
    /// </summary>
    public static string? ValidateFileName(string fileName)
    {
        // A name that is empty, whitespace, or not ending in ".md" is reported as
        // Template_NameEmpty.
        if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
        {
            return CoreText.T("Template_NameEmpty");
        }
        // Strips the three-character ".md" suffix and validates the rest as a document title.
        return DocumentFactory.ValidateTitle(fileName[..^3]);
    }

    /// <summary>
    /// Yields the user folder first (when set) and then the app folder; this order is the lookup
    /// priority.
    /// </summary>
    private IEnumerable<(string Folder, TemplateSource Source)> Folders()
    {
        if (!string.IsNullOrWhiteSpace(UserFolder))
        {
            yield return (UserFolder, TemplateSource.User);
        }
        yield return (AppFolder, TemplateSource.App);
    }
}
