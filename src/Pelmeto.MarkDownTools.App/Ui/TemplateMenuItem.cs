using Pelmeto.MarkDownTools.Core.Creation;
using Pelmeto.MarkDownTools.Core.Settings;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>One entry of the "New" menu: a template, and the document kind when it is one of the preset type
/// templates.</summary>
public sealed class TemplateMenuItem(TemplateInfo info)
{
    public TemplateInfo Info { get; } = info;

    /// <summary>The kind whose own dialog creates the document; null for any other template.</summary>
    public DocumentKind? Kind { get; } = Array.FindIndex(TemplateLocator.TypeTemplateNames,
            n => n.Equals(info.Name, StringComparison.OrdinalIgnoreCase)) switch
        {
            0 => DocumentKind.Common,
            1 => DocumentKind.Codelib,
            2 => DocumentKind.Practice,
            3 => DocumentKind.Solution,
            _ => null,
        };

    /// <summary>The kind's name, or the template's display name.</summary>
    public string Name => Kind is { } kind ? Loc.T("Kind_" + kind) : TemplateLocator.DisplayName(Info.Name);
}
