using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Pelmeto.MarkDownTools.App.Preview;
using Pelmeto.MarkDownTools.Core.Figures;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>
/// The embedded draw.io editor, one file at a time, <c>embed.diagrams.net</c> in a WebView2 - the same control the
/// preview uses, so there is nothing extra to install. Saving writes the diagram's XML source and then a PNG
/// rendering of it beside the file, the rendering keeping the source embedded. One message protocol drives both uses:
/// a modal session over a file the window writes itself, and a render-only session that runs unattended.
/// </summary>
public sealed class DrawIoWindow : Window
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

    private readonly string _path;
    private readonly bool _renderOnly;
    private readonly WebView2 _view = new();
    private readonly TextBlock _status = new();
    private readonly DispatcherTimer _startTimer;
    private readonly HashSet<string> _backedUp = [];
    private bool _started;
    private bool _dirty;
    private bool _closeAfterExport;
    private bool _forceClose;

    public DrawIoWindow(string diagramPath, bool renderOnly)
    {
        _path = diagramPath;
        _renderOnly = renderOnly;

        Title = Loc.F(renderOnly ? "DrawIo_RenderTitle" : "DrawIo_Title", Path.GetFileName(diagramPath));
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var work = SystemParameters.WorkArea;
        Width = renderOnly ? 480 : work.Width * 0.85;
        Height = renderOnly ? 200 : work.Height * 0.85;

        var stack = new Grid();
        stack.Children.Add(_view);
        _status.Text = Loc.T("DrawIo_Loading");
        stack.Children.Add(_status);
        Content = stack;
        _view.Visibility = Visibility.Hidden;

        _startTimer = new DispatcherTimer { Interval = StartTimeout };
        // Fires once; if init arrived first, _started is already true and the tick does nothing.
        _startTimer.Tick += (_, _) => { _startTimer.Stop(); if (!_started) Fail(Loc.T("DrawIo_NoConnection")); };

        Loaded += async (_, _) => await StartAsync();
        Closing += OnClosing;
    }

    /// <summary>What the session produced; read after the modal window closes.</summary>
    public DiagramResult Result { get; private set; } = new(false, null);

    /// <summary>A message to report instead of the normal flow, when the window closed in failure.</summary>
    public string? Error { get; private set; }

    /// <summary>True once the editor itself is on screen, as against the loading or error panel.</summary>
    public bool IsEditorReady => _view.Visibility == Visibility.Visible;

    private async Task StartAsync()
    {
        try
        {
            Directory.CreateDirectory(PreviewHost.UserDataFolder);
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: PreviewHost.UserDataFolder)
                .ConfigureAwait(true);
            await _view.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
            var core = _view.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.WebMessageReceived += OnMessage;
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                // Only https links leave the window, opened in the default browser; every other
                // popup is swallowed.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
                    {
                        UseShellExecute = true,
                    });
            };

            // The timer starts only once navigation is about to happen, so runtime creation time
            // is not counted against the 30 seconds.
            _startTimer.Start();
            core.NavigateToString(HostPage(DrawIoFiles.EmbedUrl(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)));
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or InvalidOperationException or IOException)
        {
            Fail(Loc.F("DrawIo_Failed", ex.Message));
        }
    }

    // The page itself blocks cross-origin framing, so the editor is loaded in an iframe and the wrapper forwards
    // messages both ways. The sender is checked on every message, and the only reply is back to that window.
    internal static string HostPage(Uri embed) =>
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>"
        + "html,body,iframe{margin:0;padding:0;border:0;width:100%;height:100%;overflow:hidden;display:block}"
        + "</style></head><body>"
        + "<iframe id=\"f\" src=\"" + embed.AbsoluteUri + "\" allow=\"clipboard-read; clipboard-write\"></iframe>"
        + "<script>"
        + "var f = document.getElementById('f');"
        + "window.addEventListener('message', function (e) { if (e.source === f.contentWindow && e.origin === '" + DrawIoFiles.EmbedOrigin + "' && typeof e.data === 'string') window.chrome.webview.postMessage(e.data); });"
        + "window.chrome.webview.addEventListener('message', function (e) { f.contentWindow.postMessage(e.data, '" + DrawIoFiles.EmbedOrigin + "'); });"
        + "</script></body></html>";

    private void Send(JsonObject message) =>
        _view.CoreWebView2?.PostWebMessageAsString(message.ToJsonString());

    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e) =>
        Receive(e.TryGetWebMessageAsString());

    /// <summary>One message from the editor, already unwrapped from its host; public so the protocol runs headless.</summary>
    public void Receive(string json)
    {
        JsonNode? message;
        try { message = JsonNode.Parse(json); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException) { return; }

        // A message without an event, or with one not listed, is ignored, as is unparsable JSON.
        switch ((string?)message?["event"])
        {
            case "init":
                // Marking the start before loading stops the timeout from failing a session that
                // is already talking.
                _started = true;
                _startTimer.Stop();
                // A missing file loads as an empty diagram; the first save then creates it, with
                // no backup since nothing existed.
                var xml = File.Exists(_path) ? File.ReadAllText(_path) : string.Empty;
                Send(new JsonObject
                {
                    ["action"] = "load",
                    ["xml"] = xml,
                    ["autosave"] = 1,
                    ["title"] = Path.GetFileName(_path),
                });
                break;
            case "load":
                // Render-only sessions never show the editor; they export as soon as the diagram
                // is in, then close from the export reply.
                if (_renderOnly) Export();
                else { _status.Visibility = Visibility.Collapsed; _view.Visibility = Visibility.Visible; }
                break;
            case "autosave":
                _dirty = true;
                break;
            case "save":
                var savedXml = (string?)message["xml"];
                // A save without XML is dropped, leaving the file, dirty flag and result
                // untouched.
                if (savedXml is null) break;
                Write(_path, Encoding.UTF8.GetBytes(savedXml));
                Result = Result with { Saved = true };
                _dirty = false;
                // A save with exit set closes only after the PNG is written, so the window never
                // closes holding a stale rendering.
                _closeAfterExport = (bool?)message["exit"] ?? false;
                // Every save is followed by an export, so the PNG always tracks the source just
                // written.
                Export();
                break;
            case "export":
                var bytes = DrawIoFiles.PngFromDataUrl((string?)message["data"]);
                if (bytes is not null)
                {
                    var png = DrawIoFiles.PngPath(_path);
                    Write(png, bytes);
                    Result = Result with { PngPath = png };
                    Send(new JsonObject
                    {
                        ["action"] = "status",
                        ["message"] = Loc.F("DrawIo_SavedStatus", Path.GetFileName(png)),
                        ["modified"] = false,
                    });
                    // Closing is forced here because autosave may have set the dirty flag, and the
                    // discard prompt must not appear after a write.
                    if (_renderOnly || _closeAfterExport) { _forceClose = true; Close(); }
                }
                else Fail(Loc.T("DrawIo_ExportFailed"));
                break;
            case "exit":
                Close();
                break;
        }
    }

    // "xmlpng" keeps the source in the rendering as a metadata chunk, so the PNG can be imported back as a diagram.
    private void Export() => Send(new JsonObject
    {
        ["action"] = "export",
        ["format"] = "xmlpng",
        ["spinKey"] = "export",
        ["scale"] = 1,
        ["border"] = 10,
    });

    private void Write(string path, byte[] bytes)
    {
        // One backup per file per session, the first time this window rewrites it - never on every keystroke's save.
        if (File.Exists(path) && _backedUp.Add(path))
            File.Copy(path, path + ".bak", overwrite: true);
        // GetDirectoryName is null only for a root path, which a figure file never is here.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    private void Fail(string message)
    {
        Error = message;
        // Render-only sessions have no one to read the panel, so the failure closes the window and
        // the caller reads Error.
        if (_renderOnly) { _forceClose = true; Close(); return; }
        _view.Visibility = Visibility.Hidden;
        _status.Visibility = Visibility.Visible;
        _status.Text = message;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // No is the default button, so pressing Enter keeps unsaved edits rather than discarding
        // them.
        if (!_forceClose && _dirty && MessageBox.Show(this, Loc.T("DrawIo_Discard"), Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        _startTimer.Stop();
        // Disposal runs only once the close is no longer cancelled, since a cancelled close keeps
        // the editor in use.
        _view.Dispose();
    }
}
