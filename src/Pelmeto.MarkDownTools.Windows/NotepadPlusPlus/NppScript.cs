namespace Pelmeto.MarkDownTools.Windows.NotepadPlusPlus;

/// <summary>
/// One NppExec script: a name (<c>naf_md_*</c>) and the command lines it runs.
/// </summary>
/// <param name="Name">The script's internal name, prefixed <see cref="NppExecSetup.Prefix"/>.</param>
/// <param name="MenuText">The user-menu text, in the user's preferred language.</param>
/// <param name="Lines">The command lines the script runs.</param>
public sealed record NppScript(string Name, string MenuText, IReadOnlyList<string> Lines);
