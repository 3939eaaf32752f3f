using Pelmeto.MarkDownTools.Core.Documents;

namespace Pelmeto.MarkDownTools.Core.Creation;

/// <summary>Which course document to create.</summary>
public enum DocumentKind
{
    /// <summary>The shared document library.</summary>
    Common,

    /// <summary>The code library that opens scripts of earlier days.</summary>
    Codelib,

    /// <summary>The learner's guided practice document.</summary>
    Practice,

    /// <summary>The answer key.</summary>
    Solution,

    /// <summary>An empty document, made without a template.</summary>
    Empty,

    /// <summary>The plain Markdown document: <see cref="Common"/> under another name.</summary>
    Markdown = Common
}
