namespace Pelmeto.MarkDownTools.App.Setup;

/// <summary>What a check's button asks the view to do (the view decides how).</summary>
public enum SetupAction
{
    /// <summary>
    /// None is zero, so an unset SetupAction asks the view for nothing.
    /// </summary>
    None,
    OpenTemplatesFolder,
    DownloadWebView2,
    RegisterShell,
    InstallViewer,
    ConfigureViewer,
    OpenExtensionPage,
    /// <summary>Run the Notepad++ preview integration setup.</summary>
    SetupNotepadPlusPlus
}
