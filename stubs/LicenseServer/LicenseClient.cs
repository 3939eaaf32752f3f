// Stand-in for the licence server and the client side of its protocol. It refuses every activation
// and renewal, and it vouches for no stored activation: with it the product stays unlicensed.
namespace LicenseServer;

/// <summary>What a stored activation grants: to whom, and until when.</summary>
public sealed record LicenseGrant(string Licensee, DateTimeOffset Expires);

/// <summary>The server's answer: an activation to store when granted, else the reason for refusing.</summary>
public sealed record LicenseAnswer(bool Granted, string? Activation, string Message);

/// <summary>Talks to the licence server.</summary>
public static class LicenseClient
{
    private const string Refusal = "The licence server stand-in refuses every activation and renewal.";

    /// <summary>Asks the server to activate this machine with a licence key.</summary>
    public static Task<LicenseAnswer> ActivateAsync(string licenseKey, string machine, CancellationToken cancel = default)
    {
        cancel.ThrowIfCancellationRequested();
        return Task.FromResult(new LicenseAnswer(false, null, Refusal));
    }

    /// <summary>Asks the server to renew a stored activation.</summary>
    public static Task<LicenseAnswer> RenewAsync(string activation, string machine, CancellationToken cancel = default)
    {
        cancel.ThrowIfCancellationRequested();
        return Task.FromResult(new LicenseAnswer(false, null, Refusal));
    }

    /// <summary>
    /// What a stored activation grants on this machine, checked offline, or null when the server did not
    /// issue it. The stand-in issues none, so it vouches for none.
    /// </summary>
    public static LicenseGrant? Verify(string activation, string machine) => null;
}
