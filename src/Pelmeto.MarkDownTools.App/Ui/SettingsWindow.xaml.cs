/*
 * Code-behind for the settings dialog, which edits a SettingsViewModel built from the current
 * AppState settings. It lets the user browse for a templates folder and an editor program, and it
 * opens the Windows default-apps settings page. OK saves through the view model and closes the
 * dialog as accepted only when saving succeeds. IO and access errors leave the dialog open and
 * show a message.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Pelmeto.MarkDownTools.App.Host;

namespace Pelmeto.MarkDownTools.App.Ui;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Built from AppState.Settings as they stand when the window is constructed.
    /// </summary>
    private readonly SettingsViewModel _vm = new(AppState.Settings);

    public SettingsWindow()
    {
        InitializeComponent();
        WindowFit.Apply(this);
        DataContext = _vm;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _vm.Save();
            // Set only after Save returns, so a failed save never closes the dialog as accepted.
            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(
                this,
                Loc.F("Error_SaveSettings", ex.Message),
                Loc.T("AppTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void BrowseTemplates_Click(object sender, RoutedEventArgs e)
    {
        // A cancelled picker returns null, and the coalesce then keeps the current folder.
        _vm.TemplatesFolder = PickFolder(_vm.TemplatesFolder) ?? _vm.TemplatesFolder;
    }

    private void BrowseEditor_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog file = new()
        {
            Title = Loc.T("Dialog_SelectEditor"),
            Filter = Loc.T("Dialog_Programs")
        };

        if (file.ShowDialog(this) == true)
        {
            _vm.Editor = file.FileName;
        }
    }

    // Receives the uri instead of launching it, where set.
    // Null in production.
    internal static Action<string>? OpenUriOverride { get; set; }

    private void DefaultApp_Click(object sender, RoutedEventArgs e)
    {
        const string Uri = "ms-settings:defaultapps?registeredAppMachine=ZENMETRA%20MarkDown";

        try
        {
            if (OpenUriOverride != null)
            {
                OpenUriOverride(Uri);
            }
            else
            {
                // UseShellExecute lets the shell resolve the ms-settings scheme rather than
                // treating the URI as an executable path; a failure surfaces as Win32Exception and
                // is shown below.
                Process.Start(new ProcessStartInfo(Uri) { UseShellExecute = true });
            }
        }
        catch (Win32Exception ex)
        {
            MessageBox.Show(this, ex.Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Folder chooser in the system shell's native style.
    /// Null when cancelled.
    /// </summary>
    private string? PickFolder(string initial)
    {
        OpenFolderDialog dialog = new(){
            Title = Loc.T("Dialog_SelectFolder")
        };
        // A folder that no longer exists is not passed on, so the dialog opens at its own default
        // location.
        if (Directory.Exists(initial))
        {
            dialog.InitialDirectory = initial;
        }

        return dialog.ShowDialog(this) != true ? null : dialog.FolderName;
    }
}
