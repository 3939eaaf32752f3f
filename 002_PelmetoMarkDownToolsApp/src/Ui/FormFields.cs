namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>One row of the shared form dialog, by the control that draws it. <see cref="Key"/> is what the caller
/// reads the chosen value back under.</summary>
public abstract record FormField(string Key, string Label);

/// <summary>A one-line text box, its <paramref name="Initial"/> text already filled in.</summary>
public sealed record TextField(string Key, string Label, string Initial = "") : FormField(Key, Label);

/// <summary>A check box.</summary>
public sealed record CheckField(string Key, string Label, bool Initial = false) : FormField(Key, Label);

/// <summary>A dropdown; each choice is its label and the value reported under <see cref="FormField.Key"/>, and
/// <paramref name="Initial"/> names the one selected.</summary>
public sealed record ChoiceField(string Key, string Label, IReadOnlyList<(string Label, string Value)> Choices,
    string Initial) : FormField(Key, Label);
