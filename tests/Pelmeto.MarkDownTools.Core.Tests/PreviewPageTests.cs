/*
 * PreviewPage's HTML gets an extra script, which renders a sample Markdown text through
 * nafmd.render and nafmd.exportHtml and posts the results to /done. An HttpListener on a loopback
 * port serves the page together with the built Preview assets, and headless Chromium opens it. The
 * test waits on a TaskCompletionSource that the /done handler completes, then checks the rendered
 * DOM, the broken anchors and the exported HTML. BuiltPreviewFolder is also used by the emoji
 * tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Pelmeto.MarkDownTools.Core.Preview;
using Pelmeto.MarkDownTools.Core.Settings;

namespace Pelmeto.MarkDownTools.Core.Tests;

/// <summary>
/// The preview page that <see cref="PreviewPage"/> writes, served with the app's built Preview folder to
/// headless Chromium, as the app serves it to WebView2. Returns early (passes) without /usr/bin/chromium or
/// without a built app.
/// </summary>
public sealed class PreviewPageTests : TempFolderTest
{
    /// <summary>
    /// A fixed Linux path. Without it the test returns early.
    /// </summary>
    private const string Chromium = "/usr/bin/chromium";

    /// <summary>
    /// The text covers a heading with emphasis, a link to an existing anchor and one to a missing
    /// anchor, a table, a JavaScript block, a mermaid diagram, a formula and a :smile: emoji code.
    /// The heading "## Setup &amp; `use`" is expected to get the id setup--use, which the first
    /// link targets.
    /// </summary>
    private const string Markdown = "# Intro *here*\n\nSee [setup](#setup--use) and [gone](#nowhere).\n\n## Setup & `use`\n\n"
        + "| Name | Value |\n|---|---|\n| a | 1 |\n\n```js\nfunction add(a, b) { return a + b; }\n```\n\n"
        + "```mermaid\ngraph TD\n  A --> B\n```\n\nEuler: $e^{i\\pi} + 1 = 0$ :smile:\n";

    [Fact]
    public async Task Render_DrawsAnchorsTableCodeDiagramFormulaEmoji_AndExportsTheHtml()
    {
        var preview = BuiltPreviewFolder();
        if (!File.Exists(Chromium) || preview is null) return;

        // After the page's own start, render the text, export it, and post both back. The frame held
        // until then keeps the page loading, so Chromium does not close it before.
        var page = PreviewPage.Build(new ViewerSettings(), "Test").Replace("</body>", "<iframe src=\"/wait\" hidden></iframe>\n<script>\n"
            + "document.addEventListener('DOMContentLoaded', async function () {\n"
            + $"  var broken = await nafmd.render({JsonSerializer.Serialize(Markdown)});\n"
            + "  var html = await nafmd.exportHtml();\n"
            + "  var dom = document.getElementById('_html').outerHTML;\n"
            + "  fetch('/done', { method: 'POST', body: JSON.stringify({ broken: broken, html: html, dom: dom }) });\n"
            + "});\n</script>\n</body>");
        // Continuations run asynchronously, so TrySetResult in the /done handler does not run the
        // test's continuation or the waiting /wait handlers inline on that request's task.
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var listener = Serve(page, preview, done, out var address);

        // With --dump-dom, Chromium prints the DOM and exits once the page has loaded. The hidden
        // /wait frame holds the load open until the results have been posted.
        using var chromium = StartChromium(address + "doc/page.html");
        string posted;
        // The wait is capped at two minutes. Chromium then gets ten seconds to exit before its
        // whole process tree is killed.
        try { posted = await done.Task.WaitAsync(TimeSpan.FromMinutes(2)); }
        finally { if (!chromium.WaitForExit(10_000)) chromium.Kill(entireProcessTree: true); }

        using var json = JsonDocument.Parse(posted);
        var dom = json.RootElement.GetProperty("dom").GetString()!;
        // The h2 carries the expected id and starts with an anchor link back to itself.
        Assert.Matches("<h2 [^>]*id=\"setup--use\"[^>]*><a class=\"anchor\"[^>]*href=\"#setup--use\"", dom);
        Assert.Contains("<table", dom);
        // The code block was split into syntax highlighter token spans.
        Assert.Contains("<span class=\"token keyword\">function</span>", dom);
        // The mermaid block now contains a drawn SVG.
        Assert.Matches("<pre class=\"mermaid\"[^>]*><svg", dom);
        // MathJax output, meaning the formula was typeset.
        Assert.Contains("<mjx-container", dom);
        Assert.Contains("\U0001F604", dom);
        // render returns the anchors that match no heading. Only "nowhere" is expected.
        Assert.Equal(["nowhere"], json.RootElement.GetProperty("broken").EnumerateArray().Select(e => e.GetString()));
        var html = json.RootElement.GetProperty("html").GetString()!;
        // The export is a whole document with no external script or stylesheet references. The
        // typeset formula stays in it.
        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("<mjx-container", html);
        Assert.DoesNotContain("<script src=", html);
        Assert.DoesNotContain("<link", html);
    }

    /// <summary>The Preview folder of an app build, or null when the app has not been built.</summary>
    internal static string? BuiltPreviewFolder()
    {
        // Walks up from the test's output folder until it finds the folder that holds the solution
        // file.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "PelmetoMarkDownTools.sln"))) dir = dir.Parent;
        var bin = dir is null ? null : Path.Combine(dir.FullName, "src", "Pelmeto.MarkDownTools.App", "bin");
        // Takes the first Preview folder, at any depth under the app's bin folder, that contains
        // nafmd/preview.js. It gives null when there is no solution, no bin folder or no such
        // folder.
        return bin is null || !Directory.Exists(bin) ? null : Directory
            .EnumerateDirectories(bin, "Preview", SearchOption.AllDirectories)
            .FirstOrDefault(p => File.Exists(Path.Combine(p, "nafmd", "preview.js")));
    }

    /// <summary>Serves the page at /doc/page.html and the Preview folder under /__nafmd/, on a free loopback port.</summary>
    private static HttpListener Serve(string page, string preview, TaskCompletionSource<string> done, out string address)
    {
        // Binding to port 0 lets the system pick a free port. The probe is stopped at once so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        // Every request is answered on its own task, so a /wait request that blocks does not hold
        // up the asset requests.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => Answer(context, page, preview, done));
            }
        });
        return listener;
    }

    private static async Task Answer(HttpListenerContext context, string page, string preview, TaskCompletionSource<string> done)
    {
        var path = context.Request.Url!.AbsolutePath;
        // Strips the asset prefix and unescapes the rest to get a file path under the Preview
        // folder. This is used only when the path starts with that prefix.
        var file = Path.Combine(preview, Uri.UnescapeDataString(path.Replace(PreviewPaths.AssetPrefix, string.Empty)));
        byte[]? body = null;
        // /done and /wait leave body null, so once done has a result they are answered with 404.
        if (path == "/doc/page.html") body = Encoding.UTF8.GetBytes(page);
        else if (path.StartsWith(PreviewPaths.AssetPrefix) && File.Exists(file)) body = await File.ReadAllBytesAsync(file);
        else if (path == "/done") done.TrySetResult(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
        else if (path == "/wait") await done.Task;
        try
        {
            context.Response.StatusCode = body is null ? 404 : 200;
            // The content type comes from the path alone, even for a 404.
            context.Response.ContentType = PreviewPaths.ContentType(path);
            if (body is not null) await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The browser went away; nothing to answer.
        }
    }

    private Process StartChromium(string url)
    {
        var start = new ProcessStartInfo(Chromium) { RedirectStandardOutput = true, RedirectStandardError = true };
        // The profile folder lies inside the test's temp folder, so it is deleted along with Root.
        foreach (var arg in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
            "--disable-background-networking", "--disable-component-update", "--disable-sync",
            "--user-data-dir=" + At("chromium"), "--dump-dom", url })
            start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        // Empty handlers with asynchronous reads drain both redirected streams, so Chromium is not
        // blocked on a full pipe while it writes the DOM.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }
}
