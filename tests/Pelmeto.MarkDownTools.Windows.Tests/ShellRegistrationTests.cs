/*
 * Checks the protocol entries in the shell registration. There must be exactly two, the editor
 * scheme and then the app scheme. Each must launch the exe with the link after --uri, be
 * recognised by IsOwnCommand, and yield links that parse back to their scheme and a Windows path.
 */
using Pelmeto.MarkDownTools.Core.Preview;
using Pelmeto.MarkDownTools.Windows.Integration;

namespace Pelmeto.MarkDownTools.Windows.Tests;

public sealed class ShellRegistrationTests
{
    private const string Exe = @"C:\P F\ZenmetraMarkDownTools.exe";

    [Fact]
    public void Registered_links_reach_the_app_with_the_scheme_it_handles_and_the_file_path()
    {
        var protocols = ShellRegistration.Entries.Where(e => e.IsProtocol).ToList();

        Assert.Equal([ProtocolLinks.EditorScheme, ProtocolLinks.AppScheme], protocols.Select(e => e.Id));
        foreach (var entry in protocols)
        {
            // Windows puts the link in for %1: the app gets "--uri <link>".
            Assert.Equal($"\"{Exe}\" --uri \"%1\"", entry.Command(Exe));
            Assert.True(ShellRegistration.IsOwnCommand(entry.Command(Exe)));
            var link = entry.Id + "://open/C:/My%20Docs/A.md";
            Assert.Equal(entry.Id, ProtocolLinks.Scheme(link));
            // %20 is decoded and the link's forward slashes become backslashes.
            Assert.Equal(@"C:\My Docs\A.md", ProtocolLinks.PathOf(link));
        }
        // The same arguments with another exe are not recognised as the app's own command.
        Assert.False(ShellRegistration.IsOwnCommand(@"""C:\Other\editor.exe"" --uri ""%1"""));
    }
}
