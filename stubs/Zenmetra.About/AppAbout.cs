// Stand-in for the maker's about library (Zenmetra.About): the product facts an app declares, its help
// links and third-party notices, and the about text built from them. Written from the app's calls.
using System.Reflection;
using System.Text;

namespace Zenmetra.About;

/// <summary>A third-party component and its licence.</summary>
public sealed record ThirdParty(string Name, string License);

/// <summary>What the about text says about an app.</summary>
public sealed class AppAbout
{
    public string Product { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    /// <summary>The product's web page; help links are resolved against it.</summary>
    public string ProductPage { get; init; } = string.Empty;

    public int FirstYear { get; init; }

    /// <summary>The app's assembly, for its version.</summary>
    public Assembly? Assembly { get; init; }

    /// <summary>One line on the licence state, asked for each time the text is built.</summary>
    public Func<string>? LicenseState { get; init; }

    public ThirdParty[] ThirdParties { get; init; } = [];

    /// <summary>The version without build metadata ("1.4.0+abc" gives "1.4.0").</summary>
    public string Version =>
        Assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? Assembly?.GetName().Version?.ToString() ?? "?";

    /// <summary>
    /// The address behind a help-link key: no key gives the product page, an absolute address stays as
    /// it is, any other key is a page below the product page. Null when there is no product page to
    /// resolve against.
    /// </summary>
    public string? Link(string? key)
    {
        if (Uri.TryCreate(key, UriKind.Absolute, out var absolute)) return absolute.AbsoluteUri;
        if (!Uri.TryCreate(ProductPage, UriKind.Absolute, out var page)) return null;
        return string.IsNullOrWhiteSpace(key) ? page.AbsoluteUri : new Uri(page, key.Trim().TrimStart('/')).AbsoluteUri;
    }

    /// <summary>The about text: product and version, description, copyright years, licence state, third parties.</summary>
    public override string ToString()
    {
        var text = new StringBuilder();
        text.AppendLine($"{Product} {Version}");
        if (Description.Length > 0) text.AppendLine().AppendLine(Description);
        var year = DateTime.Now.Year;
        text.AppendLine().AppendLine(FirstYear > 0 && FirstYear < year ? $"© {FirstYear}–{year}" : $"© {Math.Max(FirstYear, year)}");
        if (ProductPage.Length > 0) text.AppendLine(ProductPage);
        if (LicenseState is not null) text.AppendLine().AppendLine(LicenseState());
        if (ThirdParties.Length > 0)
        {
            text.AppendLine();
            foreach (var party in ThirdParties) text.AppendLine($"{party.Name} ({party.License})");
        }
        return text.ToString().TrimEnd();
    }
}
