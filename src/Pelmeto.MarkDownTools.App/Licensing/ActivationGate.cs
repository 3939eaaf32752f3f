using System.Diagnostics;
using System.IO;
using System.Net.Http;
using LicenseServer;
using Pelmeto.MarkDownTools.App.Setup;
using Pelmeto.MarkDownTools.App.Ui;

namespace Pelmeto.MarkDownTools.App.Licensing;

/// <summary>
/// The licence check: the product runs when an activation that the licence server granted for this
/// machine is stored and has not expired. Activations come only from the server, through the licence
/// dialog, and are renewed while the window runs.
/// </summary>
public static class ActivationGate
{
    private static readonly TimeSpan RenewInterval = TimeSpan.FromHours(12);

    private static string _store = string.Empty;

    private static string Machine => Environment.MachineName;

    /// <summary>Sets where the activation is stored; cheap, no window, no network.</summary>
    public static void Configure() =>
        _store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Pelmeto", "MarkDownTools", "activation.dat");

    /// <summary>Null when licensed; otherwise the notice telling why not. Offline.</summary>
    public static string? CheckOffline()
    {
        if (Grant() is not { } grant)
            return Loc.T("Activation_Missing");
        return grant.Expires < DateTimeOffset.Now ? Loc.F("Activation_Expired", grant.Expires.LocalDateTime) : null;
    }

    /// <summary>One line on the licence state, for the about text and the licence dialog.</summary>
    public static string Summary() =>
        CheckOffline() ?? Loc.F("Activation_Active", Grant()!.Licensee, Grant()!.Expires.LocalDateTime);

    /// <summary>Opens the licence dialog in a process of its own (the exe with <c>--license</c>).</summary>
    public static void StartActivationDialog() =>
        Process.Start(new ProcessStartInfo(SetupService.Exe, "--license") { UseShellExecute = false })?.Dispose();

    /// <summary>
    /// Whether the window may start: an expired activation is renewed first, and the licence dialog opens
    /// when still unlicensed, or always with <paramref name="showDialog"/>.
    /// </summary>
    public static async Task<bool> EnsureLicensedAsync(bool showDialog)
    {
        if (CheckOffline() is not null)
            await RenewAsync();
        if (!showDialog && CheckOffline() is null)
            return true;
        new LicenseWindow().ShowDialog();
        return CheckOffline() is null;
    }

    /// <summary>Renews the stored activation now and then while the window runs; ends when none is stored.</summary>
    public static async Task RenewLoopAsync()
    {
        while (File.Exists(_store))
        {
            await Task.Delay(RenewInterval);
            await RenewAsync();
        }
    }

    /// <summary>Activates this machine with a licence key; null when done, else why not.</summary>
    internal static async Task<string?> ActivateAsync(string licenseKey)
    {
        var answer = await LicenseClient.ActivateAsync(licenseKey, Machine);
        return Keep(answer) ? null : Loc.F("License_Refused", answer.Message);
    }

    /// <summary>Asks the server to renew the stored activation; an unreachable server is tried again later.</summary>
    private static async Task RenewAsync()
    {
        if (Stored() is not { } activation)
            return;
        try
        {
            Keep(await LicenseClient.RenewAsync(activation, Machine));
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or TaskCanceledException)
        {
            // Offline: the stored activation stays in force until it expires.
        }
    }

    /// <summary>Stores an activation the server granted and that holds for this machine.</summary>
    private static bool Keep(LicenseAnswer answer)
    {
        if (!answer.Granted || answer.Activation is null || LicenseClient.Verify(answer.Activation, Machine) is null)
            return false;
        Directory.CreateDirectory(Path.GetDirectoryName(_store)!);
        File.WriteAllText(_store, answer.Activation);
        return true;
    }

    private static LicenseGrant? Grant() => Stored() is { } activation ? LicenseClient.Verify(activation, Machine) : null;

    private static string? Stored()
    {
        try
        {
            return File.Exists(_store) ? File.ReadAllText(_store) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
