/*
 * Inspects and repairs the program's setup on this machine. Check builds an ordered list of
 * CheckResult records, each with a level, a localized detail and a SetupAction that FixAsync can
 * later run to remedy it. FixAsync dispatches on that action and turns cancellation and the
 * expected IO, security, Win32 and invalid-operation failures into a reported message and a false
 * result. The Edge viewer paths chain together: ConfigureViewerAsync calls InstallViewerAsync when
 * the extension storage is absent, closes Edge only after the confirm callback agrees, waits for
 * the storage to unlock, backs it up and writes the desired state. Every user-facing message goes
 * through the report callback, and Profile selects which Edge profile all viewer checks and
 * actions target.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using Pelmeto.MarkDownTools.App.Host;
using Pelmeto.MarkDownTools.App.Preview;
using Pelmeto.MarkDownTools.App.Ui;
using Pelmeto.MarkDownTools.Core.Creation;
using Pelmeto.MarkDownTools.Core.Settings;
using Pelmeto.MarkDownTools.Windows.Edge;
using Pelmeto.MarkDownTools.Windows.Integration;
using Pelmeto.MarkDownTools.Windows.NotepadPlusPlus;

namespace Pelmeto.MarkDownTools.App.Setup;

/// <summary>
/// Checks, fixes and repairs what the setup window and the <c>check</c>, <c>edge-viewer</c> and
/// <c>notepadpp</c> commands manage: shell registration, external
/// rendering tools configuration, extension installation and <c>Notepad++</c> scripts.
/// </summary>
/// <remarks>
/// Every modification is backed up first, idempotent and reversible. Closing Edge is never done
/// silently — <paramref name="confirm"/> decides, and without confirmation the operation fails
/// with instructions instead of running halfway.
/// </remarks>
public sealed class SetupService(
    Func<string, bool> confirm,
    Action<string> report)
{
    /// <summary>Download page for the WebView2 runtime, the portable alternative.</summary>
    public const string WebView2Download = "https://developer.microsoft.com/microsoft-edge/webview2/";

    /// <summary>
    /// Upper bound for InstallViewerAsync's polling; with a poll every 2 seconds, that is roughly
    /// 90 checks before it reports a timeout.
    /// </summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(3);

    /// <summary>The application this instance was loaded from.</summary>
    public static string Exe =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ZenmetraMarkDownTools.exe");

    /// <summary>Backup location for registries and thirdparty files.</summary>
    public static string BackupFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Pelmeto", "MarkDownTools", "Backup");

    /// <summary>
    /// Init-only and defaults to the Edge profile from the settings at construction time; every
    /// viewer check, Edge launch and message uses this value.
    /// </summary>
    public string Profile { get; init; } = AppState.Settings.Setup.EdgeProfile;

    /// <summary>
    /// A new MarkdownViewerProfile on each access; the install and configure methods copy it into a
    /// local so one object serves all their repeated checks.
    /// </summary>
    private MarkdownViewerProfile Viewer => new(Profile);

    /// <summary>The viewer settings Zenmetra writes (<see cref="MarkdownViewerState"/>).</summary>
    private static IReadOnlyList<KeyValuePair<string, string>> DesiredViewerState =>
        MarkdownViewerState.Build(AppState.Settings.Viewer);

    /// <summary>The Notepad++ scripts that run this program's actions, with their menu texts in the program language.</summary>
    public static IReadOnlyList<NppScript> NppScripts => NppExecSetup.Scripts(Exe, id => id switch
    {
        "open" => Loc.T("Npp_Open"),
        "headers" => Loc.T("Npp_Headers"),
        "toc" => Loc.T("Npp_Toc"),
        "figures" => Loc.T("Npp_Figures"),
        "copycode" => Loc.T("Npp_CopyCode"),
        "denote" => Loc.T("Npp_Denote"),
        _ => Loc.T("Npp_Figure"),
    });

    /// <summary>Everything the tool looks for, in the order the dialog lists it.</summary>
    public IReadOnlyList<CheckResult> Check() =>
    [
        CheckTemplates(),
        CheckWebView2(),
        CheckShell("protocols", Loc.T("Setup_Protocols"), e => e.IsProtocol),
        CheckShell("menus", Loc.T("Setup_Menus"), e => !e.IsProtocol),
        CheckEdge(),
        CheckViewerInstalled(),
        CheckViewerConfig(),
        CheckFileAccess(),
        CheckNotepadPlusPlus(),
    ];

    /// <summary>
    /// Looks up only the Markdown template file; Error with the open-folder action when the locator
    /// cannot find it, otherwise Ok naming both template folders.
    /// </summary>
    private static CheckResult CheckTemplates()
    {
        TemplateLocator locator = AppState.Templates;
        // The array holds a single name, so missing has zero or one entries and the joined list is
        // at most that name.
        List<string> missing = new[] { DocumentFactory.TemplateFileName(DocumentKind.Markdown) }
            .Where(n => locator.Find(n) is null).ToList();
        return missing.Count > 0
            ? new("templates", SetupArea.App, Loc.T("Setup_Templates"), CheckLevel.Error,
                Loc.F("Setup_TemplatesMissing", string.Join(", ", missing)), SetupAction.OpenTemplatesFolder)
            : new("templates", SetupArea.App, Loc.T("Setup_Templates"), CheckLevel.Ok,
                Loc.F("Setup_TemplatesOk", locator.AppFolder, locator.UserFolder));
    }

    /// <summary>
    /// A null runtime version means no WebView2 runtime was found, which is an Error offering the
    /// download page.
    /// </summary>
    private static CheckResult CheckWebView2()
    {
        string? version = PreviewHost.RuntimeVersion();
        return version is null
            ? new("webview2", SetupArea.App, Loc.T("Setup_WebView2"), CheckLevel.Error,
                Loc.T("Preview_NoRuntime"), SetupAction.DownloadWebView2)
            : new("webview2", SetupArea.App, Loc.T("Setup_WebView2"), CheckLevel.Ok,
                Loc.F("Setup_Version", version));
    }

    private static CheckResult CheckShell(string id, string title, Func<ShellEntry, bool> filter)
    {
        // ShellRegistration.Check reports every entry; the filter keeps one group, which is why
        // Check calls this once for protocols and once for menus.
        List<ShellEntryStatus> statuses = [.. ShellRegistration.Check(Exe).Where(s => filter(s.Entry))];
        // Ok only when every entry is Registered, and an empty filter result also counts as Ok. Any
        // Missing entry outranks entries that point at another command, which give only a Warning.
        CheckLevel level = statuses.All(s => s.State == EntryState.Registered) ? CheckLevel.Ok
            : statuses.Any(s => s.State == EntryState.Missing) ? CheckLevel.Error : CheckLevel.Warning;
        string detail = string.Join(Environment.NewLine, statuses.Select(s =>
        {
            string name = Name(s.Entry);
            // Registered entries name the hive they were found in, HKLM for machine scope and HKCU
            // otherwise; the null-forgiving operator relies on CurrentCommand being set for the
            // remaining state.
            string text = s.State == EntryState.Registered ? Loc.F("Setup_ShellOk", s.FoundIn == RegistrationScope.Machine ? "HKLM" : "HKCU")
                : s.State == EntryState.Missing ? Loc.T("Setup_ShellMissing")
                : Loc.F("Setup_ShellOther", s.CurrentCommand!);
            return Loc.F("Setup_ShellEntry", name, text);
        }));
        // Any level other than Ok offers RegisterShell, which FixAsync performs for the current
        // user.
        return new(id, SetupArea.Explorer, title, level, detail,
            level == CheckLevel.Ok ? SetupAction.None : SetupAction.RegisterShell);
    }

    private static string Name(ShellEntry e) => e.Id switch
    {
        "folder-menu" => Loc.T("Setup_FolderMenu"),
        "md-menu" => Loc.T("Setup_MdMenu"),
        _ => e.Id + "://",
    };

    private static CheckResult CheckEdge()
    {
        // A missing Edge is a Warning with no action; when found, the executable path is the
        // detail.
        string? edge = EdgeBrowser.FindExe();
        return edge is null
            ? new("edge", SetupArea.EdgeViewer, Loc.T("Setup_Edge"), CheckLevel.Warning, Loc.T("Setup_EdgeMissing"))
            : new("edge", SetupArea.EdgeViewer, Loc.T("Setup_Edge"), CheckLevel.Ok, edge);
    }

    private CheckResult CheckViewerInstalled()
    {
        // Machine scope is tested first, so when a policy exists in both scopes the machine text
        // is shown.
        string policy = EdgeExtensionPolicy.IsSet(RegistrationScope.Machine) ? Loc.T("Setup_PolicyMachine")
            : EdgeExtensionPolicy.IsSet(RegistrationScope.CurrentUser) ? Loc.T("Setup_PolicyUser") : Loc.T("Setup_PolicyNone");
        string? version = Viewer.InstalledVersion();
        // Counts as installed only with both a version and a storage folder; the install action is
        // offered only when Edge itself can be found.
        return version is null || !Viewer.HasStorage
            ? new("viewer", SetupArea.EdgeViewer, Loc.T("Setup_Viewer"), CheckLevel.Warning,
                Loc.F("Setup_ViewerMissing", Profile, policy),
                EdgeBrowser.FindExe() is null ? SetupAction.None : SetupAction.InstallViewer)
            : new("viewer", SetupArea.EdgeViewer, Loc.T("Setup_Viewer"), CheckLevel.Ok,
                Loc.F("Setup_ViewerInstalled", version, Profile, policy));
    }

    private CheckResult CheckViewerConfig()
    {
        // Compares the desired key/value pairs with the stored ones; any state not named below
        // falls to the last arm, which lists the differing keys.
        ViewerConfigResult result = Viewer.Check(DesiredViewerState);
        (CheckLevel level, string detail) = result.State switch
        {
            ViewerConfigState.Configured => (CheckLevel.Ok, Loc.T("Setup_ViewerConfigured")),
            ViewerConfigState.NoStorage => (CheckLevel.Warning, Loc.T("Setup_ViewerNoStorage")),
            ViewerConfigState.NotInstalled => (CheckLevel.Warning, Loc.T("Setup_ViewerUnknown")),
            _ => (CheckLevel.Warning, Loc.F("Setup_ViewerDifferent", string.Join(", ", result.DifferentKeys))),
        };
        // ConfigureViewer is offered only when the state is not Ok and Edge exists, since
        // configuring needs Edge to install and open pages.
        return new("viewer-config", SetupArea.EdgeViewer, Loc.T("Setup_ViewerConfig"), level, detail,
            level == CheckLevel.Ok || EdgeBrowser.FindExe() is null ? SetupAction.None : SetupAction.ConfigureViewer);
    }

    private CheckResult CheckFileAccess()
    {
        // Three-valued: null when the extension is not installed, so file access is reported as
        // unknown rather than off.
        bool? allowed = Viewer.InstalledVersion() is null ? null : Viewer.FileAccessAllowed();
        return allowed switch
        {
            true => new("viewer-files", SetupArea.EdgeViewer, Loc.T("Setup_FileAccess"), CheckLevel.Ok, Loc.T("Setup_FileAccessOn")),
            false => new("viewer-files", SetupArea.EdgeViewer, Loc.T("Setup_FileAccess"), CheckLevel.Warning,
                Loc.T("Setup_FileAccessOff"), SetupAction.OpenExtensionPage),
            _ => new("viewer-files", SetupArea.EdgeViewer, Loc.T("Setup_FileAccess"), CheckLevel.Warning,
                Loc.T("Setup_FileAccessUnknown"), EdgeBrowser.FindExe() is null ? SetupAction.None : SetupAction.OpenExtensionPage),
        };
    }

    private static CheckResult CheckNotepadPlusPlus()
    {
        // Missing Notepad++ or a missing NppExec plugin offer no action, matching
        // SetupNotepadPlusPlus, which refuses in both cases; outdated or any other state offers
        // setup.
        NppExecSetup setup = new();
        NppSetupState state = setup.State(NppScripts);
        (CheckLevel level, string detail, SetupAction action) = state switch
        {
            NppSetupState.SetUp => (CheckLevel.Ok, Loc.F("Setup_NppOk", setup.ScriptsFile), SetupAction.None),
            NppSetupState.NotepadPlusPlusMissing => (CheckLevel.Warning, Loc.T("Setup_NppMissing"), SetupAction.None),
            NppSetupState.NppExecMissing => (CheckLevel.Warning, Loc.T("Setup_NppExecMissing"), SetupAction.None),
            NppSetupState.Outdated => (CheckLevel.Warning, Loc.T("Setup_NppOutdated"), SetupAction.SetupNotepadPlusPlus),
            _ => (CheckLevel.Warning, Loc.T("Setup_NppNotSetUp"), SetupAction.SetupNotepadPlusPlus),
        };
        return new("npp", SetupArea.NotepadPlusPlus, Loc.T("Setup_Npp"), level, detail, action);
    }

    /// <summary>Performs `<paramref name="action"/>`. False when the user cancelled a required step.</summary>
    public async Task<bool> FixAsync(SetupAction action, CancellationToken cancel = default)
    {
        // Only the exception types listed in the filters below are turned into a false result;
        // anything else propagates to the caller.
        try
        {
            switch (action)
            {
                case SetupAction.OpenTemplatesFolder:
                    // The folder is created first so the shell open does not fail on a fresh
                    // installation; the report then points at the application's own templates
                    // folder.
                    Directory.CreateDirectory(AppState.Settings.TemplatesFolder);
                    Process.Start(new ProcessStartInfo(AppState.Settings.TemplatesFolder) { UseShellExecute = true });
                    report(Loc.F("Setup_TemplatesHint",
                        TemplateLocator.AppTemplatesFolder(AppContext.BaseDirectory)));
                    return true;
                case SetupAction.DownloadWebView2:
                    // UseShellExecute hands the address to the shell, which opens it in the
                    // default browser.
                    Process.Start(new ProcessStartInfo(WebView2Download) { UseShellExecute = true });
                    return true;
                case SetupAction.RegisterShell:
                    // Always registers in current-user scope, even when CheckShell found entries
                    // under the machine hive.
                    ShellRegistration.Register(RegistrationScope.CurrentUser, Exe);
                    report(Loc.F("Setup_Registered", Exe));
                    return true;
                case SetupAction.InstallViewer:
                    return await InstallViewerAsync(cancel);
                case SetupAction.ConfigureViewer:
                    return await ConfigureViewerAsync(cancel);
                case SetupAction.OpenExtensionPage:
                    return OpenExtensionPage();
                case SetupAction.SetupNotepadPlusPlus:
                    return SetupNotepadPlusPlus();
                // None and any unhandled action succeed without doing anything.
                default:
                    return true;
            }
        }
        catch (OperationCanceledException)
        {
            // Raised by the delays and waits below when the token is cancelled; reported as a
            // cancellation, not as a failure.
            report(Loc.T("Setup_Cancelled"));
            return false;
        }
        catch (Exception ex) when (ex is IOException or SecurityException
            or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            report(Loc.F("Setup_Failed", ex.Message));
            return false;
        }
    }

    /// <summary>
    /// Makes sure the extension is installed, installing it through Edge when it is not:
    /// the policy in the current user's registry, then Edge run once so it fetches it.
    /// </summary>
    public async Task<bool> InstallViewerAsync(CancellationToken cancel = default)
    {
        // Throws InvalidOperationException, which FixAsync catches and reports like any other
        // setup failure.
        string edge = EdgeBrowser.FindExe()
            ?? throw new InvalidOperationException(Loc.T("Setup_EdgeMissing"));
        // The user policy is written only when neither scope has one, so an existing machine
        // policy is left as it is.
        if (!EdgeExtensionPolicy.IsSet(RegistrationScope.Machine)
            && !EdgeExtensionPolicy.IsSet(RegistrationScope.CurrentUser))
        {
            string valueName = EdgeExtensionPolicy.Set(RegistrationScope.CurrentUser);
            report(Loc.F("Setup_PolicySet", @"HKCU\" + EdgeExtensionPolicy.KeyPath, valueName));
        }

        MarkdownViewerProfile viewer = Viewer;
        // Both a version and storage must exist, the same test as CheckViewerInstalled, so an
        // installed extension returns at once.
        if (viewer.InstalledVersion() is not null && viewer.HasStorage)
        {
            report(Loc.F("Setup_ViewerAlready", viewer.InstalledVersion()!, Profile));
            return true;
        }

        report(Loc.T("Setup_ViewerWaiting"));
        // Starts Edge on the profile, then polls every 2 seconds until the version and storage
        // appear or the UTC deadline passes.
        EdgeBrowser.Start(edge, Profile, "edge://policy");
        DateTime deadline = DateTime.UtcNow + InstallTimeout;
        while (viewer.InstalledVersion() is null || !viewer.HasStorage)
        {
            if (DateTime.UtcNow > deadline)
            {
                report(Loc.T("Setup_ViewerTimeout"));
                return false;
            }
            // With a cancelled token this delay throws OperationCanceledException instead of
            // returning.
            await Task.Delay(2000, cancel);
        }
        await Task.Delay(5000, cancel); // let Edge finish writing its storage before it is locked
        report(Loc.F("Setup_ViewerInstalledNow", viewer.InstalledVersion()!, Profile));
        return true;
    }

    /// <summary>
    /// Installs the extension when missing, then writes the `rendering settings` into its storage.
    /// Edge must be closed (it locks that file), asked about first — the only interactive step.
    /// </summary>
    public async Task<bool> ConfigureViewerAsync(CancellationToken cancel = default)
    {
        string edge = EdgeBrowser.FindExe()
            ?? throw new InvalidOperationException(Loc.T("Setup_EdgeMissing"));
        MarkdownViewerProfile viewer = Viewer;
        // Installs only when storage is missing; a failed or timed-out install ends configuration
        // here.
        if (!viewer.HasStorage && !await InstallViewerAsync(cancel))
            return false;
        IReadOnlyList<KeyValuePair<string, string>> desired = DesiredViewerState;
        // Already configured means Edge need not be closed and nothing is written.
        if (viewer.Check(desired).State == ViewerConfigState.Configured)
        {
            report(Loc.T("Setup_ViewerConfigured"));
            return true;
        }

        // Recorded before closing because it later decides whether to reopen Edge on the extension
        // page.
        bool wasRunning = EdgeBrowser.IsRunning();
        if (wasRunning)
        {
            // Declining the confirmation reports a cancellation and returns false; Edge is never
            // closed without consent.
            if (!confirm(Loc.T("Setup_CloseEdge")))
            {
                report(Loc.T("Setup_Cancelled"));
                return false;
            }
            report(Loc.T("Setup_ClosingEdge"));
            // Gives Edge up to 15 seconds to exit; if it is still running, the write is not
            // attempted.
            if (!await EdgeBrowser.CloseAsync(TimeSpan.FromSeconds(15), cancel))
            {
                report(Loc.T("Setup_EdgeStillRunning"));
                return false;
            }
        }

        // Waited on even when Edge was not running, for up to 30 seconds, since the storage may
        // still be locked.
        if (!await viewer.WaitUnlockedAsync(TimeSpan.FromSeconds(30), cancel))
        {
            report(Loc.F("Setup_StorageLocked", viewer.StorageFolder));
            return false;
        }

        // The backup is made before any write; the null-forgiving operator relies on Backup
        // returning a path here.
        report(Loc.F("Setup_Backup", viewer.Backup(BackupFolder)!));
        // Write returns the keys that failed verification; any such key makes the method return
        // false, with the backup already in place.
        IReadOnlyList<string> failed = viewer.Write(desired);
        if (failed.Count > 0)
        {
            report(Loc.F("Setup_ViewerVerifyFailed", string.Join(", ", failed)));
            return false;
        }
        report(Loc.F("Setup_ViewerWritten", desired.Count, Profile));

        // The file access switch is not a setting we can write: it is an extension permission,
        // and only its details page can grant it. Guide the user once Edge has the page open.
        if (wasRunning || viewer.FileAccessAllowed() != true)
            OpenExtensionPage(edge);
        return true;
    }

    /// <summary>
    /// Called from FixAsync without a path, in which case Edge is looked up here; the hint is
    /// reported only when file access is not already on.
    /// </summary>
    private bool OpenExtensionPage(string? edge = null)
    {
        edge ??= EdgeBrowser.FindExe() ?? throw new InvalidOperationException(Loc.T("Setup_EdgeMissing"));
        EdgeBrowser.Start(edge, Profile, "edge://extensions/?id=" + EdgeExtensionPolicy.ExtensionId);
        if (Viewer.FileAccessAllowed() != true)
            report(Loc.T("Setup_FileAccessHint"));
        return true;
    }

    private bool SetupNotepadPlusPlus()
    {
        // Refuses while Notepad++ is running, reporting why instead of installing.
        if (NppExecSetup.IsRunning())
        {
            report(Loc.T("Setup_NppRunning"));
            return false;
        }
        NppExecSetup setup = new();
        // Both Notepad++ and its NppExec plugin are required; the message names whichever is
        // missing, Notepad++ first.
        if (setup.NotepadPlusPlusExe is null || !setup.HasNppExec)
        {
            report(setup.NotepadPlusPlusExe is null ? Loc.T("Setup_NppMissing") : Loc.T("Setup_NppExecMissing"));
            return false;
        }
        // A backup path is reported only when Install returns one.
        string? backup = setup.Install(NppScripts, BackupFolder);
        if (backup is not null)
            report(Loc.F("Setup_Backup", backup));
        // NppScripts is rebuilt on each access, so its count reflects the current executable path
        // and language.
        report(Loc.F("Setup_NppDone", NppScripts.Count, setup.ScriptsFile));
        return true;
    }
}
