/*
 * UpdateCheck.Newer reads installer links from the product page HTML. It offers a download,
 * resolved against the page address, only when the version in the link is above the current one.
 */
using Pelmeto.MarkDownTools.Core.Updates;

namespace Pelmeto.MarkDownTools.Core.Tests;

/// <summary>The update check against the installer links on the product page.</summary>
public sealed class UpdateCheckTests
{
    [Fact]
    public void Newer_OffersAReleaseThatDiffersOnlyInTheRevision()
    {
        const string html = "<a href=\"NAF-MarkDown-1.2.3.5-x64.msi\">";

        // The versions differ only in the revision, 5 against 4, and that is enough to offer the
        // download.
        Assert.Equal(new Uri(UpdateCheck.ProductPage, "NAF-MarkDown-1.2.3.5-x64.msi"),
            UpdateCheck.Newer(html, UpdateCheck.ProductPage, new Version(1, 2, 3, 4))?.Download);
        // The same version gives null.
        Assert.Null(UpdateCheck.Newer(html, UpdateCheck.ProductPage, new Version(1, 2, 3, 5)));
    }
}
