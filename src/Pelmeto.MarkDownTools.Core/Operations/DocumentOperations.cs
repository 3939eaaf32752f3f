using Pelmeto.MarkDownTools.Core.Documents;
using Pelmeto.MarkDownTools.Core.Figures;
using Pelmeto.MarkDownTools.Core.Headers;
using Pelmeto.MarkDownTools.Core.SavePoints;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.Core.Operations;

/// <summary>
/// Die dateiorientierten Operationen: planen und ausfuehren.
///
/// Jede Operation ist in zwei Staffeln gebaut. <c>PlanXxx</c> rechnet auf einem
/// Klon und gibt ein <see cref="DocumentEdit"/> zurueck, ohne die Datei zu
/// beruehren. <c>Commit</c> schreibt es, legt vorher einen Speicherpunkt an und
/// bricht ab, wenn sich die Datei seit der Planung geaendert hat.
///
/// Die bequemen Ueberladungen ohne Plan-Teil kombinieren beides.
/// </summary>
public static class DocumentOperations
{
    #region Planung

    /// <summary>Plant das Nummerieren aller Ueberschriften, optional mit TOC.</summary>
    public static DocumentEdit PlanNumberHeadings(
        string path, NumberingStart start, bool updateToc) =>
        Plan(path, (doc, messages) => NumberHeadingsInto(doc, start, updateToc, messages));

    /// <summary>Plant das Entfernen vorhandener Ueberschriftsnummern.</summary>
    public static DocumentEdit PlanRemoveHeadingNumbers(
        string path, NumberingStart start, bool updateToc) =>
        Plan(path, (doc, messages) => RemoveHeadingNumbersInto(doc, start, updateToc, messages));

    /// <summary>Plant das Aufbauen des Inhaltsverzeichnisses.</summary>
    public static DocumentEdit PlanUpdateToc(string path, NumberingStart start) => Plan(path, (doc, messages) =>
    {
        // Only when no TOC section exists are the common sections added. Without this, the update
        // below would only report that the TOC was not written.
        if (Sections.Find(Sections.Parse(doc), SectionNames.Toc) is null)
        {
            var added = SectionTemplate.EnsureCommon(doc);
            messages.Add(CoreText.F("Toc_SectionsAdded", string.Join(", ", added)));
        }
        UpdateTocInto(doc, start, messages);
        // Adding sections and updating the TOC produce no line-by-line changes, so the plan
        // reports an empty list. The effect is still visible in Before and After.
        return [];
    });

    /// <summary>Plant das Nummerieren der Abbildungen, optional mit Abbildungsverzeichnis.</summary>
    public static DocumentEdit PlanNumberFigures(string path, bool updateFigureToc) =>
        Plan(path, (doc, messages) => NumberFiguresInto(doc, updateFigureToc, messages));

    #endregion Planung

    #region Ausfuehrung

    /// <summary>Nummeriert alle Ueberschriften.</summary>
    public static OperationResult NumberHeadings(
        string path, NumberingStart start, bool updateToc, bool dryRun) =>
        Run(PlanNumberHeadings(path, start, updateToc), dryRun);

    /// <summary>Entfernt vorhandene Ueberschriftsnummern.</summary>
    public static OperationResult RemoveHeadingNumbers(
        string path, NumberingStart start, bool updateToc, bool dryRun) =>
        Run(PlanRemoveHeadingNumbers(path, start, updateToc), dryRun);

    /// <summary>Baut das Inhaltsverzeichnis auf; legt fehlende Abschnitte an.</summary>
    public static OperationResult UpdateToc(string path, NumberingStart start, bool dryRun) =>
        Run(PlanUpdateToc(path, start), dryRun);

    /// <summary>Nummeriert die Abbildungen.</summary>
    public static OperationResult NumberFigures(string path, bool updateFigureToc, bool dryRun) =>
        Run(PlanNumberFigures(path, updateFigureToc), dryRun);

    #endregion Ausfuehrung

    #region Plan und Commit

    /// <summary>
    /// Plant eine Operation auf einem Klon. Das Original wird nie veraendert.
    /// </summary>
    /// <param name="path">Datei; relative Pfade gegen das Arbeitsverzeichnis.</param>
    /// <param name="action">
    /// Bearbeitet den Klon und meldet, was passiert ist.
    /// </param>
    public static DocumentEdit Plan(
        string path,
        Func<TextDocument, List<string>, IReadOnlyList<LineChange>> action)
    {
        // The full path is resolved once here. Commit and the save point store then use the same
        // absolute path, even if the working directory changes between planning and commit.
        var filePath = Path.GetFullPath(path);
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException(CoreText.F("File_NotFound", filePath), filePath);
        }

        var loaded = TextFile.Load(filePath);
        var before = loaded.Document.ToString();

        // All edits happen on the clone, and `before` is taken from the loaded document first.
        // This keeps the snapshot that Commit compares against unchanged.
        var document = loaded.Document.Clone();
        var messages = new List<string>();
        var changes = action(document, messages);

        var after = document.ToString();
        if (after == before)
        {
            messages.Add(CoreText.T("Op_NoChange"));
        }

        return new DocumentEdit(filePath, loaded.Encoding, before, after, changes, messages);
    }

    /// <summary>
    /// Schreibt einen Plan auf die Platte. Vorher wird ein Speicherpunkt
    /// angelegt, und die Datei wird ein letztes Mal auf Aenderungen gegenueber
    /// der Planung geprueft.
    /// </summary>
    /// <param name="edit">Der Plan von <see cref="Plan"/> oder einer PlanXxx-Routine.</param>
    /// <param name="savePointComment">
    /// Kommentar des Speicherpunkts; ist er <c>null</c>, wird der lokalisierte
    /// Standardtext verwendet.
    /// </param>
    public static OperationResult Commit(DocumentEdit edit, string? savePointComment = null)
    {
        var messages = new List<string>(edit.Messages);

        // An unchanged plan returns without reading the file again, without a save point and
        // without writing, even if the file has changed since planning.
        if (!edit.Changed)
        {
            return new OperationResult(
                edit.FilePath, false, null, edit.LineChanges, messages);
        }

        // Re-reading the file and comparing it with the planning snapshot keeps a change made
        // elsewhere since planning from being silently overwritten. The check runs before the save
        // point, so a refused commit leaves no save point behind.
        var now = TextFile.Load(edit.FilePath).Document.ToString();
        if (now != edit.Before)
        {
            throw new DocumentChangedException(edit.FilePath);
        }

        // The save point is made before the write, so if saving fails the previous content can
        // still be restored.
        var point = new SavePointStore(edit.FilePath, null)
            .Add(savePointComment ?? CoreText.T("SavePoint_AutoBeforeEdit"));

        // The text is written as it was planned, not recomputed, so the file gets exactly what the
        // preview showed. The encoding read at planning time is reused so saving does not change
        // the file's encoding.
        TextFile.Save(edit.FilePath, TextDocument.Parse(edit.After), edit.Encoding);

        // Plan adds this message when nothing changed. A committed edit always changed something,
        // so the message is dropped before the save report is added.
        messages.Remove(CoreText.T("Op_NoChange"));
        messages.Add(CoreText.F("Op_Saved", point.Index, point.FileName));

        return new OperationResult(edit.FilePath, true, point, edit.LineChanges, messages);
    }

    #endregion Plan und Commit

    #region Interna

    /// <summary>
    /// Ohne <c>dryRun</c> wird eine Aenderung (<see cref="DocumentEdit.Changed"/>)
    /// geschrieben; sonst wird nur der Plan gemeldet.
    /// </summary>
    private static OperationResult Run(DocumentEdit edit, bool dryRun) =>
        !dryRun && edit.Changed
            ? Commit(edit)
            : new OperationResult(edit.FilePath, false, null, edit.LineChanges, edit.Messages);

    private static IReadOnlyList<LineChange> NumberHeadingsInto(
        TextDocument document, NumberingStart start, bool updateToc, List<string> messages)
    {
        var plan = HeaderNumbering.Plan(document, start);
        var changes = HeaderNumbering.Apply(document, plan);
        // The start line is stored zero-based and shown one-based, so 0 becomes line 1.
        messages.Add(CoreText.F("Headers_Numbered", plan.Headings.Count, plan.StartLine + 1, changes.Count));
        if (updateToc)
        {
            // The TOC is rebuilt after the headings are numbered, so its entries pick up the new
            // numbers.
            UpdateTocInto(document, start, messages);
        }

        return changes;
    }

    private static IReadOnlyList<LineChange> RemoveHeadingNumbersInto(
        TextDocument document, NumberingStart start, bool updateToc, List<string> messages)
    {
        var plan = HeaderNumbering.Plan(document, start);
        var changes = HeaderNumbering.RemoveNumbers(document, plan);
        messages.Add(CoreText.F("Headers_NumbersRemoved", changes.Count));
        if (updateToc)
        {
            // Runs after the numbers are removed, so the TOC shows the headings without numbers.
            UpdateTocInto(document, start, messages);
        }

        return changes;
    }

    private static IReadOnlyList<LineChange> NumberFiguresInto(
        TextDocument document, bool updateFigureToc, List<string> messages)
    {
        var scan = FigureNumbering.Scan(document);
        // Scan warnings are reported but do not stop the numbering.
        messages.AddRange(scan.Warnings);

        var changes = FigureNumbering.Apply(document, scan);
        messages.Add(CoreText.F("Figures_Numbered", scan.Figures.Count, changes.Count));

        if (updateFigureToc)
        {
            // A missing figure list section is reported as a message, not an error, so the figure
            // numbering above still ends up in the plan.
            try
            {
                var (before, after) = FigureNumbering.UpdateToc(document, scan.Figures);
                if (!before.SequenceEqual(after))
                {
                    messages.Add(CoreText.F("Figures_TocUpdated", scan.Figures.Count));
                }
            }
            catch (SectionNotFoundException ex)
            {
                messages.Add(CoreText.F("Figures_TocNotWritten", ex.Message));
            }
        }

        return changes;
    }

    /// <summary>
    /// Baut das Inhaltsverzeichnis auf; ein fehlender Abschnitt ist ein
    /// Hinweis, kein Fehler — fehlt er, wird gemeldet statt geworfen.
    /// </summary>
    private static void UpdateTocInto(TextDocument document, NumberingStart start, List<string> messages)
    {
        try
        {
            var (before, after) = TableOfContents.Update(document, start);
            // The message is added only if the section text actually differs, so rebuilding an
            // already current TOC reports nothing.
            if (!before.SequenceEqual(after))
            {
                messages.Add(CoreText.F(
                    "Toc_Updated", after.Count(l => l.TrimStart().StartsWith("- [", StringComparison.Ordinal))));
            }
        }
        catch (SectionNotFoundException ex)
        {
            messages.Add(CoreText.F("Toc_NotWritten", ex.Message));
        }
    }

    #endregion Interna
}
