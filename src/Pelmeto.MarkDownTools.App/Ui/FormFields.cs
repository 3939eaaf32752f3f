namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>One row of the shared form dialog, by the control that draws it. <see cref="Key"/> is what the caller
/// reads the chosen value back under.</summary>
public abstract record FormField(string Key, string Label);

/// <summary>A one-line text box, its <paramref name="Initial"/> text already filled in.</summary>
public sealed record TextField(string Key, string Label, string Initial = "") : FormField(Key, Label);

/// <summary>A check box.</summary>
public sealed record CheckField(string Key, string Label, bool Initial = false) : FormField(Key, Label);

/// <summary>A dropdown; each choice is the value reported under <see cref="FormField.Key"/> and its label, and
/// <paramref name="Initial"/> names the value selected.</summary>
public sealed record ChoiceField(string Key, string Label, IReadOnlyList<(string Value, string Label)> Choices,
    string Initial) : FormField(Key, Label);

/// <summary>A text box for a folder path, with a button that browses for one.</summary>
public sealed record FolderField(string Key, string Label, string Initial = "") : FormField(Key, Label);

/// <summary>A text box for a file path, with a button that browses for one through <paramref name="Filter"/>.</summary>
public sealed record FileField(string Key, string Label, string Initial, string Filter) : FormField(Key, Label);

/// <summary>What a form holds when it is read: the text of each text, folder and file field, the chosen value of each
/// dropdown and the state of each check box, by key.</summary>
public sealed class FormValues(IReadOnlyDictionary<string, string> texts, IReadOnlyDictionary<string, bool> checks)
{
    /// <summary>The text or chosen value under <paramref name="key"/>; empty when the form has no such field.</summary>
    public string Text(string key) => texts.TryGetValue(key, out var text) ? text : string.Empty;

    /// <summary>Whether the check box under <paramref name="key"/> is ticked.</summary>
    public bool Check(string key) => checks.TryGetValue(key, out var value) && value;
}
