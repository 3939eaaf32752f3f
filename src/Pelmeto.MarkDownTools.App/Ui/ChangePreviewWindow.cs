/*
 * Builds a modal WPF dialog in code that lists changed files and shows a line diff of the selected
 * one. The static Show constructs the window. The window has a file list on the left (only for
 * several files or checkable lists), a bottom bar with messages and buttons, and a diff ListView
 * bound to _rows. Each selection change rebuilds _rows from LineDiff hunks. After OK, the same
 * PreviewFile instances passed in are returned, filtered by their Selected flag when selectable.
 * PreviewFiles.From turns a DocumentEdit into a PreviewFile.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Pelmeto.MarkDownTools.Core.Operations;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.App.Ui;

/// One file in a change preview.
public sealed class PreviewFile(string path, string oldText, string newText, string? info = null) : INotifyPropertyChanged
{
    /// <summary>
    /// Starts true, so every file is checked until the user unchecks it.
    /// </summary>
    private bool _selected = true;
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Path { get; } = path;
    public string OldText { get; } = oldText;
    public string NewText { get; } = newText;
    /// <summary>
    /// For example, a path ending in "a.md" with Info "moved" shows "a.md  (moved)".
    /// </summary>
    public string Display => System.IO.Path.GetFileName(Path) + (Info == null ? string.Empty : "  (" + Info + ")");
    public string? Info { get; } = info;

    public bool Selected
    {
        get => _selected;
        // The event is raised on every set, so the two-way checkbox binding stays in sync with the
        // value.
        set { _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); }
    }
}

/// <summary>
/// One diff line for display; a number is an empty string where that side has no line.
/// </summary>
public sealed record DiffRow(string OldNo, string NewNo, string Marker, string Text, Brush Background);

/// Shows one or more file changes as line diffs before they are applied.
public sealed class ChangePreviewWindow : Window
{
    /// <summary>
    /// Frozen brushes can be shared in static fields by all rows and windows.
    /// </summary>
    private static readonly Brush AddedBrush = Frozen(Color.FromRgb(0xE6, 0xF4, 0xEA));
    private static readonly Brush RemovedBrush = Frozen(Color.FromRgb(0xFD, 0xE8, 0xE8));
    private static readonly Brush GapBrush = Frozen(Color.FromRgb(0xEE, 0xF2, 0xF7));

    // the list holds the single PreviewFile instances whose Selected state the caller reads back after OK – never replace this collection
    private readonly IReadOnlyList<PreviewFile> _files;
    /// <summary>
    /// An ObservableCollection lets the ListView follow each Clear and refill done in Show.
    /// </summary>
    private readonly ObservableCollection<DiffRow> _rows = [];

    private ChangePreviewWindow(string title, IReadOnlyList<PreviewFile> files, IReadOnlyList<string> messages, bool selectable, bool readOnly, string? okText)
    {
        _files = files;
        Title = title + " – " + Loc.T("AppTitle");
        Width = 1100; Height = 720; WindowFit.Apply(this);
        ShowInTaskbar = false;

        var root = new DockPanel { Margin = new Thickness(10) };
        var bar = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(bar, Dock.Bottom);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(buttons, Dock.Right);
        // A read-only dialog gets only a Close button. IsCancel lets Escape close any variant.
        if (!readOnly)
        {
            var ok = new Button { Content = okText ?? Loc.T("Preview_Apply"), MinWidth = 110, IsDefault = true, Margin = new Thickness(8, 0, 8, 0) };
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            ok.Click += (_, _) => DialogResult = true;
            ok.IsEnabled = files.Any(f => f.OldText != f.NewText) || okText != null; // a custom OK action may apply although no text has changed
            buttons.Children.Add(ok);
        }
        var close = new Button { Content = readOnly ? Loc.T("Button_Close") : Loc.T("Button_Cancel"), MinWidth = 90, IsCancel = true };
        buttons.Children.Add(close);
        bar.Children.Add(buttons);
        // The message box collapses when there are no messages, and it scrolls beyond 110 pixels.
        var info = new TextBox
        {
            Text = string.Join(Environment.NewLine, messages), IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            MaxHeight = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Visibility = messages.Count == 0 ? Visibility.Collapsed : Visibility.Visible
        };
        bar.Children.Add(info);
        root.Children.Add(bar);

        var list = new ListBox { Width = 300, Margin = new Thickness(0, 0, 8, 0) };
        DockPanel.SetDock(list, Dock.Left);
        list.ItemsSource = files;
        list.ItemTemplate = FileTemplate(selectable);
        list.SelectionChanged += (_, _) => Show(list.SelectedItem as PreviewFile);
        // A single non-checkable file hides the list; the diff is then driven only by the direct
        // Show call below.
        if (files.Count > 1 || selectable)
            root.Children.Add(list);

        // A monospace font keeps the text columns aligned, and virtualization keeps long diffs
        // from creating a container per row.
        var diff = new ListView { FontFamily = new FontFamily("Consolas"), ItemsSource = _rows };
        VirtualizingPanel.SetIsVirtualizing(diff, true);
        var grid = new GridView();
        // the marker column uses no header text: a long header would not fit the narrow column and grows the row height
        grid.Columns.Add(new GridViewColumn { Header = Loc.T("Preview_Old"), Width = 50, DisplayMemberBinding = new Binding(nameof(DiffRow.OldNo)) });
        grid.Columns.Add(new GridViewColumn { Header = Loc.T("Preview_New"), Width = 50, DisplayMemberBinding = new Binding(nameof(DiffRow.NewNo)) });
        grid.Columns.Add(new GridViewColumn { Header = string.Empty, Width = 22, DisplayMemberBinding = new Binding(nameof(DiffRow.Marker)) });
        // The text column is very wide so long lines are not cut and can be scrolled horizontally.
        grid.Columns.Add(new GridViewColumn { Header = Loc.T("Preview_Text"), Width = 2000, DisplayMemberBinding = new Binding(nameof(DiffRow.Text)) });
        diff.View = grid;
        var rowStyle = new Style(typeof(ListViewItem));
        // Each row takes its background from DiffRow.Background, so the row color comes from the
        // data.
        rowStyle.Setters.Add(new Setter(BackgroundProperty, new Binding(nameof(DiffRow.Background))));
        rowStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
        diff.ItemContainerStyle = rowStyle;
        root.Children.Add(diff);

        Content = root;
        // Show is also called directly because the list may not be in the window. A second call
        // from SelectionChanged only rebuilds the same rows, since Show clears first.
        if (files.Count > 0) { list.SelectedIndex = 0; Show(files[0]); }
    }

    /// Shows the change preview as a dialog: a file list on the left and the diff of the selected file on the right.
    /// Returns null if the user cancelled or the preview is read-only. With selectable it returns the checked subset.
    public static IReadOnlyList<PreviewFile>? Show(Window? owner, string title, IReadOnlyList<PreviewFile> files, IReadOnlyList<string> messages,
        bool selectable = false, bool readOnly = false, string? okText = null)
    {
        var dialog = new ChangePreviewWindow(title, files, messages, selectable, readOnly, okText) { Owner = owner };
        // Without an owner the dialog centers on the screen.
        dialog.WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        // Only OK on an editable dialog returns a list. For example, with three checkable files
        // and one unchecked, two are returned; without selectable, all files come back.
        return dialog.ShowDialog() == true && !readOnly ? dialog._files.Where(f => !selectable || f.Selected).ToList() : null;
    }

    private static Brush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    private static DataTemplate FileTemplate(bool selectable)
    {
        // The checkbox writes the user's choice back into PreviewFile.Selected, which Show later
        // filters on.
        var factory = new FrameworkElementFactory(selectable ? typeof(CheckBox) : typeof(TextBlock));
        if (selectable)
        {
            factory.SetBinding(ContentControl.ContentProperty, new Binding(nameof(PreviewFile.Display)));
            factory.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(PreviewFile.Selected)) { Mode = BindingMode.TwoWay });
        }
        else factory.SetBinding(TextBlock.TextProperty, new Binding(nameof(PreviewFile.Display)));
        // The tooltip shows the full path, because Display holds only the file name.
        factory.SetValue(ToolTipProperty, new Binding(nameof(PreviewFile.Path)));
        return new DataTemplate { VisualTree = factory };
    }

    private void Show(PreviewFile? file)
    {
        // Clearing first leaves the diff empty when nothing is selected.
        _rows.Clear();
        if (file == null) return;
        // The line diff is grouped into hunks, with 3 passed to Hunks.
        var hunks = LineDiff.Hunks(LineDiff.Compute(file.OldText, file.NewText), 3);
        // Without hunks, a single placeholder row says there is no difference.
        if (hunks.Count == 0)
        {
            _rows.Add(new DiffRow(string.Empty, string.Empty, string.Empty, Loc.T("Preview_NoDifference"), GapBrush));
            return;
        }
        foreach (var hunk in hunks)
        {
            // A gap row goes between hunks, never before the first, because _rows is still empty
            // then.
            if (_rows.Count > 0)
                _rows.Add(new DiffRow("…", "…", string.Empty, string.Empty, GapBrush)); // marks omitted lines
            foreach (var line in hunk.Lines)
            {
                // Removed lines show only the old number, added lines only the new number, and
                // other lines both.
                _rows.Add(line.Kind switch
                {
                    DiffKind.Removed => new DiffRow(No(line.OldLine), string.Empty, "−", line.Text, RemovedBrush),
                    DiffKind.Added => new DiffRow(string.Empty, No(line.NewLine), "+", line.Text, AddedBrush),
                    _ => new DiffRow(No(line.OldLine), No(line.NewLine), string.Empty, line.Text, Brushes.Transparent)
                });
            }
        }
    }

    /// <summary>
    /// Invariant culture keeps line numbers free of locale formatting, and null gives an empty
    /// cell.
    /// </summary>
    private static string No(int? n) => n?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
}

public static class PreviewFiles
{
    /// <summary>
    /// Maps the edit's FilePath, Before and After onto a new PreviewFile.
    /// </summary>
    public static PreviewFile From(DocumentEdit edit, string? info = null) => new(edit.FilePath, edit.Before, edit.After, info);
}
