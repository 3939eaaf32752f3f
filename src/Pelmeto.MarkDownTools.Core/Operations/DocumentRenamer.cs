using System.IO;
using System.Text.RegularExpressions;
using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.Core.SavePoints;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Operations;

/// <summary>
/// Renames a MarkDown document, its resource folder and its save-point folder.
/// It also updates references inside the document and every incoming link
/// found in the enclosing document folder.
/// </summary>
/// <param name="resourceFolderTemplate">
/// Template for the resource folder's name, rendered for each document.
/// </param>
public sealed class DocumentRenamer(
    string resourceFolderTemplate = "_resource_<DOC_TITLE>",
    TimeProvider? time = null)
{
    private readonly string _resourceFolderTemplate = resourceFolderTemplate;
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>
    /// The resource folder a document <i>should</i> have, following the
    /// universal naming convention.
    /// </summary>
    public string ExpectedResourceFolder(string documentPath)
        => DocumentFolder.ResourceFolderPath(documentPath, _resourceFolderTemplate);

    /// <summary>
    /// Every sub-folder of the document's own folder but the bulk backup and save-point
    /// folders, as candidates when the document has no resource folder that can be matched by name.
    /// </summary>
    public static IReadOnlyList<string> CandidateResourceFolders(string documentPath)
    {
        // The document's own folder; the full path first, so a bare file name still yields a
        // directory.
        string folder = Path.GetDirectoryName(Path.GetFullPath(documentPath))!;
        return new DirectoryInfo(folder).EnumerateDirectories()
            .Where(d => !d.Name.Equals(DocumentFolder.BulkBackupFolder, StringComparison.OrdinalIgnoreCase)
                     && !d.Name.StartsWith(SavePointStore.FolderPrefix, StringComparison.OrdinalIgnoreCase))
            .Select(d => d.Name)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Works out everything a rename would change, without changing anything.</summary>
    public RenamePlan Plan(string documentPath, string newName, RenameOptions options)
    {
        string oldPath = Path.GetFullPath(documentPath);
        // Trimmed first, so a name like " Notes.md " loses both the spaces and the extension
        // before validation.
        newName = newName.Trim();
        if (newName.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
        {   // Accept the file name as well as the title; keep the title.
            // Only one ".md" is removed: "a.md.md" becomes the title "a.md".
            newName = newName[..^3];
        }

        string? problem = Creation.DocumentFactory.ValidateTitle(newName);
        if (problem is not null)
        {
            throw new RenameException(problem);
        }

        string folder = Path.GetDirectoryName(oldPath)!;
        string newPath = Path.Combine(folder, newName + ".md");
        // An exact ordinal match means nothing would change; a rename that only changes letter
        // case is still allowed.
        if (newPath == oldPath)
        {
            throw new RenameException(CoreText.T("Rename_SameName"));
        }
        // On a case-insensitive file system the target "exists" as the document itself, so the
        // existence check is skipped for a case-only rename.
        bool caseOnly = string.Equals(newPath, oldPath, StringComparison.OrdinalIgnoreCase);
        if (!caseOnly && File.Exists(newPath))
        {
            throw new RenameException(CoreText.F("Rename_TargetExists", newPath));
        }

        List<string> messages = [];
        string oldName = Path.GetFileNameWithoutExtension(oldPath);

        // Resource folder: the name given by the caller, otherwise the one
        // expected from the document's name; an empty name means none.
        string? oldResources = options.ResourceFolderName switch
        {
            null => ExpectedResourceFolder(oldPath),
            "" => null,
            string name => Path.Combine(folder, name),
        };
        // A named or expected folder that is missing is not an error: the rename goes on without
        // touching resources and says so in a message.
        if (oldResources is not null && !Directory.Exists(oldResources))
        {
            messages.Add(CoreText.F("Rename_ResourceMissing", Path.GetFileName(oldResources)));
            oldResources = null;
        }
        // The new resource folder always follows the template, even when the caller named an old
        // folder that does not follow it.
        string? newResources = oldResources is null ? null : ExpectedResourceFolder(newPath);
        // Comparing ignoring case lets a case-only rename reuse its own folder without tripping
        // the existence check.
        if (oldResources is not null && newResources is not null
            && !string.Equals(oldResources, newResources, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(newResources))
        {
            throw new RenameException(CoreText.F("Rename_TargetExists", newResources));
        }

        string newBackup = new SavePointStore(newPath).Folder;
        // Same rule for the save-point folder: only a different folder that already exists blocks
        // the rename.
        if (!string.Equals(new SavePointStore(oldPath).Folder, newBackup, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(newBackup))
        {
            throw new RenameException(CoreText.F("Rename_TargetExists", newBackup));
        }

        // The document is edited before it is renamed, so its save point is
        // written into the old folder, which is moved afterwards.
        DocumentEdit contentEdit = DocumentOperations.Plan(oldPath, (doc, msgs) =>
        {
            List<LineChange> changes = [];
            if (oldResources is not null && newResources is not null)
            {
                ReplaceResourceReferences(doc,
                    Path.GetFileName(oldResources), Path.GetFileName(newResources), changes, msgs);
            }
            if (options.UpdateTitle)
            {
                UpdateTitle(doc, newName, changes, msgs);
            }
            return changes;
        });

        // Incoming links are collected whether or not they will be updated, so the plan can always
        // list them.
        IReadOnlyList<LinkReference> incoming = FindLinks(folder, oldPath);
        List<DocumentEdit> linkEdits = [];
        if (options.UpdateLinksInOtherDocuments)
        {
            // One edit per referring file, even when it links several times.
            foreach (string other in incoming.Select(l => l.FilePath).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                linkEdits.Add(DocumentOperations.Plan(other, (doc, msgs)
                    => ReplaceLinks(doc, Path.GetFileName(oldPath), newName + ".md", msgs)));
            }
        }
        else if (incoming.Count > 0)
        {
            // Example: 5 matching lines spread over 2 files give the message arguments 5 and 2.
            messages.Add(CoreText.F("Rename_IncomingLinks", incoming.Count,
                incoming.Select(l => l.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).Count()));
        }

        // The "no change" notice is dropped so that an untouched document adds nothing to the
        // plan's messages.
        messages.AddRange(contentEdit.Messages.Where(m => m != CoreText.T("Op_NoChange")));
        if (caseOnly)
        {
            messages.Add(CoreText.T("Rename_CaseOnly"));
        }

        return new RenamePlan(oldPath, newPath, oldResources, newResources,
            contentEdit, incoming, linkEdits, messages);
    }

    /// <summary>
    /// Executes a plan: content edit → file rename → resource folder rename
    /// → save-point rename → links in other documents.
    /// </summary>
    public IReadOnlyList<string> Execute(RenamePlan plan)
    {
        List<string> summary = [];

        // Content first, with the save point still in the old folder.
        if (plan.ContentEdit.Changed)
        {
            // The commit writes its save point into the old history folder, which MoveHistory then
            // carries along.
            OperationResult result = DocumentOperations.Commit(plan.ContentEdit, CoreText.T("SavePoint_BeforeRename"));
            summary.Add(CoreText.F("Rename_ContentUpdated", result.SavePoint?.Index));
        }
        else
        {
            // Even without content changes a save point is taken, so every rename leaves a restore
            // point.
            new SavePointStore(plan.OldPath).Add(CoreText.T("SavePoint_BeforeRename"));
        }

        SavePointStore.MoveFile(plan.OldPath, plan.NewPath);
        summary.Add(CoreText.F("Rename_FileRenamed", Path.GetFileName(plan.OldPath), Path.GetFileName(plan.NewPath)));

        if (plan.OldResourceFolder is not null && plan.NewResourceFolder is not null
            && plan.OldResourceFolder != plan.NewResourceFolder)
        {
            try
            {
                SavePointStore.MoveDirectory(plan.OldResourceFolder, plan.NewResourceFolder);
            }
            catch (IOException)
            {   // Do not leave the document under a name its folder no longer matches.
                // Moves the document back to its old name before rethrowing; the content edit and
                // its save point stay as they are.
                SavePointStore.MoveFile(plan.NewPath, plan.OldPath);
                throw;
            }
            summary.Add(CoreText.F("Rename_FolderRenamed",
                Path.GetFileName(plan.OldResourceFolder), Path.GetFileName(plan.NewResourceFolder)));
        }

        // History moves after the file and folder, so a failed folder move leaves history under
        // the old name, matching the restored file.
        int moved = SavePointStore.MoveHistory(plan.OldPath, plan.NewPath);
        if (moved > 0)
        {
            summary.Add(CoreText.F("Rename_HistoryMoved", moved));
        }

        foreach (DocumentEdit edit in plan.LinkEdits.Where(e => e.Changed))
        {
            DocumentOperations.Commit(edit, CoreText.T("SavePoint_BeforeLinkUpdate"));
            summary.Add(CoreText.F("Rename_LinksUpdated", Path.GetFileName(edit.FilePath)));
        }
        return summary;
    }

    /// <summary>
    /// Every reference to <paramref name="documentPath"/> in the other
    /// MarkDown documents of that folder.
    /// </summary>
    public static IReadOnlyList<LinkReference> FindLinks(string folder, string documentPath)
    {
        Regex pattern = LinkPattern(Path.GetFileName(documentPath));
        List<LinkReference> found = [];
        foreach (DocumentEntry entry in DocumentFolder.List(folder))
        {
            // The document itself is skipped, so links to itself are not counted as incoming.
            if (string.Equals(entry.FilePath, Path.GetFullPath(documentPath), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            TextDocument doc = TextFile.Load(entry.FilePath).Document;
            for (int i = 0; i < doc.Count; i++)
            {
                if (pattern.IsMatch(doc[i]))
                {
                    // Stores a 1-based line number, while the document is indexed from 0.
                    found.Add(new LinkReference(entry.FilePath, i + 1, doc[i].Trim()));
                }
            }
        }
        return found;
    }

    // ------------------------------------------------------------ link editing

    private static Regex LinkPattern(string fileName)
    {
        // Both spellings are matched: literal spaces and "%20", e.g. "My Doc.md" and
        // "My%20Doc.md".
        string escaped = Regex.Escape(fileName);
        string escapedSpaces = Regex.Escape(fileName.Replace(" ", "%20", StringComparison.Ordinal));
        // A name counts only after "(", a quote or "/", and before ")", "#", a quote, "?",
        // whitespace or the line end, so "xMy Doc.md" is not a match.
        return new Regex(
            $@"(?<=[(""'/])(?<name>{escaped}|{escapedSpaces})(?=[)#""'?\s]|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static IReadOnlyList<LineChange> ReplaceLinks(
        TextDocument doc, string oldFileName, string newFileName, List<string> messages)
    {
        Regex pattern = LinkPattern(oldFileName);
        List<LineChange> changes = [];
        for (int i = 0; i < doc.Count; i++)
        {
            string before = doc[i];
            string after = pattern.Replace(before, m =>
                m.Value.Contains("%20", StringComparison.Ordinal)
                    ? newFileName.Replace(" ", "%20", StringComparison.Ordinal)
                    : newFileName);
            if (after != before)
            {
                doc.SetLine(i, after);
                changes.Add(new LineChange(i, before, after));
            }
        }
        // Reported even when the count is 0.
        messages.Add(CoreText.F("Rename_LinkLines", changes.Count));
        return changes;
    }

    /// <summary>
    /// References to the document's own resource folder inside its content
    /// ("_resource_Old" → "_resource_New", including "%20" spellings).
    /// </summary>
    private static void ReplaceResourceReferences(
        TextDocument doc, string oldFolder, string newFolder,
        List<LineChange> changes, List<string> messages)
    {
        // The old folder is matched ignoring case, as the file system finds it, so a reference
        // spelled with capitals is rewritten too.
        string oldToken = oldFolder
            .Replace(" ", "%20", StringComparison.Ordinal) + "/";
        string newToken = newFolder.ToLowerInvariant()
            .Replace(" ", "%20", StringComparison.Ordinal) + "/";

        int replaced = 0;
        // Lines inside code fences are never rewritten.
        bool[] code = CodeFences.Mask(doc.Lines);
        for (int i = 0; i < doc.Count; i++)
        {
            if (code[i])
            {
                continue;
            }
            string before = doc[i];
            string after = before
                .Replace("\"" + oldToken, "\"" + newToken, StringComparison.OrdinalIgnoreCase)
                .Replace("(" + oldToken, "(" + newToken, StringComparison.OrdinalIgnoreCase);
            if (after != before)
            {
                replaced++;
                doc.SetLine(i, after);
                changes.Add(new LineChange(i, before, after));
            }
        }
        messages.Add(CoreText.F("Rename_ReferenceLines", replaced));
    }

    /// <summary>The document's title line, or null when there is none.</summary>
    internal static MdHeading? TitleHeading(TextDocument doc)
    {
        IReadOnlyList<MdSection> sections = Sections.Parse(doc);
        // The title is only the first level-1 heading inside the "DOCUMENT HEADER" section;
        // headings elsewhere are ignored.
        MdSection? header = Sections.Find(sections, SectionNames.DocumentHeader);
        return header is null ? null
            : Headings.Parse(doc).FirstOrDefault(h => h.Level == 1
                && h.Line >= header.ContentStart && h.Line < header.ContentEnd);
    }

    private void UpdateTitle(TextDocument doc, string newName, List<LineChange> changes, List<string> messages)
    {
        MdHeading? heading = TitleHeading(doc);
        if (heading is not null)
        {
            string before = doc[heading.Line];
            string after = "# " + newName;
            if (before != after)
            {
                doc.SetLine(heading.Line, after);
                changes.Add(new LineChange(heading.Line, before, after));
            }
        }
        else
        {
            messages.Add(CoreText.T("Rename_NoTitleLine"));
        }

        DocHeader? docHeader = DocHeader.Parse(doc);
        if (docHeader is null)
        {
            messages.Add(CoreText.T("Rename_NoHeader"));
            return;
        }
        SetHeader(doc, docHeader, "Title", newName, changes);
        // Uses the injected TimeProvider's local date in invariant "yyyy-MM-dd" form, e.g.
        // "2024-03-09" (an illustrative date).
        SetHeader(doc, docHeader, "DateLastChanged",
            _time.GetLocalNow().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), changes);
    }

    private static void SetHeader(
        TextDocument doc, DocHeader header, string key, string value, List<LineChange> changes)
    {
        DocHeaderEntry? entry = header.Entries.FirstOrDefault(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            return;   // only existing entries are rewritten
        }
        string before = doc[entry.Line];
        // A change is recorded only when the line text actually differs, so setting the same value
        // records nothing.
        if (header.TrySetValue(doc, key, value) && doc[entry.Line] != before)
        {
            changes.Add(new LineChange(entry.Line, before, doc[entry.Line]));
        }
    }
}
