using System;
using System.Net;
using System.Text.RegularExpressions;

namespace Pelmeto.MarkDownTools.Core.Updates
{
    public static partial class UpdateCheck
    {
        // Download page to poll.
        public static readonly Uri ProductPage = new("https://vendor.example/software/naf-markdown/");

        // href="…/NAF-MarkDown[-Tools]-<ver>[-EVAL]-x64.msi".
        [GeneratedRegex(@"href\s*=\s*[""'](?<url>[^""']*?NAF-MarkDown(?:-Tools)?-(?<version>\d+(?:\.\d+){1,3})(?:-EVAL)?-x64\.msi)[""']",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex MsiLink();

        /// <summary>The release with the highest version advertised in <paramref name="html"/>, or <c>null</c>.</summary>
        public static UpdateInfo? Newest(string html, Uri page)
        {
            UpdateInfo? best = null;
            foreach (Match m in MsiLink().Matches(html))
            {
                // A link is skipped when its version does not parse, its href cannot be resolved
                // against the page, or it does not resolve to https.
                if (!Version.TryParse(m.Groups["version"].Value, out Version? v) ||
                    !Uri.TryCreate(page, WebUtility.HtmlDecode(m.Groups["url"].Value), out Uri? url) ||
                    url.Scheme != Uri.UriSchemeHttps)
                    continue;

                // Both sides are normalized so 2.1 and 2.1.0 compare equal; on a tie the first
                // link on the page is kept.
                if (best == null || Normalize(v) > Normalize(best.Version))
                    best = new UpdateInfo(Normalize(v), url);
            }
            // Null when the page has no usable installer link.
            return best;
        }

        /// <summary>The newest release on the page if it is strictly newer than <paramref name="installed"/>, else <c>null</c>.</summary>
        public static UpdateInfo? Newer(string html, Uri page, Version installed)
        {
            UpdateInfo? newest = Newest(html, page);
            // The installed version is normalized like the page versions, so 1.9 installed against
            // 1.9.0 offered gives null.
            return newest != null && newest.Version > Normalize(installed) ? newest : null;
        }

        // 1.9 and 1.9.0 are the same release: pad the unspecified components with 0 for like-for-like comparisons.
        public static Version Normalize(Version v) => new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}
