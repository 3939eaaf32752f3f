using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Pelmeto.MarkDownTools.App.Cli;
using Pelmeto.MarkDownTools.App.Host;
using Pelmeto.MarkDownTools.App.Ui;
using Pelmeto.MarkDownTools.Core.Settings;

namespace Pelmeto.MarkDownTools.App.Preview;

/// <summary>Turns a document into a file in the same preview the user sees and prints.</summary>
/// <remarks>
/// Exporting is not a second renderer: it loads the document into the real WebView2 host and the
/// returned HTML is the compiled MarkDown tools preview with its MathJax already typeset, so
/// a formula is in the file as the final drawn glyphs, not as source.
/// </remarks>
public static class ExportService
{
    /// <summary>The default target: the document name with `.html` or `.pdf`.</summary>
    public static string DefaultTarget(string documentPath, ExportFormat format) =>
        Path.ChangeExtension(Path.GetFullPath(documentPath), format == ExportFormat.Html ? ".html" : ".pdf");

    /// <summary>Writes the document through `<paramref name="host"/>` and returns the target path.</summary>
    /// <remarks>
    /// Writes beside the target and replaces it only once the whole file is there; when it
    /// already exists it is first kept as the adjacent `.bak`.
    /// </remarks>
    public static async Task<string> ExportAsync(
        PreviewHost host, string documentPath, ExportFormat format, string? output = null)
    {
        string target = Path.GetFullPath(output ?? DefaultTarget(documentPath, format));
        // The document must be shown before exporting, because the HTML and PDF come from what the
        // preview has rendered, including typeset MathJax.
        await host.ShowAsync(documentPath);
        // Writes to a .tmp sibling first so a failed render never leaves a truncated file at the
        // target.
        string temp = target + ".tmp";
        if (format == ExportFormat.Html)
        {
            string html = await host.ExportHtmlAsync();
            await File.WriteAllTextAsync(temp, html, new UTF8Encoding(false));
        }
        else
        {
            PdfSettings pdf = AppState.Settings.Pdf;
            // A false result is turned into IOException so headless callers handle it like any
            // other write failure.
            if (!await host.ExportPdfAsync(temp, pdf, Path.GetFileNameWithoutExtension(documentPath)))
                throw new IOException(Loc.F("Export_PdfFailed", target));
        }
        // The previous file is kept as .bak before the move replaces it; a second export
        // overwrites that .bak.
        if (File.Exists(target))
            File.Copy(target, target + ".bak", overwrite: true);
        File.Move(temp, target, overwrite: true);
        return target;
    }

    /// <summary>
    /// Runs an export in a hidden window and returns the exit code, reporting through
    /// `<paramref name="report"/>`. The host is disposed before the application shuts down, so
    /// WebView2 never outlives its dispatcher.
    /// </summary>
    public static int RunHeadless(
        string documentPath, ExportFormat format, string? output, Action<string> report,
        string? profile = null)
    {
        // Explicit shutdown keeps the app alive when the hidden window closes, so shutdown happens
        // only in finally after the host is disposed.
        Application app = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Stays Error unless the export completes, so any caught error or early exit gives a nonzero
        // code.
        int exit = CliRunner.Error;
        app.Startup += async (_, _) =>
        {
            WebView2 web = new();
            // The window sits far off screen and is never activated, but it is still shown because
            // WebView2 needs a real window to render.
            Window window = new()
            {
                Width = 1100,
                Height = 900,
                Left = -20000,
                Top = -20000,
                ShowInTaskbar = false,
                ShowActivated = false,
                WindowStyle = WindowStyle.None,
                Content = web,
            };
            try
            {
                window.Show();
                PreviewHost host = new(web) { ProfileName = profile };
                // The using block ends before finally closes the window, so the host is disposed
                // while its dispatcher still runs.
                using (host)
                {
                    string written = await ExportAsync(host, documentPath, format, output);
                    report(written);
                    exit = CliRunner.Ok;
                }
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or TimeoutException or InvalidOperationException
                or WebView2RuntimeNotFoundException or System.Runtime.InteropServices.COMException)
            {
                CliRunner.ReportError(ex.Message);
            }
            finally
            {
                window.Close();
                app.Shutdown();
            }
        };
        app.Run();
        return exit;
    }
}
