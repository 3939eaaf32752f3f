namespace Pelmeto.MarkDownTools.App.Ui;

// Save, Discard and Cancel - what to do with a tab that has unsaved edits.
public enum SaveChoice { Save, Discard, Cancel }
