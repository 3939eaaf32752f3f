namespace Pelmeto.MarkDownTools.App.Setup;

/// <summary>The group a setup check belongs to, so each usage — the app, Explorer,
/// the extension, Notepad++ — has its own set of checks.</summary>
public enum SetupArea
{
    /// <summary>What the app needs for itself.</summary>
    App,
    Explorer,
    /// <summary>
    /// EdgeViewer is the group for the browser viewer extension's checks.
    /// </summary>
    EdgeViewer,
    NotepadPlusPlus
}
