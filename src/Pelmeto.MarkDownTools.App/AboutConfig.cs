/*
 * Builds the one static description of the app that the About display reads: product name and
 * summary, product page, first year, the app's assembly, and the third-party components with their
 * licence identifiers. LicenseState holds a delegate to ActivationGate.Summary, so the licence
 * text is fetched each time it is invoked. Warning 1591, which reports public members without XML
 * documentation, is turned off for this class and restored at the end.
 */
#pragma warning disable 1591

namespace Pelmeto.MarkDownTools.App {
    public static class AboutConfig {
        
        /// <summary>
        /// ProductPage copies UpdateCheck.ProductPage's AbsoluteUri once, when this static field is
        /// initialized. A later change to that URI does not reach this object.
        /// </summary>
        public static readonly global::Zenmetra.About.AppAbout About = new global::Zenmetra.About.AppAbout() {Product = "ZENMETRA MarkDown", Description = "Windows app for ZENMETRA Markdown documents: editor with live preview, numbered headings, tables of contents and figures, SavePoints, HTML/PDF export and Explorer, Edge and Notepad++ integration.", ProductPage = Pelmeto.MarkDownTools.Core.Updates.UpdateCheck.ProductPage.AbsoluteUri, FirstYear = 2026, Assembly = typeof(AboutConfig).Assembly, LicenseState = new global::System.Func<string>(global::Pelmeto.MarkDownTools.App.Licensing.ActivationGate.Summary), ThirdParties = new global::Zenmetra.About.ThirdParty[] {
                    new global::Zenmetra.About.ThirdParty("Microsoft .NET, WPF", "MIT"), 
                    new global::Zenmetra.About.ThirdParty("Microsoft.Web.WebView2", "BSD-3-Clause"), 
                    new global::Zenmetra.About.ThirdParty("AvalonEdit", "MIT"), 
                    new global::Zenmetra.About.ThirdParty("CommunityToolkit.Mvvm", "MIT"), 
                    new global::Zenmetra.About.ThirdParty("BouncyCastle.Cryptography", "MIT"), 
                    new global::Zenmetra.About.ThirdParty("Markdown Viewer 5.3 (markdown-it, Prism, Mermaid, Panzoom, GitHub Markdown CSS)", "MIT"), 
                    new global::Zenmetra.About.ThirdParty("github-slugger", "ISC"), 
                    new global::Zenmetra.About.ThirdParty("MathJax 3.2", "Apache-2.0"), 
                    new global::Zenmetra.About.ThirdParty("Anthropic C# SDK", "Apache-2.0"), 
                    new global::Zenmetra.About.ThirdParty("Microsoft.Extensions.AI.Abstractions, System.Net.ServerSentEvents", "MIT"), 
                    new global::Zenmetra.About.ThirdParty("System.Security.Cryptography.ProtectedData", "MIT"),
                }};
    }
}
#pragma warning restore 1591
