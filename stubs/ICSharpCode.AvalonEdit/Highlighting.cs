// Stand-in for AvalonEdit's highlighting registry (ICSharpCode.AvalonEdit.Highlighting): named
// definitions without colouring rules. Only the members the app uses.
namespace ICSharpCode.AvalonEdit.Highlighting;

/// <summary>A syntax highlighting definition.</summary>
public interface IHighlightingDefinition
{
    string Name { get; }
}

/// <summary>The known highlighting definitions, by name.</summary>
public sealed class HighlightingManager
{
    private readonly Dictionary<string, IHighlightingDefinition> _definitions = new(StringComparer.OrdinalIgnoreCase);

    private HighlightingManager()
    {
        foreach (var name in new[] { "MarkDown", "CSS", "HTML", "XML", "JavaScript", "Json", "C#", "PowerShell", "Python" })
            _definitions[name] = new Definition(name);
    }

    public static HighlightingManager Instance { get; } = new();

    /// <summary>The definition of that name, or null when there is none.</summary>
    public IHighlightingDefinition? GetDefinition(string name) => _definitions.GetValueOrDefault(name);

    private sealed record Definition(string Name) : IHighlightingDefinition;
}
