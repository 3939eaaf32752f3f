namespace Pelmeto.MarkDownTools.Windows.NotepadPlusPlus;

/// <summary>Where the Notepad++ integration stands, as <see cref="NppExecSetup.State"/> reports it.</summary>
public enum NppSetupState
{
    /// <summary>Notepad++ was not found.</summary>
    NotepadPlusPlusMissing,

    /// <summary>The NppExec plugin is not installed.</summary>
    NppExecMissing,

    /// <summary>None of the scripts is there.</summary>
    NotSetUp,

    /// <summary>Every script and menu entry is as it should be.</summary>
    SetUp,

    /// <summary>Some scripts or menu entries are missing or differ.</summary>
    Outdated,
}
