namespace Pelmeto.MarkDownTools.Core.Snippets;

/// <summary>Mermaid diagram starter kit.</summary>
/// <param name="Id">Key within the list, e.g. "flowchart".</param>
/// <param name="Name">Display name.</param>
public sealed record MermaidDiagram(string Id, string Name, string Skeleton, string Sample);
