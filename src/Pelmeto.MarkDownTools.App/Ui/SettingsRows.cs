using System.Windows;
using System.Windows.Controls;
using Pelmeto.MarkDownTools.App;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>
/// Simple record describing one selectable UI language.
/// </summary>
public sealed record LanguageOption(string Code, string Display);

/// <summary>
/// Row view-model for the templates list of the settings dialog.
/// </summary>
public sealed record TemplateRow(string Name, string Source, string Path);
