using Pelmeto.MarkDownTools.Core.Settings;

namespace Pelmeto.MarkDownTools.App.Host;

/// <summary>
/// The user's settings, their store and the template and style-profile stores of this process, shared by
/// the window and the command line.
/// </summary>
public static class AppState
{
    /// <summary>The settings file at <see cref="SettingsStore.DefaultPath"/>.</summary>
    public static SettingsStore Store { get; } = new(SettingsStore.DefaultPath);

    /// <summary>The settings in force; the defaults until <see cref="Load"/> ran.</summary>
    public static AppSettings Settings { get; private set; } = new();

    /// <summary>What the last <see cref="Load"/> found: a new file, or a broken one that was replaced.</summary>
    public static SettingsLoadResult? LoadResult { get; private set; }

    /// <summary>The templates: the user's folder from the settings before the ones beside the exe.</summary>
    public static TemplateLocator Templates =>
        new(Settings.TemplatesFolder, TemplateLocator.AppTemplatesFolder(AppContext.BaseDirectory));

    /// <summary>The style profiles: the user's before the ones beside the exe.</summary>
    public static StyleProfileStore Profiles =>
        new(StyleProfileStore.DefaultUserFolder, StyleProfileStore.AppProfilesFolder(AppContext.BaseDirectory));

    /// <summary>Reads the settings file; a missing one is created with the defaults. I/O errors propagate.</summary>
    public static void Load()
    {
        LoadResult = Store.Load();
        Settings = LoadResult.Settings;
    }

    /// <summary>Writes the settings and puts them in force. I/O errors propagate, and then nothing changes.</summary>
    public static void Save(AppSettings settings)
    {
        Store.Save(settings);
        Settings = settings;
    }
}
