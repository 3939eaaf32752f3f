using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelmeto.MarkDownTools.App.Host;
using Pelmeto.MarkDownTools.Core.Settings;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>Une ligne du sélecteur : le profil + ssi c'est celui actif.</summary>
public sealed record ProfileRow(StyleProfile Profile, bool IsActive, bool OverridesApp)
{
    public string Name => Profile.Name;

    /// <summary>Le nom, l'étiquette intégré/personnalisé, et "●" pour le profil en cours.</summary>
    public string Display => Profile.Name
        + (Profile.Source is ProfileSource.App ? "  " + Loc.T("Profile_BuiltIn")
            : OverridesApp ? "  " + Loc.T("Profile_Customized") : string.Empty)
        + (IsActive ? "  ●" : string.Empty);
}

/// <summary>
/// État et actions du gestionnaire de profils. `Selected` pilote l'édition :
/// changer de sélection charge le profil (en demandant de sauver s'il a été
/// modifié), et sauver se fait dans le profil sélectionné — ce qui vaut aussi
/// création d'un personnalisé, même surnom qu'un intégré qui le redéfinit.
/// </summary>
public sealed partial class ProfileViewModel : ObservableObject
{
    private readonly IDialogs _dialogs;
    private readonly Action _changed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(Info))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand), nameof(UseCommand), nameof(DuplicateCommand))]
    private ProfileRow? _selected;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsModified))]
    private string _theme = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsModified))]
    private string _css = string.Empty;

    /// <summary>Recharge pendant un retour arrière du sélecteur (pas de re-confirmation).</summary>
    private bool _reverting;

    /// <summary>Valeur fixe du sélecteur de thème — source vs hôte.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> ThemeChoices { get; } =
    [
        new(string.Empty, Loc.T("Profile_ThemeInherit")),
        new("github", Loc.T("Profile_ThemeLight")),
        new("github-dark", Loc.T("Profile_ThemeDark")),
    ];

    public ObservableCollection<ProfileRow> Profiles { get; } = [];

    public bool HasSelection => Selected is not null;

    /// <summary>Brouillon différent du profil stocké.</summary>
    public bool IsModified =>
        Selected is not null
        && (Theme != Selected.Profile.Theme || Css != Selected.Profile.Css);

    public string Info => Selected switch
    {
        null => string.Empty,
        { Profile.Source: ProfileSource.App } => Loc.T("Profile_InfoBuiltIn"),
        { Profile.FilePath: { } path } => Loc.F("Profile_InfoUser", path),
        _ => Loc.T("Profile_InfoEmpty"),
    };

    private StyleProfileStore Store => AppState.Profiles;

    public ProfileViewModel(IDialogs dialogs, Action changed)
    {
        _dialogs = dialogs;
        _changed = changed;
    }

    /// <summary>(Re)charge les profils et sélectionne celui désigné (ou le courant).</summary>
    public void Load(string? select = null)
    {
        var current = AppState.Settings.Preview.Profile;
        // The requested name wins, then the current selection, then the active profile, so a
        // reload keeps the user where they were.
        select ??= Selected?.Name ?? current;

        // The flag mutes OnSelectedChanged while the list is cleared, since clearing can push the
        // bound selection to null and would otherwise prompt to save or wipe the draft.
        _reverting = true;
        Profiles.Clear();
        foreach (var profile in Store.List())
        {
            Profiles.Add(new ProfileRow(
                profile,
                string.Equals(profile.Name, current, StringComparison.OrdinalIgnoreCase),
                profile.Source is ProfileSource.User && Store.HasAppProfile(profile.Name)));
        }
        _reverting = false;

        // Falls back to the first row when the requested name is gone, e.g. after deleting a user
        // profile; stays null only when the store lists nothing.
        Selected = Profiles.FirstOrDefault(
                r => string.Equals(r.Name, select, StringComparison.OrdinalIgnoreCase))
            ?? Profiles.FirstOrDefault();
    }

    // ── Édition ──────────────────────────────────────────────────────────

    partial void OnSelectedChanged(ProfileRow? oldValue, ProfileRow? newValue)
    {
        if (_reverting)
        {
            return;
        }
        // Only a real switch between two named rows asks to save; going to or from null, or
        // reselecting the same name, reloads without a prompt.
        if (oldValue is not null && newValue is not null
            && oldValue.Name != newValue.Name && ModifiedAgainst(oldValue)
            && !AskSave(oldValue))
        {
            // Remettre la ligne d'origine (cohérent avec la décision, sans
            // rétablir un éventuel brouillon que l'utilisateur voulait jeter).
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                _reverting = true;
                Selected = Profiles.FirstOrDefault(r => r.Name == oldValue.Name);
                _reverting = false;
            });
            return;
        }
        // Runs on every accepted change, so an unsaved draft of the row being left is dropped once
        // the user chose Discard.
        Theme = newValue?.Profile.Theme ?? string.Empty;
        Css = newValue?.Profile.Css ?? string.Empty;
    }

    /// <summary>Thème ou CSS différents de ceux stockés pour cette ligne.</summary>
    private bool ModifiedAgainst(ProfileRow row) =>
        Theme != row.Profile.Theme || Css != row.Profile.Css;

    /// <summary>"Sauver avant de continuer ?" — vrai pour continuer.</summary>
    private bool AskSave(ProfileRow row) => _dialogs.AskSave(Loc.F("Profile_SaveQuestion", row.Name)) switch
    {
        SaveChoice.Save => SaveAs(row.Name) && ReloadLater(),
        SaveChoice.Discard => true,
        _ => false,
    };

    /// <summary>
    /// Rebuilds the rows once the current switch is done, so the row saved at the prompt shows
    /// what is stored; true to continue.
    /// </summary>
    private bool ReloadLater()
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Load());
        return true;
    }

    /// <summary>
    /// Closing is allowed with no selection or no edits; otherwise the save prompt decides.
    /// </summary>
    public bool CanClose() => Selected is not { } row || !IsModified || AskSave(row);

    [RelayCommand]
    private void Save()
    {
        if (Selected is not { } row)
        {
            return;
        }
        if (SaveAs(row.Name))
        {
            // Reloading rebuilds the rows so Selected holds the stored profile and IsModified goes
            // back to false.
            Load(row.Name);
        }
    }

    private bool SaveAs(string name)
    {
        try
        {
            Store.Save(name, Theme, Css);
            _changed();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _dialogs.Error(ex.Message);
            return false;
        }
    }

    [RelayCommand]
    private void New() => Create(Loc.T("Profile_NewTitle"), string.Empty, Loc.T("Profile_Template"));

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Duplicate()
    {
        if (Selected is not { } row)
        {
            return;
        }
        Create(
            Loc.F("Profile_DuplicateTitle", row.Name),
            Theme, Css, Loc.F("Profile_CopyName", row.Name));
    }

    private void Create(string title, string theme, string css, string initial = "")
    {
        // Asked before prompting for a name because Theme and Css are overwritten below, losing
        // the current draft.
        if (Selected is not null && IsModified && !AskSave(Selected))
        {
            return;
        }
        var name = _dialogs.Ask(title, Loc.T("Profile_NamePrompt"), initial);
        if (name is null)
        {
            return;
        }
        var error = StyleProfileStore.ValidateName(name);
        if (error is not null)
        {
            _dialogs.Error(error);
            return;
        }
        // Find runs after ValidateName so the lookup only sees names the store accepts.
        if (Store.Find(name) is not null)
        {
            // Le profil existant serait écrasé : on refuse plutôt que de masquer.
            _dialogs.Error(Loc.F("Profile_Exists", name.Trim()));
            return;
        }

        Theme = theme;
        Css = css;
        if (SaveAs(name))
        {
            // Trimmed to match the name shown in the existing-profile message, so the new row is
            // found and selected.
            Load(name.Trim());
        }
    }

    private bool CanDeleteSelected => Selected is { Profile.Source: ProfileSource.User, Profile.FilePath: not null };

    [RelayCommand(CanExecute = nameof(CanDeleteSelected))]
    private void Delete()
    {
        if (Selected is not { } row)
        {
            return;
        }

        // A user profile that overrides a built-in one is reset, not removed, so the built-in row
        // stays and is reselected.
        var question = row.OverridesApp
            ? Loc.F("Profile_ResetConfirm", row.Name)
            : Loc.F("Profile_DeleteConfirm", row.Name);
        if (!_dialogs.Confirm(question))
        {
            return;
        }
        try
        {
            Store.Delete(row.Name);
            // Le brouillon d'un profil disparu ne doit pas le recréer.
            _reverting = true;
            Selected = null;
            _reverting = false;
            Load(row.OverridesApp ? row.Name : null);
            _changed();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _dialogs.Error(ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Use()
    {
        if (Selected is not { } row)
        {
            return;
        }
        // Le brouillon courant et celui activé doivent rester la même chose.
        if (IsModified && !AskSave(row))
        {
            return;
        }
        try
        {
            var previous = AppState.Settings;
            AppState.Save(previous with { Preview = previous.Preview with { Profile = row.Name } });
            Load(row.Name);
            _changed();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _dialogs.Error(Loc.F("Error_SaveSettings", ex.Message));
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // Created first so the shell opens an existing folder even before any user profile was
        // saved.
        Directory.CreateDirectory(Store.UserFolder);
        _dialogs.OpenWithShell(Store.UserFolder);
    }
}
