/*
 * Three ascending severity levels for a setup check's result.
 */
namespace Pelmeto.MarkDownTools.App.Setup;

public enum CheckLevel
{
    /// <summary>
    /// Zero, so an unassigned level reads as Ok.
    /// </summary>
    Ok,
    Warning,
    Error
}
