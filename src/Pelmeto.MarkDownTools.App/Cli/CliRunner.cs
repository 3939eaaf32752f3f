/*
 * Parses an argument list into a command, positional arguments, valued options and switches, then
 * runs that command and turns every outcome into an exit code. CommandLine.Parse has to run first;
 * CliRunner.Run reads only the parsed command, switches, options and positionals. Run catches all
 * exceptions: usage errors give 2, cancellation gives 3, and other failures give 1 after a
 * message. When ConsoleHost.HasOutput is false, help, usage and error messages go to dialogs or a
 * text window. Document, snippet and save-point results are printed only when a console is
 * present.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using Pelmeto.MarkDownTools.App.Host;
using Pelmeto.MarkDownTools.App.Preview;
using Pelmeto.MarkDownTools.App.Setup;
using Pelmeto.MarkDownTools.App.Ui;
using Pelmeto.MarkDownTools.Core.Headers;
using Pelmeto.MarkDownTools.Core.Operations;
using Pelmeto.MarkDownTools.Core.SavePoints;
using Pelmeto.MarkDownTools.Core.Snippets;
using Pelmeto.MarkDownTools.Windows.Edge;
using Pelmeto.MarkDownTools.Windows.Integration;
using Pelmeto.MarkDownTools.Windows.NotepadPlusPlus;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Pelmeto.MarkDownTools.App.Cli;

/// <summary>Wird geworfen, wenn der Aufruf der Syntax widerspricht (Exit 2).</summary>
public sealed class UsageException(string message) : Exception(message);

public sealed class CommandLine
{
    /// <summary>Schalter ohne Wert.</summary>
    private static readonly HashSet<string> Flags = new(StringComparer.OrdinalIgnoreCase)
    {
        "dry-run", "remove", "no-toc", "yes", "help", "version", "license", "setup", "machine"
    };

    /// <summary>
    /// Option values keyed case-insensitively; a repeated option keeps its last value because the
    /// assignment overwrites.
    /// </summary>
    private readonly Dictionary<string, string> _options = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Switches that were given; "-?", "/?" and "-h" are stored here as "help".
    /// </summary>
    private readonly HashSet<string> _flags = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The lowercased first argument, or "help"/"version" filled in after parsing when only those
    /// switches were given; otherwise null.
    /// </summary>
    public string? Command { get; private set; }

    /// <summary>
    /// Arguments without a "--" prefix, in their given order and case; a single-dash argument such
    /// as "-x" lands here too.
    /// </summary>
    public List<string> Positional { get; } = [];

    /// <summary>
    /// Example: ["Headers", "--file=a.md", "--start-line", "5", "--dry-run"] gives command
    /// "headers", options file=a.md and start-line=5, and the switch dry-run.
    /// </summary>
    public static CommandLine Parse(IReadOnlyList<string> args)
    {
        var cmd = new CommandLine();
        var i = 0;
        // A first argument that starts with "--", or is "-?", "/?" or "-h", is not a command. In
        // that case parsing begins at index 0, and the command stays null unless help or version
        // fills it later.
        if (args.Count > 0 && !args[0].StartsWith("--", StringComparison.Ordinal) && args[0] != "-?"
            && args[0] != "/?" && args[0] != "-h")
        {
            cmd.Command = args[0].ToLowerInvariant();
            i = 1;
        }

        while (i < args.Count)
        {
            var arg = args[i];
            if (arg is "-?" or "/?" or "-h")
                cmd._flags.Add("help");
            else if (!arg.StartsWith("--", StringComparison.Ordinal))
                cmd.Positional.Add(arg);
            else
            {
                // For a bare "--" the name is empty, which is not a switch, so it is handled as an
                // option that needs a value.
                var name = arg[2..];
                string? inline = null;
                // Only the first '=' splits, so "--text=a=b" gives the name "text" and the value
                // "a=b".
                var equals = name.IndexOf('=');
                if (equals >= 0)
                {
                    inline = name[(equals + 1)..];
                    name = name[..equals];
                }

                // A known switch name is recorded as a switch; any text after '=' is not kept.
                if (Flags.Contains(name))
                    cmd._flags.Add(name);
                else
                {
                    if (inline is null)
                    {
                        // An option at the end of the list without "=value" has nothing to take,
                        // so parsing stops with a usage error.
                        if (i + 1 >= args.Count)
                            throw new UsageException(Loc.F("Cli_OptionNeedsValue", name));
                        // The next argument is taken as the value whatever it looks like, so
                        // "--file --dry-run" sets file to "--dry-run".
                        inline = args[++i];
                    }

                    cmd._options[name] = inline;
                }
            }

            // Also steps past a value consumed at the pre-increment above.
            i++;
        }

        // Fills the command only when none was given; if both switches are present, "version"
        // wins.
        if (cmd.HasFlag("help") || cmd.HasFlag("version"))
            cmd.Command ??= cmd.HasFlag("version") ? "version" : "help";

        return cmd;
    }

    /// <summary>Wert einer Option oder <c>null</c>.</summary>
    public string? Option(string name) => _options.GetValueOrDefault(name);

    /// <summary>Wert einer Option oder UsageException (Exit 2).</summary>
    public string RequireOption(string name) =>
        Option(name) ?? throw new UsageException(Loc.F("Cli_OptionMissing", name));

    public bool HasFlag(string name) => _flags.Contains(name);

    /// <summary>Option als Zahl oder UsageException.</summary>
    public int? IntOption(string name)
    {
        // Returns null when the option is absent; a value that int.TryParse rejects, such as
        // "abc", becomes a usage error.
        var value = Option(name);
        if (value is null)
            return null;
        if (!int.TryParse(value, out var number))
            throw new UsageException(Loc.F("Cli_OptionNotNumber", name, value));
        return number;
    }

    /// <summary>
    /// Option names come first, then switch names.
    /// </summary>
    public IEnumerable<string> OptionNames => _options.Keys.Concat(_flags);
}

public sealed class CliRunner
{
    /// <summary>
    /// Exit codes returned by Run and the command methods.
    /// </summary>
    public const int Ok = 0;
    public const int Error = 1;
    public const int Usage = 2;
    public const int Cancelled = 3;

    /// <summary>Die Hilfe, sprachabhängig und in der Programmsprache.</summary>
    public static string HelpText => Loc.T("Cli_Help");

    /// <summary>
    /// Cuts the informational version at the first '+', so "1.4.0+abc123" becomes "1.4.0"; a
    /// missing attribute gives "?".
    /// </summary>
    private static string Version =>
        typeof(CliRunner).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? "?";

    /// <summary>Startet den Befehl; alles geht in den Exitcode.</summary>
    public int Run(CommandLine cmd)
    {
        // The catch order matters: usage errors first, then cancellation, then known input and
        // file errors with their own message, and anything else wrapped in the unexpected-error
        // text.
        try
        {
            // With the help flag set, any command prints the help text instead of running, except
            // the version that the version flag chose.
            if (cmd.HasFlag("help") && cmd.Command != "help"
                && !(cmd.Command == "version" && cmd.HasFlag("version")))
            {
                Out(HelpText);
                return Ok;
            }

            // No arguments leave the command null, which falls to the default arm and ends as an
            // unknown-command usage error.
            return cmd.Command switch
            {
                "help" => Print(HelpText),
                "version" => Print("ZENMETRA MarkDown " + Version),
                "snippet" => Snippet(cmd),
                "headers" => Headers(cmd),
                "toc" => Toc(cmd),
                "figures" => Figures(cmd),
                "savepoints" => SavePointsCommand(cmd),
                "export" => Export(cmd),
                "check" => CheckCommand(),
                "register" => Register(cmd),
                "edge-viewer" => EdgeViewer(cmd),
                "notepadpp" => NotepadPlusPlus(cmd),
                _ => throw new UsageException(Loc.F("Cli_UnknownCommand", cmd.Command))
            };
        }
        catch (UsageException exception)
        {
            return ReportUsage(exception.Message);
        }
        catch (OperationCanceledException)
        {
            // Raised by a declined reset confirmation and by cancelled tasks; it produces no
            // message.
            return Cancelled;
        }
        catch (Exception exception) when (
            exception is SnippetInputException or NumberingStartNotFoundException
                or SectionNotFoundException or FileNotFoundException or IOException
                or UnauthorizedAccessException)
        {
            return ReportError(exception.Message);
        }
        catch (Exception exception)
        {
            return ReportError(Loc.F("Error_Unexpected", exception.Message));
        }
    }

    /// <summary>Klärt Aufruffehler: Konsole oder Dialog.</summary>
    public static int ReportUsage(string message)
    {
        // A console gets the message and the help hint on standard error; otherwise one warning
        // dialog shows both.
        if (ConsoleHost.HasOutput)
        {
            Console.Error.WriteLine(message);
            Console.Error.WriteLine(Loc.T("Cli_HelpHint"));
        }
        else
            MessageBox.Show(message + Environment.NewLine + Environment.NewLine + Loc.T("Cli_HelpHint"),
                Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        return Usage;
    }

    /// <summary>Klärt Fehler unter Windows anders als in der Konsole.</summary>
    public static int ReportError(string message)
    {
        // Errors go to standard error with a prefix, or to an error dialog without one.
        if (ConsoleHost.HasOutput)
            Console.Error.WriteLine(Loc.F("Cli_ErrorPrefix", message));
        else
            MessageBox.Show(message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        return Error;
    }

    // --- Befehle -----------------------------------------------------------

    private static int Snippet(CommandLine cmd)
    {
        // The snippet name is the first positional argument, lowercased before it is checked
        // against SnippetService.Names.
        var name = cmd.Positional.FirstOrDefault()?.ToLowerInvariant();
        // With no name the usage error lists the available snippet names.
        if (name is null)
            throw new UsageException(Loc.F("Cli_SnippetNameMissing",
                string.Join(", ", SnippetService.Names)));
        if (!SnippetService.Names.Contains(name))
            throw new UsageException(Loc.F("Snippet_Unknown", name));

        // --text is optional and passed through as null when absent.
        var output = SnippetService.Create(name, cmd.Option("text"));
        // Without a console the snippet is created but not shown, and the exit code is still 0.
        if (ConsoleHost.HasOutput)
            Console.WriteLine(output);
        return Ok;
    }

    private static NumberingStart Start(CommandLine cmd)
    {
        // --start-line and --start-section exclude each other; with neither, the default section
        // name of NumberingStart is used.
        var line = cmd.IntOption("start-line");
        var section = cmd.Option("start-section");
        if (line is not null && section is not null)
            throw new UsageException(Loc.T("Cli_StartBoth"));
        return line is not null
            ? new NumberingStart { Line = line, SectionName = null }
            : new NumberingStart { SectionName = section ?? NumberingStart.Default.SectionName };
    }

    private static int Headers(CommandLine cmd)
    {
        var file = cmd.RequireOption("file");
        var dryRun = cmd.HasFlag("dry-run");
        var toc = !cmd.HasFlag("no-toc");
        // --remove chooses the removal operation; --no-toc turns off the table-of-contents update
        // in either case, and dry-run is passed down to the operation.
        var result = cmd.HasFlag("remove")
            ? DocumentOperations.RemoveHeadingNumbers(file, Start(cmd), toc, dryRun)
            : DocumentOperations.NumberHeadings(file, Start(cmd), toc, dryRun);
        return Report("headers", result, dryRun);
    }

    private static int Toc(CommandLine cmd)
    {
        var dryRun = cmd.HasFlag("dry-run");
        return Report("toc", DocumentOperations.UpdateToc(cmd.RequireOption("file"),
            Start(cmd), dryRun), dryRun);
    }

    private static int Figures(CommandLine cmd)
    {
        var dryRun = cmd.HasFlag("dry-run");
        return Report("figures", DocumentOperations.NumberFigures(cmd.RequireOption("file"),
            updateFigureToc: !cmd.HasFlag("no-toc"), dryRun), dryRun);
    }

    /// <summary>
    /// Builds the report as the file path, optionally prefixed with the dry-run marker, then one
    /// indented line per change and per message.
    /// </summary>
    private static int Report(string command, OperationResult r, bool dryRun)
    {
        var lines = new List<string> { (dryRun ? Loc.T("Cli_DryRun") + " " : string.Empty) + r.FilePath };
        lines.AddRange(r.LineChanges.Select(c => "  " + Loc.F("Cli_LineChange",
            c.Line + 1, c.OldText, c.NewText)));
        lines.AddRange(r.Messages.Select(m => "  " + m));
        var text = string.Join(Environment.NewLine, lines);
        // Unlike Out there is no window fallback, so the report is lost without a console.
        if (ConsoleHost.HasOutput)
            Console.WriteLine(text);
        return Ok;
    }

    private static int Export(CommandLine cmd)
    {
        // The path is made absolute before the existence check, so the error names the full path.
        var file = Path.GetFullPath(cmd.RequireOption("file"));
        if (!File.Exists(file))
            throw new FileNotFoundException(Loc.F("Cli_FileNotFound", file), file);

        // The format defaults to html and is matched case-insensitively; anything other than html
        // or pdf, such as "docx", is a usage error.
        var format = (cmd.Option("format") ?? "html").ToLowerInvariant() switch
        {
            "html" => ExportFormat.Html,
            "pdf" => ExportFormat.Pdf,
            var other => throw new UsageException(Loc.F("Cli_ExportFormat", other))
        };
        var profile = cmd.Option("profile");
        // An unknown profile name is a usage error that lists the known profile names.
        if (profile is not null && AppState.Profiles.Find(profile) is null)
            throw new UsageException(Loc.F("Cli_ProfileUnknown", profile,
                string.Join(", ", AppState.Profiles.List().Select(p => p.Name))));

        // Without a preview runtime the export ends with exit 1 before anything is rendered.
        if (PreviewHost.RuntimeVersion() is null)
            return ReportError(Loc.T("Preview_NoRuntime"));
        // The exit code comes from RunHeadless; the callback prints each finished target only when
        // a console is present.
        return ExportService.RunHeadless(file, format, cmd.Option("output"),
            target => { if (ConsoleHost.HasOutput) Console.WriteLine(Loc.F("Export_Done", target)); },
            profile);
    }

    /// <summary>Die Savepoint-Befehle.</summary>
    private static int SavePointsCommand(CommandLine cmd)
    {
        // The action is the first positional argument; the file is checked for every action,
        // including list.
        var action = cmd.Positional.FirstOrDefault()?.ToLowerInvariant()
            ?? throw new UsageException(Loc.T("Cli_SpActionMissing"));
        var file = Path.GetFullPath(cmd.RequireOption("file"));
        if (!File.Exists(file))
            throw new FileNotFoundException(Loc.F("Cli_FileNotFound", file), file);

        var store = new SavePointStore(file);
        // prev and next at either end of the history print a notice instead of failing, and the
        // exit code stays 0.
        var output = action switch
        {
            "list" => List(store),
            "add" => Describe("Cli_SpAdded", store.Add(cmd.Option("comment"))),
            "switch" => Describe("Cli_SpSwitched", store.SwitchTo(Point(cmd, store))),
            "prev" => store.Previous() is { } prev ? Describe("Cli_SpSwitched", prev)
                : Loc.T("SP_NoOlder"),
            "next" => store.Next() is { } next ? Describe("Cli_SpSwitched", next)
                : Loc.T("SP_NoNewer"),
            "restore" => Describe("Cli_SpRestored", store.Restore(Point(cmd, store))),
            "reset" => Reset(cmd, store),
            var other => throw new UsageException(Loc.F("Cli_SpUnknownAction", other))
        };
        if (ConsoleHost.HasOutput)
            Console.WriteLine(output);
        return Ok;
    }

    /// <summary>Savepoint zum zweiten Argument, notfalls zu <c>--nr</c>.</summary>
    private static SavePoint Point(CommandLine cmd, SavePointStore store)
    {
        // The second positional argument is preferred over --nr, so "switch 4 --nr 7" picks save
        // point 4.
        var raw = cmd.Positional.ElementAtOrDefault(1) ?? cmd.Option("nr")
            ?? throw new UsageException(Loc.T("Cli_SpNrMissing"));
        if (!int.TryParse(raw, out var nr))
            throw new UsageException(Loc.F("Cli_SpNrInvalid", raw));
        // Numbers are looked up through store.Find; an unknown number is a usage error, not a file
        // error.
        return store.Find(nr) ?? throw new UsageException(Loc.F("Cli_SpNrUnknown", nr));
    }

    /// <summary>Setzt auf den Stand zurück und löscht die neueren; fragt ohne <c>--yes</c> nach.</summary>
    private static string Reset(CommandLine cmd, SavePointStore store)
    {
        // The target is resolved before the dialog, so a bad number fails without asking.
        var target = Point(cmd, store);
        // Save points with a higher index than the target count as newer; that count is shown in
        // the confirmation.
        var newer = store.List().Count(s => s.Index > target.Index);
        // --yes skips the dialog; otherwise No is the default button, and any answer but Yes
        // cancels with exit code 3. The dialog appears even when a console is present.
        if (!cmd.HasFlag("yes") && MessageBox.Show(Loc.F("SP_ResetConfirm",
            target.Index, Time(target), newer), Loc.T("AppTitle"), MessageBoxButton.YesNo,
            MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            throw new OperationCanceledException();
        // ResetTo returns the deleted save points; only their count is reported.
        var deleted = store.ResetTo(target);
        return Describe("Cli_SpReset", target) + Environment.NewLine
            + Loc.F("Cli_SpDeleted", deleted.Count);
    }

    /// <summary>Die Liste; der aktuelle Stand mit <c>*</c> markiert.</summary>
    private static string List(SavePointStore store)
    {
        var stamps = store.List();
        // An empty history prints a notice that names the store folder.
        if (stamps.Count == 0)
            return Loc.F("Cli_SpNone", store.Folder);
        var current = store.Current;
        // Each line marks the current save point with '*' by file name, right-aligns the index in
        // three characters (7 becomes "  7"), and appends the comment after a dash when there is
        // one.
        return string.Join(Environment.NewLine, stamps.Select(s =>
            $"{(s.FileName == current ? "*" : " ")} {s.Index,3}  {Time(s)}  {s.FileName}" +
            (s.Comment is null ? string.Empty : "  – " + s.Comment)));
    }

    /// <summary>
    /// Invariant culture with a 24-hour clock gives the same stamp on every system language.
    /// </summary>
    private static string Time(SavePoint s) => s.Timestamp.ToString("yyyy-MM-dd HH:mm:ss",
        CultureInfo.InvariantCulture);

    /// <summary>
    /// The resource text receives index, time and file name in that order.
    /// </summary>
    private static string Describe(string key, SavePoint s) => Loc.F(key, s.Index, Time(s),
        s.FileName);

    private static int Print(string text)
    {
        Out(text);
        return Ok;
    }

    /// <summary>
    /// Without a console the text opens in a modal window, and the call waits until it is closed.
    /// </summary>
    private static void Out(string text)
    {
        if (ConsoleHost.HasOutput)
            Console.WriteLine(text);
        else
            new TextWindow(Loc.T("Title_CommandLine"), text).ShowDialog();
    }

    // --- Einrichten ---------------------------------------------------------

    /// <summary>Der Einrichtungsdienst, mit der Bestätigung dieses Aufrufs.</summary>
    private static SetupService Service(CommandLine cmd) => new(
        message => cmd.HasFlag("yes") || Ask(message),
        Line) { Profile = cmd.Option("profile") ?? AppState.Settings.Setup.EdgeProfile };

    /// <summary>Der Prüfbericht, mit dem Exitcode passend zum Befund.</summary>
    private static int CheckCommand()
    {
        // The confirmation callback answers false, so a check never asks for consent.
        var checks = new SetupService(_ => false, Line).Check();
        Out(string.Join(Environment.NewLine, checks.Select(Format)));
        // Only error-level results give exit 1; warnings still return 0.
        return checks.Any(r => r.Level == CheckLevel.Error) ? Error : Ok;
    }

    /// <summary>Eine Prüfung als Zeile mit Einrückung unter dem Ergebnis.</summary>
    private static string Format(CheckResult result)
    {
        // Any level other than Ok or Warning prints as FAIL.
        var level = result.Level switch
        {
            CheckLevel.Ok => "OK  ",
            CheckLevel.Warning => "WARN",
            _ => "FAIL"
        };
        // Follow-up lines of a detail are indented by nine spaces, so they stand in from the
        // "[WARN] " prefix.
        var detail = result.Detail.Replace(Environment.NewLine,
            Environment.NewLine + "         ", StringComparison.Ordinal);
        // Example: "[OK  ] Runtime: found".
        return $"[{level}] {result.Title}: {detail}";
    }

    /// <summary>Der Befehl <c>register</c>; mit <c>--remove</c> wieder entfernt.</summary>
    private static int Register(CommandLine cmd)
    {
        // --machine selects the machine-wide registration; otherwise the current user's. Messages
        // show this as HKLM or HKCU.
        var scope = cmd.HasFlag("machine") ? RegistrationScope.Machine : RegistrationScope.CurrentUser;
        try
        {
            if (cmd.HasFlag("remove"))
            {
                // The value returned by Unregister is passed into the message.
                var removed = ShellRegistration.Unregister(scope);
                return Print(Loc.F("Setup_Unregistered", removed,
                    scope == RegistrationScope.Machine ? "HKLM" : "HKCU"));
            }

            ShellRegistration.Register(scope, SetupService.Exe);
            return Print(Loc.F("Setup_RegisteredScope", SetupService.Exe,
                scope == RegistrationScope.Machine ? "HKLM" : "HKCU"));
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            // Missing access rights become one message that asks for administrator rights, with
            // exit 1.
            return ReportError(Loc.T("Setup_NeedAdmin"));
        }
    }

    /// <summary>Der Edge-Betrachter, ohne Fenster gerufen.</summary>
    private static int EdgeViewer(CommandLine cmd)
    {
        // Without an action the viewer status is shown.
        var action = cmd.Positional.FirstOrDefault()?.ToLowerInvariant() ?? "status";
        var scope = cmd.HasFlag("machine") ? RegistrationScope.Machine : RegistrationScope.CurrentUser;
        // The setup service is built before the switch, so --profile and --yes apply to every
        // action.
        var setup = Service(cmd);
        try
        {
            switch (action)
            {
                case "status":
                    // Status lists only the checks of the Edge viewer area and returns 0 whatever
                    // their level.
                    Out(string.Join(Environment.NewLine, setup.Check()
                        .Where(r => r.Area == SetupArea.EdgeViewer).Select(Format)));
                    return Ok;
                // This guarded case has to stay before the plain install case: with --machine only
                // the extension policy value is written, and nothing is installed or configured.
                case "install" when scope == RegistrationScope.Machine:
                    var valueName = EdgeExtensionPolicy.Set(RegistrationScope.Machine);
                    return Print(Loc.F("Setup_PolicySet",
                        "HKLM\\" + EdgeExtensionPolicy.KeyPath, valueName));
                case "install":
                    // The && short-circuits, so configuration runs only after a successful
                    // install.
                    return Run(setup.InstallViewerAsync()) && Run(setup.ConfigureViewerAsync()) ? Ok : Error;
                case "configure":
                    return !Run(setup.ConfigureViewerAsync()) ? Error : Ok;
                case "uninstall":
                    // Uninstall removes the policy value in the chosen scope.
                    var removed = EdgeExtensionPolicy.Remove(scope);
                    return Print(Loc.F("Setup_PolicyRemoved", removed,
                        scope == RegistrationScope.Machine ? "HKLM" : "HKCU"));
                default:
                    throw new UsageException(Loc.F("Cli_UnknownAction", action,
                        "status, install, configure, uninstall"));
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            return ReportError(Loc.T("Setup_NeedAdmin"));
        }
    }

    /// <summary>Der Befehl <c>notepadpp</c>, ohne Fenster gerufen.</summary>
    private static int NotepadPlusPlus(CommandLine cmd)
    {
        // Without an action Notepad++ is set up.
        var action = cmd.Positional.FirstOrDefault()?.ToLowerInvariant() ?? "install";
        switch (action)
        {
            case "install":
                // The setup runs through the same fix path as the setup service's action, with
                // this call's confirmation callback.
                return !Run(Service(cmd).FixAsync(SetupAction.SetupNotepadPlusPlus)) ? Error : Ok;
            case "uninstall":
                // Removal is refused with exit 1 while Notepad++ is running.
                if (NppExecSetup.IsRunning())
                    return ReportError(Loc.T("Setup_NppRunning"));
                // A non-null result is a backup path, printed only on a console.
                var backup = new NppExecSetup().Uninstall(SetupService.BackupFolder);
                if (backup is not null)
                    Line(Loc.F("Setup_Backup", backup));
                return Print(Loc.T("Setup_NppRemoved"));
            default:
                throw new UsageException(Loc.F("Cli_UnknownAction", action, "install, uninstall"));
        }
    }

    /// <summary>Wartet synchron auf das Ergebnis.</summary>
    private static bool Run(Task<bool> task) => task.GetAwaiter().GetResult();

    /// <summary>Schreibt nur, wo eine Konsole ist.</summary>
    private static void Line(string message)
    {
        // Silent without a console, so status lines never open a dialog.
        if (ConsoleHost.HasOutput)
            Console.WriteLine(message);
    }

    /// <summary>Dialog mit der Antwort des Aufrufers für jeden Fremdeingriff.</summary>
    private static bool Ask(string message) => MessageBox.Show(message, Loc.T("AppTitle"),
        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
}
