/*
 * Builds the actions offered for an AI result, depending on whether a document is open. Copy and
 * New are always present, while Insert and Replace are added only with a document. The fourth
 * argument is true for New only without a document, and always true for Replace.
 */
using Pelmeto.MarkDownTools.App.Ai;

namespace Pelmeto.MarkDownTools.App.Ui;

/// The outcome of the AI prompt window: the chosen action and the (possibly edited) text.
public sealed record AiPromptResult(string Action, string Text);

public static class AiActions
{
    /// <summary>
    /// These strings are the keys given to each AiResultAction.
    /// </summary>
    public const string Replace = "replace", Insert = "insert", NewDocument = "new", Copy = "copy";

    public static IReadOnlyList<AiResultAction> For(bool hasDocument)
    {
        var list = new List<AiResultAction>
        {
            new(Copy, Loc.T("Ai_Copy"), Loc.T("Ai_CopyTip"), false, null),
            new(NewDocument, Loc.T("Ai_New"), Loc.T("Ai_NewTip"), !hasDocument, null)
        };
        // For example, false gives [Copy, New] and true gives [Copy, New, Insert, Replace], in
        // that order.
        if (hasDocument)
        {
            list.Add(new AiResultAction(Insert, Loc.T("Ai_Insert"), Loc.T("Ai_InsertTip"), false, null));
            list.Add(new AiResultAction(Replace, Loc.T("Ai_Replace"), Loc.T("Ai_ReplaceTip"), true, true));
        }
        return list;
    }
}
