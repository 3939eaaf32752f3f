/*
 * Drives the setup window. Each refresh asks a new SetupService for check results and wraps each
 * result in a SetupItemViewModel whose fix command calls back into the owning view model. Single
 * and bulk fixes both go through RunAsync, which sets IsBusy and owns the CancellationTokenSource
 * that Cancel signals. RunAsync also rebuilds the list when the work ends, even after a failure.
 * Service messages are marshalled onto the UI thread. The chosen Edge profile is saved in the
 * settings, and on a first start with install info, FixAll is limited to the features that install
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelmeto.MarkDownTools.App.Host;
using Pelmeto.MarkDownTools.App.Setup;
using Pelmeto.MarkDownTools.Windows.Edge;
using Pelmeto.MarkDownTools.Windows.Integration;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>
/// One line of the setup report.
/// </summary>
public sealed partial class SetupItemViewModel : ObservableObject
{
    /// <summary>
    /// Callback into the owning SetupViewModel, so the busy check and the refresh after a fix stay
    /// in one place.
    /// </summary>
    private readonly Func<SetupItemViewModel, Task> fix;

    public SetupItemViewModel(CheckResult result, Func<SetupItemViewModel, Task> fix)
    {
        this.fix = fix;
        // Assigns the backing field directly, so no change notifications fire during construction.
        this.result = result;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Symbol))]
    [NotifyPropertyChangedFor(nameof(Color))]
    [NotifyPropertyChangedFor(nameof(FixText))]
    [NotifyPropertyChangedFor(nameof(CanFix))]
    private CheckResult result;

    public string Symbol => Result.Level switch
    {
        CheckLevel.Ok => "✔",
        CheckLevel.Warning => "!",
        _ => "✖"
    };

    public string Color => Result.Level switch
    {
        CheckLevel.Ok => "#FF2E7D32",
        CheckLevel.Warning => "#FFE69500",
        _ => "#FFC62828"
    };

    /// <summary>
    /// The fix is shown only where the fix applies:
    /// <c>null</c> renders nothing,
    /// so a result without an action shows no button.
    /// </summary>
    public string? FixText => Result.CanFix ? Result.Action switch
    {
        SetupAction.OpenTemplatesFolder => Loc.T("SetupAction_OpenTemplatesFolder"),
        SetupAction.DownloadWebView2 => Loc.T("SetupAction_DownloadWebView2"),
        SetupAction.RegisterShell => Loc.T("SetupAction_RegisterShell"),
        SetupAction.InstallViewer => Loc.T("SetupAction_InstallViewer"),
        SetupAction.ConfigureViewer => Loc.T("SetupAction_ConfigureViewer"),
        SetupAction.OpenExtensionPage => Loc.T("SetupAction_OpenExtensionPage"),
        _ => Loc.T("SetupAction_SetupNotepadPlusPlus")
    } : null;

    public bool CanFix => Result.CanFix;

    /// <summary>
    /// Returns the callback's task, so the generated async command tracks the fix until RunAsync
    /// and its refresh finish.
    /// </summary>
    [RelayCommand]
    private Task Fix() => fix(this);
}

/// <summary>
/// The setup window: check the environment, and fix what is missing.
/// </summary>
public sealed partial class SetupViewModel : ObservableObject
{
    private readonly IDialogs dialogs;
    private readonly InstallInfo? install;
    private CancellationTokenSource? cancel;

    public SetupViewModel(IDialogs dialogs, InstallInfo? install, bool firstStart)
    {
        this.dialogs = dialogs;
        this.install = install;
        FirstStart = firstStart;
        // An empty profile list falls back to the single entry "Default", so Profiles[0] below
        // always exists.
        Profiles = [.. EdgeBrowser.Profiles().DefaultIfEmpty("Default")];
        // Assigning Profile runs OnProfileChanged. A fallback to a profile other than the stored
        // one is therefore written back to the settings and causes an extra refresh before the one
        // below.
        Profile = Profiles.Contains(AppState.Settings.Setup.EdgeProfile)
            ? AppState.Settings.Setup.EdgeProfile
            : Profiles[0];
        Refresh();
    }

    public bool FirstStart { get; }

    public string Intro => FirstStart && install != null
        ? Loc.F("Setup_FirstStartIntro", install.Version, Features())
        : Loc.T("Setup_Intro");

    public IReadOnlyList<string> Profiles { get; }

    public ObservableCollection<SetupItemViewModel> Items { get; } = [];

    public ObservableCollection<string> Messages { get; } = [];

    [ObservableProperty] private string profile = string.Empty;

    public bool IsIdle => !IsBusy;

    /// <summary>
    /// A new service is built on every access, so each check or fix uses the profile selected at
    /// that moment.
    /// </summary>
    private SetupService Service => new(dialogs.Confirm, Report) { Profile = Profile };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(FixAllCommand), nameof(RefreshCommand))]
    private bool isBusy;

    private void Report(string message)
    {
        // The service may report from a worker.

        Dispatcher? dispatcher = Application.Current?.Dispatcher;

        // Off the UI thread, Invoke blocks the reporting worker until the message has been added
        // to the bound collection.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => Messages.Add(message));

            return;
        }

        Messages.Add(message);
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private void Refresh()
    {
        // Items are discarded and rebuilt, so each one carries the latest check result.
        Items.Clear();
        foreach (CheckResult result in Service.Check())
        {
            Items.Add(new SetupItemViewModel(result, FixOneAsync));
        }
    }

    private async Task FixOneAsync(SetupItemViewModel item)
    {
        // Item fix commands have no IsIdle gate, so this check stops a second fix from starting
        // while one is running.
        if (IsBusy)
        {
            return;
        }

        await RunAsync((service, token) => service.FixAsync(item.Result.Action, token));
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task FixAll()
    {
        await RunAsync(
            async (service, token) =>
            {
                // Each distinct fix once.

                List<SetupAction> actions = [.. Items
                    .Select(i => i.Result)
                    .Where(r => r.CanFix && InScope(r.Area))
                    .Select(r => r.Action)
                    .Distinct()];

                // When both viewer actions are pending, InstallViewer is dropped. For example,
                // [InstallViewer, ConfigureViewer] becomes [ConfigureViewer].
                if (actions.Contains(SetupAction.ConfigureViewer))
                {
                    actions.Remove(SetupAction.InstallViewer);
                }

                if (actions.Count == 0)
                {
                    Report(Loc.T("Setup_NothingToDo"));
                }

                // Actions run one at a time in list order, and an exception from one skips the
                // rest.
                foreach (SetupAction action in actions)
                {
                    await service.FixAsync(action, token);
                }
            });
    }

    public void Cancel()
    {
        cancel?.Cancel();
    }

    public void MarkCompleted()
    {
        // Saves only when the recorded version differs, so repeated closes do not rewrite the
        // settings; without install info nothing is recorded.
        if (install != null && AppState.Settings.Setup.CompletedVersion != install.Version)
        {
            AppState.Save(AppState.Settings with
            {
                Setup = AppState.Settings.Setup with { CompletedVersion = install.Version }
            });
        }
    }

    private async Task RunAsync(Func<SetupService, CancellationToken, Task> work)
    {
        IsBusy = true;
        // Created per run and disposed in finally, so Cancel reaches only the run in progress and
        // does nothing between runs.
        cancel = new CancellationTokenSource();

        try
        {
            await work(Service, cancel.Token);
        }
        finally
        {
            // Refresh runs even after an exception or cancellation, so the list shows the state
            // the fix left behind.
            cancel.Dispose();
            cancel = null;
            IsBusy = false;
            Refresh();
        }
    }

    private bool InScope(SetupArea area)
    {
        // Outside a first start, or without install info, every area is in scope. Otherwise the
        // install's feature flags decide, and areas without a flag stay in scope. For example, on
        // a first start with Explorer false, FixAll skips Explorer results.
        bool scope = !FirstStart || install == null;
        if (!scope)
        {
            scope = area switch
            {
                SetupArea.Explorer => install.Explorer,
                SetupArea.EdgeViewer => install.EdgeViewer,
                SetupArea.NotepadPlusPlus => install.NotepadPlusPlus,
                _ => true
            };
        }

        return scope;
    }

    private string Features()
    {
        List<string> names = [];
        if (install.Explorer)
        {
            names.Add(Loc.T("Setup_FeatureExplorer"));
        }

        if (install.EdgeViewer)
        {
            names.Add(Loc.T("Setup_FeatureEdge"));
        }

        if (install.NotepadPlusPlus)
        {
            names.Add(Loc.T("Setup_FeatureNpp"));
        }

        // With no features selected, a dash is shown instead of an empty string.
        return names.Count == 0 ? "–" : string.Join(", ", names);
    }

    partial void OnProfileChanged(string value)
    {
        // The choice sticks; each check reads the current profile.

        if (value != AppState.Settings.Setup.EdgeProfile)
        {
            // Reached only when the value differs from the stored profile, so setting the same
            // profile neither saves nor refreshes.
            AppState.Save(AppState.Settings with
            {
                Setup = AppState.Settings.Setup with { EdgeProfile = value }
            });
            Refresh();
        }
    }
}
