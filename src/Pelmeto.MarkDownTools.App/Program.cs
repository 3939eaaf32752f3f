/*
 * Routes each start to one of three paths: installer actions, the graphical app, or a command-line
 * run. The installer command is checked before anything else is loaded. Otherwise settings and UI
 * language are applied, then the arguments are parsed. With no command, the folder, file and uri
 * options pick a start target, and a URI may instead open an editor and exit. The request then
 * goes to a running instance through SingleInstance.TrySend. A new App runs only when that send
 * fails or the license or setup flag is given. Commands outside FreeCommands, unless run with
 * help, need ActivationGate.CheckOffline to return null.
 */
using System.IO;
using System.Linq;
using Pelmeto.MarkDownTools.App.Cli;
using Pelmeto.MarkDownTools.App.Host;
using Pelmeto.MarkDownTools.App.Licensing;
using Pelmeto.MarkDownTools.App.Ui;
using Pelmeto.MarkDownTools.Core.Preview;

namespace Pelmeto.MarkDownTools.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        ConsoleHost.Initialize();
        // This runs before AppState.Load and Loc.Apply, so installer actions start without loaded
        // settings; they get the arguments without the command word.
        if (args.Length > 0 && args[0].Equals(InstallerActions.Command, StringComparison.OrdinalIgnoreCase))
            return InstallerActions.Run(args.Skip(1).ToArray());

        AppState.Load();
        // The language is set before parsing, so the localized texts used by later reports come in
        // the chosen UI language.
        Loc.Apply(AppState.Settings.UiLanguage);
        ActivationGate.Configure();
        CommandLine cmd;
        try { cmd = CommandLine.Parse(args); } catch (UsageException ex) { return CliRunner.ReportUsage(ex.Message); }

        if (cmd.Command is null)
        {
            var folder = cmd.Option("folder");
            var file = cmd.Option("file");
            var uri = cmd.Option("uri");
            // The URI is read after folder and file, so a path from the URI overwrites them; a
            // non-null result ends Main with that exit code.
            if (uri is not null) { var done = HandleUri(uri, ref folder, ref file); if (done is not null) return done.Value; }

            // The license and setup flags always open a new window. Otherwise the target is sent
            // to a running instance, and Main returns 0 when TrySend succeeds.
            if (cmd.HasFlag("license") || cmd.HasFlag("setup") ||
                !SingleInstance.TrySend(new StartRequest(folder, file)))
            {
                var app = new App { StartFolder = folder, StartFile = file, ShowLicense = cmd.HasFlag("license"), ShowSetup = cmd.HasFlag("setup") };
                app.InitializeComponent();
                return app.Run();
            }
            return 0;
        }

        // every command except the free ones is locked until the product is licensed
        if (!FreeCommands.Contains(cmd.Command) && !cmd.HasFlag("help"))
        {
            // A non-null notice blocks the command; null lets it run.
            var notice = ActivationGate.CheckOffline();
            if (notice is not null)
            {
                CliRunner.ReportError(Loc.F("Activation_RequiredCli", notice));
                // The activation dialog is started after the error is reported, and the process
                // still exits with 1.
                ActivationGate.StartActivationDialog();
                return 1;
            }
        }
        return new CliRunner().Run(cmd);
    }

    /// <summary>
    /// The set ignores case, so "Help" and "help" both count as free.
    /// </summary>
    private static readonly HashSet<string> FreeCommands = new(StringComparer.OrdinalIgnoreCase)
        { "help", "version", "check", "register", "edge-viewer", "notepadpp" };

    /// Handles the link protocols. null = continue starting Naf with the adapted target,
    /// otherwise the exit code. folder/file may already contain values from other options which the URI overrides.
    private static int? HandleUri(string uri, ref string? folder, ref string? file)
    {
        // Path and scheme come from the same URI. A known scheme with a null path falls through to
        // the default case and is reported as unknown.
        var path = ProtocolLinks.PathOf(uri);
        switch (ProtocolLinks.Scheme(uri))
        {
            case ProtocolLinks.EditorScheme when path is not null:
                if (!File.Exists(path)) return CliRunner.ReportError(Loc.F("Cli_FileNotFound", path));
                EditorLauncher.Open(path, AppState.Settings.Editor);
                return 0;
            case ProtocolLinks.AppScheme when path is not null:
                // An existing folder is checked before a file of the same path; a path that is
                // neither is an error, and nothing starts.
                if (Directory.Exists(path)) folder = path;
                else if (File.Exists(path)) file = path;
                else return CliRunner.ReportError(Loc.F("Log_FolderMissing", path));
                break;
            default:
                return CliRunner.ReportUsage(Loc.F("Cli_UnknownUri", uri));
        }
        return null;
    }
}
