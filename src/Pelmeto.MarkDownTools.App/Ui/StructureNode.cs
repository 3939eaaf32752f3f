using System.Collections.ObjectModel;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>
/// One node of the document structure – a heading, section or figure. <see cref="IsExpanded"/> holds the expansion state of the node in the structure tree.
/// </summary>
public sealed class StructureNode
{
    public StructureNode(string header, int? line = null, bool isWarning = false)
    {
        Header = header;
        Line = line;
        IsWarning = isWarning;
    }

    public string Header { get; }

    /// <summary>1-based source line, or <c>null</c> for a node that does not mark a position.</summary>
    public int? Line { get; }
    public bool IsWarning { get; }
    /// <summary>
    /// Children are added after construction while the tree is being built.
    /// </summary>
    public ObservableCollection<StructureNode> Children { get; } = [];

    /// <summary>
    /// Settable so the tree view can write the user's expansion back; nodes are rebuilt when the
    /// analysis changes, which resets it.
    /// </summary>
    public bool IsExpanded { get; set; }
}
