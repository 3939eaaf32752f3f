/*
 * Starts the WPF application. It checks the licence before any window exists, then builds the main
 * window and its view model and opens the start folder or file. While the app runs, it listens for
 * later launches and sends their folder and file to this window. The setup dialog opens on the
 * first start of a newly installed version, or on request. The _stop token ends the listener when
 * the app exits.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Pelmeto.MarkDownTools.App.Host;
using Pelmeto.MarkDownTools.App.Licensing;
using Pelmeto.MarkDownTools.App.Setup;
using Pelmeto.MarkDownTools.App.Ui;
using Pelmeto.MarkDownTools.Windows.Integration;

namespace Pelmeto.MarkDownTools.App
{
    public partial class App : Application
    {
        /// <summary>
        /// OnExit cancels this, which stops the SingleInstance listener.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        /// <summary>
        /// These init-only options are set before startup. StartFolder and StartFile go to
        /// ViewModel.Start.
        /// </summary>
        public string? StartFolder { get; init; }

        public string? StartFile { get; init; }

        public bool ShowLicense { get; init; }

        public bool ShowSetup { get; init; }

        protected override async void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += OnUnhandled;
            base.OnStartup(e);
            // Closing a licence window here does not end the process.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            if (!await ActivationGate.EnsureLicensedAsync(ShowLicense))
            {
                // The licence was not granted, so the app exits with code 1 and no window is
                // shown.
                Shutdown(1);
                return;
            }

            var dialogs = new WindowDialogs();
            var window = new MainWindow(new MainViewModel(dialogs));
            MainWindow = window;
            // From here on, closing the main window ends the app.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
            window.ViewModel.Start(StartFolder, StartFile);

            // BeginInvoke moves each incoming request onto the UI dispatcher.
            SingleInstance.ListenAsync(
                request => Dispatcher.BeginInvoke(() => OnSecondStart(window, request)),
                _stop.Token);
            // This is not awaited, so renewal runs alongside the app.
            ActivationGate.RenewLoopAsync();

            var install = InstallInfo.Read(null);
            // This is true only when install info exists, it lists the setup exe, and its version
            // differs from the last completed setup.
            bool firstStart = install != null
                && install.Contains(SetupService.Exe)
                && AppState.Settings.Setup.CompletedVersion != install.Version;

            if (firstStart || ShowSetup)
            {
                // ApplicationIdle waits until the main window has finished its pending work.
                await Dispatcher.InvokeAsync(() => dialogs.ShowSetup(firstStart), DispatcherPriority.ApplicationIdle);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _stop.Cancel();
            base.OnExit(e);
        }

        private static void OnSecondStart(MainWindow window, StartRequest request)
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = window.RestoreState;
            }
            window.Activate();
            // Setting Topmost on and then off pulls the window to the front.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
            window.ViewModel.Open(request.Folder, request.File);
        }

        private static void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(
                Loc.F("Error_Unexpected", e.Exception.Message),
                Loc.T("AppTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the message box.
            e.Handled = true;
        }
    }
}
