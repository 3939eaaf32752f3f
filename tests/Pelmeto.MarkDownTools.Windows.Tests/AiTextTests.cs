/*
 * Checks the AI helper layer through its public calls. It covers saving and reloading settings,
 * loading hand-edited or damaged settings files, storing an API key with an environment-variable
 * fallback, pulling code or Markdown out of model answers, building prompts with fenced context,
 * and Windows-style argument quoting. Each test inherits TempFolder, so every path from PathOf
 * lies in a fresh folder of its own.
 */
using Pelmeto.MarkDownTools.Windows.Ai;

namespace Pelmeto.MarkDownTools.Windows.Tests;

public sealed class AiTextTests : TempFolder
{
    [Fact]
    public void Settings_survive_save_and_load()
    {
        // The "sub" folder does not exist yet, so this test passes only if Save creates missing
        // directories.
        var path = PathOf("sub", "ai.json");
        var settings = AiSettings.CreateDefault();
        settings.LastInstance = "cli:Claude Code";
        // The second argument holds a space, so the round trip shows that arguments are kept as a
        // list and not rejoined and resplit.
        settings.CliAgents = [new() { Name = "Own", Command = "own", Arguments = ["-x", "a b"] }];
        settings.CloudServices.Add(new() { Name = "Mine", Provider = CloudProvider.Anthropic, Model = "claude-x", ApiKeyVariable = "MY_KEY" });
        settings.Save(path);

        var loaded = AiSettings.Load(path);

        Assert.Equal("cli:Claude Code", loaded.LastInstance);
        Assert.Equal(["-x", "a b"], loaded.CliAgents.Single().Arguments);
        // LocalServers is left at its defaults, so this also checks that default entries are
        // written and read back unchanged.
        Assert.Equal(settings.LocalServers.Select(s => s.Url), loaded.LocalServers.Select(s => s.Url));
        // Last is used because CloudServices may already hold entries from CreateDefault, and Add
        // appends after them.
        var mine = loaded.CloudServices.Last();
        Assert.Equal((CloudProvider.Anthropic, "claude-x", "MY_KEY"), (mine.Provider, mine.Model, mine.ApiKeyVariable));
    }

    [Fact]
    public void Settings_load_hand_edits_defaults_a_missing_file_and_refuse_a_broken_one()
    {
        // A missing file loads as the defaults instead of failing; the test compares agent
        // commands to show this.
        Assert.Equal(AiSettings.CreateDefault().CliAgents.Select(a => a.Command), AiSettings.Load(PathOf("none.json")).CliAgents.Select(a => a.Command));

        var edited = PathOf("edited.json");
        // The text has a comment, trailing commas and mixed-case property names, so Load must
        // accept all three.
        File.WriteAllText(edited, """
            { // my servers
              "LocalServers": [ { "name": "Box", "url": "http://box:8000/v1" }, ],
              "cloudServices": [ { "name": "C", "provider": "Anthropic", "model": "m" } ],
            }
            """);
        var loaded = AiSettings.Load(edited);
        Assert.Equal("http://box:8000/v1", loaded.LocalServers.Single().Url);
        Assert.Equal(CloudProvider.Anthropic, loaded.CloudServices.Single().Provider);

        var broken = PathOf("broken.json");
        File.WriteAllText(broken, "{ \"localServers\": [ ");
        // Truncated JSON must raise AiException, and its message must name the file.
        var error = Assert.Throws<AiException>(() => AiSettings.Load(broken));
        Assert.Contains(broken, error.Message);
        // "null" is valid JSON but gives no settings object, so it is refused as well.
        File.WriteAllText(broken, "null");
        Assert.Throws<AiException>(() => AiSettings.Load(broken));
    }

    [Fact]
    public void Api_key_is_stored_protected_and_an_unreadable_one_falls_back_to_the_variable()
    {
        // The variable name is unique to each run, so it cannot clash with a real variable or
        // another test run.
        var variable = "PMT_TEST_KEY_" + Guid.NewGuid().ToString("N");
        var path = PathOf("keys.json");
        // With $$ only double braces interpolate, so the single braces stay literal JSON.
        File.WriteAllText(path, $$"""{ "cloudServices": [ { "name": "C", "protectedApiKey": "AQID", "apiKeyVariable": "{{variable}}" } ] }""");
        var service = AiSettings.Load(path).CloudServices.Single();

        // The stored protected key cannot be read and the variable is not set yet, so no key
        // resolves.
        Assert.Null(service.ResolveApiKey("Tests"));
        Environment.SetEnvironmentVariable(variable, "from-variable");
        Assert.Equal("from-variable", service.ResolveApiKey("Tests"));

        // Storing a protected key is exercised only on Windows.
        if (OperatingSystem.IsWindows())
        {
            service.SetApiKey("stored", "Tests");
            Assert.DoesNotContain("stored", service.ProtectedApiKey);
            Assert.Equal("stored", service.ResolveApiKey("Tests"));
            // Another program name cannot read the key.
            Assert.Equal("from-variable", service.ResolveApiKey("Other"));
            // Passing null clears the stored key.
            service.SetApiKey(null, "Tests");
            Assert.Null(service.ProtectedApiKey);
        }
    }

    [Fact]
    public void ExtractCode_takes_the_preferred_language_else_the_first_block()
    {
        // The first block's info string has a trailing space and the second is capitalised, so
        // matching a preferred language must trim and ignore case.
        var answer = "Here:\r\n```python \r\nprint(1)\r\n```\r\nand\r\n```Markdown\r\n# T\r\n```\r\n";
        Assert.Equal("# T", AiPrompt.ExtractCode(answer, ["markdown", "md"]));
        // With no preferred language, the first block wins.
        Assert.Equal("print(1)", AiPrompt.ExtractCode(answer, []));
        // A truncated answer keeps its last, unterminated block.
        Assert.Equal("# A\nrest", AiPrompt.ExtractCode("```md\n# A\nrest", ["md"]));
        // An answer with no fence gives an empty string, not null.
        Assert.Equal("", AiPrompt.ExtractCode("No code, sorry.", ["md"]));
    }

    [Fact]
    public void Markdown_answer_is_unwrapped_only_when_it_is_one_whole_fence()
    {
        // The whole answer is one markdown fence with a nested cs fence, so it is unwrapped. CRLF
        // becomes LF and the inner fence is kept intact.
        Assert.Equal("# T\n\n```cs\nx\n```", AiMarkdown.Extract("```markdown\r\n# T\r\n\r\n```cs\r\nx\r\n```\r\n```\r\n"));
        // Text comes before the fence, so nothing is unwrapped; only surrounding whitespace and
        // the final newline are trimmed.
        Assert.Equal("Intro\n```md\n# T\n```", AiMarkdown.Extract("  Intro\n```md\n# T\n```\n"));
        // Line ends are converted to the given one, and trailing blank lines are dropped.
        Assert.Equal("a\r\nb", AiMarkdown.WithNewLines("a\nb\r\n\r\n", "\r\n"));
    }

    [Fact]
    public void Prompt_context_is_fenced_longer_than_its_own_fences()
    {
        var options = new AiOptions { AppName = "Tests", SettingsPath = PathOf("ai.json"), SystemPrompt = "S" };
        // With null context, the request is the system prompt from options plus the instruction
        // alone.
        Assert.Equal(new AiRequest("S", "Do it"), AiPrompt.Build(options, "Do it", null));
        var request = AiPrompt.Build(options, "Fix", "text\r\n````cs\r\nx\r\n````");
        // The context already holds a four-backtick fence, so the wrapper uses five. CRLF in the
        // context becomes LF.
        Assert.Equal("Fix\n\nContext:\n`````\ntext\n````cs\nx\n````\n`````", request.Prompt);
    }

    [Fact]
    public void Arguments_split_and_join_with_Windows_quoting()
    {
        // These cases cover Windows quoting rules: an empty argument, a trailing backslash inside
        // quotes, embedded quotes, and backslashes that are literal because no quote follows them.
        string[] arguments = ["exec", "-", "a b", "say \"hi\"", @"C:\dir\", @"C:\my dir\", "", @"x\\y"];
        Assert.Equal(arguments, AiSettingsEditing.SplitArguments(AiSettingsEditing.JoinArguments(arguments)));
        // A tab also separates arguments, \" gives a literal quote, and a\\b stays as typed
        // because no quote follows the backslashes.
        Assert.Equal(["-p", "two words", "x\"y", @"a\\b"], AiSettingsEditing.SplitArguments(@"  -p ""two words""	x\""y a\\b "));
    }
}
