namespace Pelmeto.MarkDownTools.Core.Settings;

/// <summary>Why a keyboard shortcut was not accepted.</summary>
public enum ShortcutProblem
{
    /// <summary>The shortcut is acceptable.</summary>
    None,
    /// <summary>The text is not a valid shortcut.</summary>
    Invalid,
    /// <summary>The shortcut needs a modifier key.</summary>
    NeedsModifier,
    /// <summary>The shortcut is reserved.</summary>
    Reserved
}
