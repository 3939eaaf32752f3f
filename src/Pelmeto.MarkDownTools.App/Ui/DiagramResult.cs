namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>What the editor did with a figure (<see cref="DrawIoWindow.Result"/>): whether the file was written, and the rendering it produced.</summary>
public sealed record DiagramResult(bool Saved, string? PngPath);
