using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Search;
using Pelmeto.MarkDownTools.App.Host;
using Pelmeto.MarkDownTools.App.Preview;
using Pelmeto.MarkDownTools.Core.Snippets;
using Pelmeto.MarkDownTools.Core.Settings;
using Pelmeto.MarkDownTools.Core.Text;

namespace Pelmeto.MarkDownTools.App.Ui;

public partial class MainWindow : Window, IPreviewService, IEditorService
{
    /// <summary>The preview follows the user within this span of an edit.</summary>
    private static readonly TimeSpan RenderDelay = TimeSpan.FromMilliseconds(350);

    /// <summary>Scroll position echoed back from the preview is not echoed again.</summary>
    private static readonly TimeSpan ScrollEchoTime = TimeSpan.FromMilliseconds(250);

    private const double CollapseLimit = 60;

    private readonly SemaphoreSlim _previewLock = new(1, 1);
    private readonly DispatcherTimer _renderTimer;       // fires once the user stops typing
    private readonly ICSharpCode.AvalonEdit.Document.TextDocument _emptyBuffer = new(); // shown when no document is open

    private PreviewHost? _preview;
    private DocumentViewModel? _observed; // the document whose reloads are reflected
    private DocumentViewModel? _shown;    // the document currently displayed in the editor

    private bool _loadingEditor;  // suppresses edit handling while swapping documents
    private bool _renderPending;  // hidden preview pane: render on reappearance
    private double _leftWidth;    // width of the left list, while collapsible
    private double _editorShare;  // editor's share of editor+preview width
    private (double Left, double Editor) _beforeDrag;
    private DateTime _ignoreEditorScrollUntil;
    private bool _scrollSending;
    private (double Line, bool AtEnd)? _scrollPending;

    /// <summary>Clears built-in gestures of the editor's indent and of Find, so the configured
    /// shortcuts decide.</summary>
    static MainWindow()
    {
        // A static constructor runs once per process, so these gestures are cleared before any
        // window binds keys. Configured shortcuts can then claim Tab and Ctrl+F.
        AvalonEditCommands.IndentSelection.InputGestures.Clear();
        ApplicationCommands.Find.InputGestures.Clear();
    }

    public WindowState RestoreState { get; private set; } = WindowState.Maximized;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        BuildEmojiMenu();
        BuildMermaidMenu();
        BuildMathJaxMenu();
        WindowFit.Apply(this);
        WindowState = WindowState.Maximized;
        StateChanged += (_, _) =>
        {
            // Only Normal or Maximized outside full screen counts as the state to restore. Full
            // screen's own maximise is not recorded.
            if (WindowState != WindowState.Minimized && _fullScreen == null)
                RestoreState = WindowState;
        };
        ViewModel = viewModel;
        DataContext = viewModel;
        ApplyShortcuts();
        viewModel.ShortcutsChanged += ApplyShortcuts;
        BindZoomKeys();

        var settings = AppState.Settings.Layout;
        _leftWidth = settings.LeftWidth;
        _editorShare = settings.EditorShare;
        _renderTimer = new DispatcherTimer { Interval = RenderDelay };
        _renderTimer.Tick += (_, _) => { _renderTimer.Stop(); OnEditPause(); };

        InitializeEditor();
        viewModel.Editor = this;
        viewModel.Layout.PropertyChanged += OnLayoutChanged;
        viewModel.PropertyChanged += OnViewModelChanged;
        ApplyLeft();
        ApplyPanes();
        InitializeZoom();
        // Observed here, as on every later switch, so its reloads keep the position even without
        // a preview.
        Observe(viewModel.Document);
        ShowInEditor(viewModel.Document);

        Closing += OnClosing;
        Closed += (_, _) => { _preview?.Dispose(); viewModel.Dispose(); };
        Loaded += async (_, _) => await InitializePreviewAsync();
    }

    public MainViewModel ViewModel { get; }

    /// <summary>Reload: re-render the current page fresh.</summary>
    public void RefreshPreview() => Reload();

    /// <summary>Opens the picture in a viewer window; a viewer already showing the same picture
    /// is closed and replaced by the new one.</summary>
    public void ShowImage(string path)
    {
        // A viewer of the same file, compared without regard to case, is closed first, so each
        // picture has at most one viewer.
        var existing = OwnedWindows.OfType<ImageViewerWindow>()
            .FirstOrDefault(v => string.Equals(v.FilePath, path, StringComparison.OrdinalIgnoreCase));
        existing?.Close();
        try { new ImageViewerWindow(path) { Owner = this }.Show(); }
        catch (Exception e) when (e is IOException or NotSupportedException
            or UnauthorizedAccessException or InvalidOperationException
            or System.Runtime.InteropServices.COMException)
        {
            ViewModel.StatusText = Loc.F("Viewer_Failed", Path.GetFileName(path), e.Message);
        }
    }

    public async Task<string> ExportAsync(string documentPath, ExportFormat format)
    {
        await _previewLock.WaitAsync();
        try
        {
            return await ExportService.ExportAsync(_preview
                ?? throw new InvalidOperationException(Loc.T("Preview_NoRuntime")), documentPath, format);
        }
        finally { _previewLock.Release(); }
    }

    // --- IEditorService ---

    string IEditorService.Text => Editor.Text;
    bool IEditorService.IsVisible => ViewModel.Layout.ShowEditor;

    public void ReplaceRange(int offset, int length, string text) => Editor.Document.Replace(offset, length, text);

    int IEditorService.SelectionStart => Editor.SelectionLength > 0 ? Editor.SelectionStart : Editor.CaretOffset;
    int IEditorService.SelectionLength => Editor.SelectionLength;

    public void ApplyText(string text, int caret)
    {
        // Only the differing middle of the text is replaced, so the caret, folding and undo
        // outside it stay put. For example, old "abcXdef" and new "abcYYdef" give start 3 and end
        // 3, which is Replace(3, 1, "YY").
        var old = Editor.Document.Text;
        var start = 0;
        var limit = Math.Min(old.Length, text.Length);
        while (start < limit && old[start] == text[start]) start++;
        // The suffix scan is capped at limit - start so it never overlaps the common prefix. For
        // example, old "aa" and new "aaa" give start 2 and end 0, which inserts one "a" at offset
        // 2.
        var end = 0;
        while (end < limit - start && old[^(end + 1)] == text[^(end + 1)]) end++;
        // When the texts are equal, start equals the length and end is 0, so this is an empty
        // replacement at the end of the text.
        Editor.Document.Replace(start, old.Length - start - end, text[start..^end]);
        // The caret comes from the caller's view of the text, so it is clamped to the new length.
        Editor.Select(Math.Clamp(caret, 0, Editor.Document.TextLength), 0);
        Editor.TextArea.Caret.BringCaretToView();
        Editor.Focus();
    }

    /// <summary>Bindings of the configured shortcuts, rebuilt when settings save.</summary>
    private readonly List<KeyBinding> _shortcutBindings = [];

    public void ApplyShortcuts()
    {
        // Only bindings added here are removed, so other InputBindings of the window survive a
        // rebuild.
        foreach (var binding in _shortcutBindings)
            InputBindings.Remove(binding);
        _shortcutBindings.Clear();
        var map = MainViewModel.CurrentShortcuts;
        foreach (var (id, gestures) in map)
        {
            var (command, parameter) = ShortcutList.CommandOf(ViewModel, id);
            foreach (var notation in gestures)
            {
                var binding = ShortcutList.Binding(notation, command, parameter);
                if (binding == null) continue;
                InputBindings.Add(binding);
                _shortcutBindings.Add(binding);
            }
        }
        UpdateGestureTexts(MainMenu);
        if (Editor.ContextMenu is { } editorMenu)
            UpdateGestureTexts(editorMenu);
        foreach (var (button, id, tip) in new[]
        {
            (NormalButton, "normal", "Fmt_NormalTip"),
            (ItalicButton, "italic", "Fmt_ItalicTip"),
            (BoldButton, "bold", "Fmt_BoldTip"),
            (UnderlineButton, "underline", "Fmt_UnderlineTip"),
            (BoldItalicButton, "boldItalic", "Fmt_BoldItalicTip"),
            (StrikeButton, "strikethrough", "Fmt_StrikethroughTip"),
            (HighlightButton, "highlight", "Fmt_HighlightTip"),
        })
        {
            // Each of these ids must be present in CurrentShortcuts. An id with no gestures shows
            // the "none" text.
            var notations = map[id];
            button.ToolTip = Loc.F(tip,
                notations.Count == 0 ? Loc.T("Sc_None") : ShortcutList.Display(notations, true));
        }
    }

    /// <summary>The zoom keys that <see cref="ShortcutList.Fixed"/> lists, bound to the layout's zoom commands.</summary>
    private void BindZoomKeys()
    {
        foreach (var (_, action, gestures) in ShortcutList.Fixed)
        {
            ICommand? command = action switch
            {
                "Sc_ZoomIn" => ViewModel.Layout.ZoomInCommand,
                "Sc_ZoomOut" => ViewModel.Layout.ZoomOutCommand,
                "Sc_ZoomReset" => ViewModel.Layout.ZoomResetCommand,
                _ => null,
            };
            if (command == null) continue;
            foreach (var gesture in gestures.Split('|'))
            {
                if (ShortcutList.Binding(gesture, command, null) is { } binding)
                    InputBindings.Add(binding);
            }
        }
    }

    /// <summary>Shows every action's current primary shortcut in the menus next to its label;
    /// a custom setting (or none) replaces the built-in gesture text.</summary>
    private void UpdateGestureTexts(ItemsControl root)
    {
        var map = MainViewModel.CurrentShortcuts;
        foreach (var item in root.Items.OfType<MenuItem>())
        {
            if (item.Command is { } command)
            {
                foreach (var (id, gestures) in map)
                {
                    var (cmd, param) = ShortcutList.CommandOf(ViewModel, id);
                    // Matching uses both the command and its parameter, because many items share
                    // FormatTextCommand. If several ids match, the last one in the map wins.
                    if (ReferenceEquals(cmd, command) && Equals(param, item.CommandParameter))
                        item.InputGestureText = gestures.Count == 0 ? string.Empty
                            : ShortcutList.Display([gestures[0]], localized: false);
                }
            }
            // This recurses into submenus. Items without a command are still descended into.
            UpdateGestureTexts(item);
        }
    }

    /// <summary>The shortcuts the editor itself handles.</summary>
    public IReadOnlySet<string> EditorKeys
    {
        get
        {
            var textArea = Editor.TextArea;
            // This collects gestures from the text area's bindings, its input handler, and the
            // routed commands of both, as normalised strings in case-insensitive form.
            return textArea.InputBindings.OfType<KeyBinding>().Select(k => (InputGesture)k.Gesture)
                .Concat(((TextAreaInputHandler)textArea.DefaultInputHandler).InputBindings.Select(k => k.Gesture))
                .Concat(textArea.CommandBindings.OfType<CommandBinding>().Select(c => c.Command).OfType<RoutedCommand>()
                    .SelectMany(c => c.InputGestures.OfType<InputGesture>()))
                .Concat(((TextAreaInputHandler)textArea.DefaultInputHandler).CommandBindings.Select(c => c.Command)
                    .OfType<RoutedCommand>().SelectMany(c => c.InputGestures.OfType<InputGesture>()))
                .OfType<KeyGesture>()
                .Select(g => ShortcutList.FromKey(g.Key, g.Modifiers))
                .OfType<string>()
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>The standard swatches plus removal, opened from the button beside ColorButton.</summary>
    private void ColorMenu_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = ColorMenuButton, Placement = PlacementMode.Bottom };
        foreach (var color in TextColors.Common)
        {
            menu.Items.Add(new MenuItem
            {
                Header = MainViewModel.ColorName(color),
                Icon = new System.Windows.Shapes.Rectangle
                {
                    Width = 14, Height = 14, RadiusX = 3, RadiusY = 3,
                    Fill = (Brush)new BrushConverter().ConvertFromInvariantString(color.Css)!,
                },
                ToolTip = InlineFormat.ColorSpanOpen(color.Css),
                Command = ViewModel.FormatTextCommand,
                CommandParameter = "color:" + color.Css,
            });
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem
        {
            Header = Loc.T("Fmt_ColorRemove"),
            Command = ViewModel.FormatTextCommand,
            CommandParameter = "color:",
        });
        menu.IsOpen = true;
    }

    private void BuildEmojiMenu()
    {
        IReadOnlyList<EmojiCategory> categories;
        try { categories = EmojiCatalog.Load(Path.Combine(PreviewHost.PreviewFolder, "viewer", "content", "emoji.js")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        { categories = []; }
        EmojiMenu.Items.Clear();
        if (categories.Count == 0)
        {
            EmojiMenu.Items.Add(new MenuItem { Header = Loc.T("Emoji_Missing"), IsEnabled = false });
            return;
        }
        foreach (var category in categories)
        {
            var key = "Emoji_Cat_" + category.Name;
            var localized = Loc.T(key);
            // A category without a translation shows its own name, because Loc.T returns "[key]"
            // when nothing is found.
            var sub = new MenuItem { Header = localized == $"[{key}]" ? category.Name : localized };
            sub.ItemsPanel = (ItemsPanelTemplate)FindResource("EmojiPanel");
            // The placeholder gives the submenu an arrow. The real items are built only on first
            // opening.
            sub.Items.Add(new MenuItem { Header = "…", IsEnabled = false });
            var filled = false;
            sub.SubmenuOpened += (_, args) =>
            {
                // SubmenuOpened bubbles up from nested items, so only this submenu's own event
                // fills it, and only once.
                if (filled || !ReferenceEquals(args.OriginalSource, sub)) return;
                filled = true;
                sub.Items.Clear();
                var style = (Style)FindResource("EmojiItem");
                foreach (var emoji in category.Items)
                {
                    sub.Items.Add(new MenuItem
                    {
                        Style = style,
                        Header = ColorEmoji.Create(emoji.Glyph, 22),
                        ToolTip = emoji.Markdown,
                        Command = ViewModel.InsertEmojiCommand, CommandParameter = emoji.Shortcode,
                    });
                    // The header is a glyph visual, so screen readers get the Markdown text as the
                    // name.
                    AutomationProperties.SetName((MenuItem)sub.Items[^1], emoji.Markdown);
                }
            };
            EmojiMenu.Items.Add(sub);
        }
    }

    /// <summary>From the format buttons and keys: style the selection, or place empty tags and a cursor between.</summary>
    public void FormatSelection(InlineStyle style, string? color = null)
    {
        var edit = InlineFormat.Apply(Editor.Text, Editor.SelectionStart, Editor.SelectionLength, style, color);
        if (edit == null) return;
        Editor.Document.Replace(edit.Start, edit.Length, edit.Text);
        Editor.Select(edit.SelectionStart, edit.SelectionLength);
        Editor.TextArea.Caret.BringCaretToView();
        if (ViewModel.Layout.ShowEditor) Editor.TextArea.Focus();
    }

    /// <summary>The AI prompt's replace action: the whole text is replaced as one undo step.</summary>
    public void ReplaceAll(string text)
    {
        Editor.Document.Replace(0, Editor.Document.TextLength, text);
        Editor.CaretOffset = 0;
        Editor.ScrollToHome();
        Editor.Focus();
    }

    public string SelectedText => Editor.SelectedText;

    public void InsertAtCaret(string text)
    {
        if (Editor.SelectionLength > 0)
            Editor.SelectedText = text;
        else
            Editor.Document.Insert(Editor.CaretOffset, text);
        Editor.TextArea.Caret.BringCaretToView();
        Editor.Focus();
    }

    /// <summary>The editor's search panel is the find function; a single-line selection becomes its pattern.</summary>
    public void ShowSearch()
    {
        // Before InitializeEditor the panel does not exist, so this does nothing.
        if (_searchPanel == null) return;
        var selected = Editor.SelectedText;
        // Multi-line selections are not turned into a search pattern.
        if (selected.Length > 0 && !selected.Contains('\n'))
            _searchPanel.SearchPattern = selected;
        _searchPanel.Open();
        // Focus the search box now and once more after the panel is laid out.
        _searchPanel.Reactivate();
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (_searchPanel is { IsClosed: false }) _searchPanel.Reactivate();
        });
    }

    /// <summary>A modeless find and replace dialog driving the same editor; opened once, raised again.</summary>
    public void ShowReplace()
    {
        if (_replaceWindow == null)
        {
            _replaceWindow = new ReplaceWindow(Editor) { Owner = this };
            // Closing the window clears the field, so the next call creates a new dialog.
            _replaceWindow.Closed += (_, _) => { _replaceWindow = null; Editor.Focus(); };
            _replaceWindow.Show();
        }
        else
        {
            _replaceWindow.Activate();
        }
        _replaceWindow.Prepare();
    }

    private void BuildMermaidMenu()
    {
        var diagramStyle = (Style)FindResource("DocItem");
        foreach (var diagram in MermaidDiagrams.All)
        {
            var sub = new MenuItem { Header = diagram.Name, Style = diagramStyle };
            foreach (var (header, kind) in new[] { ("Mermaid_Sample", "sample"), ("Mermaid_Skeleton", "skeleton") })
            {
                var item = new MenuItem { Header = Loc.T(header), CommandParameter = diagram.Id + "|" + kind };
                item.SetBinding(MenuItem.CommandProperty, new Binding("InsertMermaidCommand"));
                sub.Items.Add(item);
            }
            MermaidMenu.Items.Add(sub);
        }
    }

    private void BuildMathJaxMenu()
    {
        var style = (Style)FindResource("DocItem");
        foreach (var pattern in MathJaxPatterns.All)
        {
            // Underscores are doubled so WPF shows them literally and does not treat them as
            // access-key markers.
            var sub = new MenuItem { Header = MainViewModel.MathName(pattern.Id).Replace("_", "__", StringComparison.Ordinal), Style = style };
            foreach (var (header, kind) in new[] { ("Mermaid_Sample", "sample"), ("Mermaid_Skeleton", "skeleton") })
            {
                var item = new MenuItem { Header = Loc.T(header), CommandParameter = pattern.Id + "|" + kind };
                item.SetBinding(MenuItem.CommandProperty, new Binding("InsertMathJaxCommand"));
                sub.Items.Add(item);
            }
            MathJaxMenu.Items.Add(sub);
        }
    }

    public ReplaceWindow? ReplaceDialog => _replaceWindow;

    /// <summary>Inserts a block at the caret as one edit, fitted to the surrounding lines
    /// by SnippetInsert.Arrange.</summary>
    public void InsertBlockAtCaret(string snippet, bool blankLinesAround = false)
    {
        var doc = Editor.Document;
        // Without a selection, start and end are both the caret. The text before and after on
        // those lines lets Arrange fit the block.
        var selStart = Editor.SelectionLength > 0 ? Editor.SelectionStart : Editor.CaretOffset;
        var selEnd = Editor.SelectionLength > 0 ? Editor.SelectionStart + Editor.SelectionLength : Editor.CaretOffset;
        var lineStart = doc.GetLineByOffset(selStart);
        var lineEnd = doc.GetLineByOffset(selEnd);
        var insert = SnippetInsert.Arrange(snippet,
            doc.GetText(lineStart.Offset, selStart - lineStart.Offset),
            doc.GetText(selEnd, lineEnd.EndOffset - selEnd),
            SnippetInsert.NewLineOf(doc.Text),
            lineStart.PreviousLine is { } before ? doc.GetText(before.Offset, before.Length) : null,
            blankLinesAround,
            lineEnd.NextLine is { } after ? doc.GetText(after.Offset, after.Length) : null);
        doc.Replace(selStart, selEnd - selStart, insert);
        // The caret goes after the inserted text, computed from selStart because Replace shifts
        // offsets after it.
        Editor.Select(selStart + insert.Length, 0);
        Editor.TextArea.Caret.Offset = selStart + insert.Length;
        Editor.TextArea.Caret.BringCaretToView();
        Editor.Focus();
    }

    /// <summary>Caret and viewport on <paramref name="line"/>; a relayout may shift things before
    /// the next paint, so once more afterwards — only if the same document is still shown.</summary>
    public void GoToLine(int line)
    {
        // Lines below 1 or past the end are clamped. An empty document still has line 1.
        var target = Math.Clamp(line, 1, Math.Max(1, Editor.Document.LineCount));
        Editor.TextArea.Caret.Location = new TextLocation(target, 1);
        Editor.ScrollToVerticalOffset(Editor.TextArea.TextView.GetVisualTopByDocumentLine(target));
        Editor.TextArea.Caret.BringCaretToView();
        Editor.Focus();
        var doc = _shown;
        Dispatcher.BeginInvoke(() =>
        {
            // The deferred pass is skipped if another document was shown meanwhile or the text
            // became shorter.
            if (ReferenceEquals(_shown, doc) && target <= Editor.Document.LineCount)
            {
                Editor.ScrollToVerticalOffset(Editor.TextArea.TextView.GetVisualTopByDocumentLine(target));
                Editor.TextArea.Caret.BringCaretToView();
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>The caret line of the displayed document, or null when another one is shown.</summary>
    public int? CaretLine(DocumentViewModel doc) =>
        ReferenceEquals(_shown, doc) && ReferenceEquals(Editor.Document, doc.Buffer)
            ? Editor.TextArea.Caret.Line : null;

    /// <summary>Mouse back/forward buttons, wherever the focus is — the editor and the preview
    /// each swallow the event before it can bubble to the window, so preview-tunnel beats them.</summary>
    protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseUp(e);
        ICommand? command = e.ChangedButton switch
        {
            MouseButton.XButton1 => ViewModel.GoBackCommand,
            MouseButton.XButton2 => ViewModel.GoForwardCommand,
            _ => null,
        };
        // The event is marked handled only when the command ran, so other handlers still see
        // buttons that were not used.
        if (command is { } c && c.CanExecute(null)) { c.Execute(null); e.Handled = true; }
    }

    // --- Reacting to panel changes ---

    private void OnLayoutChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(LayoutState.ShowLeft):
                ApplyLeft();
                break;
            case nameof(LayoutState.ShowEditor) or nameof(LayoutState.ShowPreview):
                ApplyPanes();
                // Showing the preview pane catches up on changes made while it was hidden:
                if (ViewModel.Layout.ShowPreview && _renderPending)
                    _ = ShowPreviewAsync();
                break;
            case nameof(LayoutState.ScrollSync):
                if (ViewModel.Layout.ScrollSync)
                    SyncPreviewToEditor();
                break;
            case nameof(LayoutState.ShowStructure):
                ShowTab(StructureTab, ViewModel.Layout.ShowStructure);
                break;
            case nameof(LayoutState.ShowSavePoints):
                ShowTab(SavePointsTab, ViewModel.Layout.ShowSavePoints);
                break;
            case nameof(LayoutState.Zoom):
                ApplyZoom();
                break;
            case nameof(LayoutState.WordWrap):
                Editor.WordWrap = ViewModel.Layout.WordWrap;
                break;
            case nameof(LayoutState.ShowToc):
                if (_preview != null)
                    _ = _preview.SetTocAsync(ViewModel.Layout.ShowToc);
                break;
        }
    }

    /// <summary>Ctrl+mouse wheel zooms the editor; the preview zooms with the one shared level.</summary>
    private void InitializeZoom()
    {
        Editor.PreviewMouseWheel += (_, e) =>
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Delta != 0)
            {
                ZoomStep(Math.Sign(e.Delta));
                e.Handled = true;
            }
        };
        // A newly loaded page takes the shared level too.
        PreviewView.NavigationCompleted += (_, _) => ApplyPreviewZoom();
        ApplyZoom();
    }

    /// <summary>
    /// A direction of 0 resets the zoom to 100 %. Any other value steps through ZoomLevels.
    /// </summary>
    private void ZoomStep(int direction)
        => ViewModel.Layout.Zoom = direction == 0
            ? 1.0 : ZoomLevels.Step(ViewModel.Layout.Zoom, direction);

    private const double EditorBaseFontSize = 13;

    private void ApplyZoom()
    {
        // The font size is the base size times the shared zoom level. For example, 13 × 1.5 =
        // 19.5.
        Editor.FontSize = EditorBaseFontSize * ViewModel.Layout.Zoom;
        ApplyPreviewZoom();
    }

    private void ApplyPreviewZoom()
    {
        // The tolerance avoids writing a near-equal factor back, which would set ZoomFactor again
        // on every navigation.
        if (Math.Abs(PreviewView.ZoomFactor - ViewModel.Layout.Zoom) > 0.001)
            PreviewView.ZoomFactor = ViewModel.Layout.Zoom;
    }

    /// <summary>Showing opens the list and selects the tab; hiding a selected tab falls back to the first.</summary>
    private void ShowTab(TabItem tab, bool show)
    {
        if (show)
        {
            ViewModel.Layout.ShowLeft = true;
            // This is deferred at Background priority so the tab is selected after the list has
            // opened and laid out.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () => tab.IsSelected = true);
        }
        else if (tab.IsSelected)
        {
            LeftTabs.SelectedIndex = 0;
        }
    }

    // --- Full screen: focus reading and writing (F11/Esc) ---

    private (WindowStyle Style, WindowState State, ResizeMode Resize)? _fullScreen;
    private Popup? _fullScreenHint;

    /// <summary>Full screen without changing the window's frame and state.</summary>
    public bool FullScreenKeepsFrame { get; set; }

    private void FullScreen_Click(object sender, RoutedEventArgs e) => ToggleFullScreen();

    public void ToggleFullScreen()
    {
        if (_fullScreen is not null) { ExitFullScreen(); return; }
        if (ViewModel.Document == null) return; // nothing to focus on
        RememberShare();
        // Narrower widths, such as the collapsed strip, are not remembered as the width to reopen
        // with.
        if (ViewModel.Layout.ShowLeft && LeftColumn.ActualWidth >= LayoutSettings.MinLeftWidth)
            _leftWidth = LeftColumn.ActualWidth; // so the exit restores the width and not just the visibility
        _fullScreen = (WindowStyle, WindowState, ResizeMode);
        MainMenu.Visibility = Visibility.Collapsed;
        MainStatusBar.Visibility = Visibility.Collapsed;
        DocToolbar.Visibility = Visibility.Collapsed;
        LeftPanel.Visibility = Visibility.Collapsed;
        LeftStrip.Visibility = Visibility.Collapsed;
        LeftSplitter.Visibility = Visibility.Collapsed;
        LeftColumn.MinWidth = 0;
        LeftColumn.Width = new(0);
        // If the preview is shown, only the preview is kept. Otherwise only the editor fills the
        // area.
        var previewOnly = ViewModel.Layout.ShowPreview;
        EditorColumn.Width = previewOnly ? new(0) : new(1, GridUnitType.Star);
        PreviewColumn.Width = previewOnly ? new(1, GridUnitType.Star) : new(0);
        Editor.Visibility = previewOnly ? Visibility.Collapsed : Visibility.Visible;
        PaneSplitter.Visibility = Visibility.Collapsed;
        PanesHidden.Visibility = Visibility.Collapsed; // only meaningful with both panes hidden
        if (!FullScreenKeepsFrame)
        {
            // Normal first, so the borderless window covers the whole screen when maximised again.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        ShowFullScreenHint();
        if (previewOnly) PreviewView.Focus(); else Editor.Focus();
    }

    public void ExitFullScreen()
    {
        // The saved frame is read and cleared first. A second call, for example from OnClosing,
        // then returns at once.
        if (_fullScreen is not var (style, state, resize)) return;
        _fullScreen = null;
        if (_fullScreenHint != null) _fullScreenHint.IsOpen = false;
        if (!FullScreenKeepsFrame)
        {
            // The window goes back through Normal so the restored style and resize mode take
            // effect before the saved state is set again.
            WindowState = WindowState.Normal;
            WindowStyle = style;
            ResizeMode = resize;
            WindowState = state;              // the double step is what makes the undo hold
        }
        // Menu, status bar and toolbar come back; the columns follow the layout again:
        MainMenu.Visibility = Visibility.Visible;
        MainStatusBar.Visibility = Visibility.Visible;
        DocToolbar.Visibility = Visibility.Visible;
        // Both Apply methods return early while _fullScreen is set, so it is cleared above before
        // they run.
        ApplyLeft();
        ApplyPanes();
    }

    /// <summary>A short note on how to leave full screen, shown for three seconds.</summary>
    private void ShowFullScreenHint()
    {
        _fullScreenHint ??= new Popup
        {
            PlacementTarget = this, Placement = PlacementMode.Relative, AllowsTransparency = true, StaysOpen = true,
            Child = new Border
            {
                Child = new TextBlock { Text = Loc.T("View_FullScreenHint"), Foreground = Brushes.White },
                Background = new SolidColorBrush(Color.FromArgb(0xD8, 0x2B, 0x2F, 0x3C)), CornerRadius = new(4), Padding = new(14, 6, 14, 6),
            },
        };
        // The hint is about 320 wide, so half of that is subtracted to centre it on the primary
        // screen.
        _fullScreenHint.HorizontalOffset = Math.Max(0, SystemParameters.PrimaryScreenWidth / 2 - 160); // cut in the middle
        _fullScreenHint.VerticalOffset = 12;
        _fullScreenHint.IsOpen = !FullScreenKeepsFrame;
        // Each call starts its own timer, so a hint from an earlier toggle may be closed by an
        // older timer.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) => { timer.Stop(); if (_fullScreenHint != null) _fullScreenHint.IsOpen = false; };
        timer.Start();
    }

    /// <summary>Full screen keys; a system key is where alt arrives (when it works as alt+f11).</summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        if (HandleFullScreenKey(e.Key == Key.System ? e.SystemKey : e.Key)) { e.Handled = true; return; }
        base.OnPreviewKeyDown(e);
    }

    private DateTime _lastFullScreenKey;

    private bool HandleFullScreenKey(Key key)
    {
        if (key != Key.F11 && key != Key.Escape) return false;
        // Esc only counts in full screen; the same key arriving twice in quick succession
        // (from the window and from the preview page) toggles once.
        if (key == Key.Escape && _fullScreen is null) return false;
        // A second F11 or Esc within 400 ms is swallowed but still reported as handled, so it
        // neither toggles again nor reaches the editor.
        if (DateTime.UtcNow - _lastFullScreenKey < TimeSpan.FromMilliseconds(400)) return true;
        _lastFullScreenKey = DateTime.UtcNow;
        if (key == Key.F11) ToggleFullScreen(); else ExitFullScreen();
        return true;
    }

    // --- Splitters, collapsing ---

    private void Splitter_DragStarted(object sender, DragStartedEventArgs e)
    {
        RememberShare();
        _beforeDrag = (LeftColumn.ActualWidth, _editorShare);
    }

    private void LeftSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // A left list dragged below CollapseLimit closes, and its width before the drag is kept,
        // at least 160, for reopening.
        if (LeftColumn.ActualWidth < CollapseLimit)
        {
            // reopening restores the width from before the drag
            _leftWidth = Math.Max(_beforeDrag.Left, LayoutSettings.MinLeftWidth);
            ViewModel.Layout.ShowLeft = false;
        }
        else
        {
            _leftWidth = Math.Max(LeftColumn.ActualWidth, LayoutSettings.MinLeftWidth);
            LeftColumn.Width = new GridLength(_leftWidth);
        }
    }

    private void PaneSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        var editor = EditorColumn.ActualWidth;
        var preview = PreviewColumn.ActualWidth;
        // Dragging a pane below CollapseLimit hides that pane and restores the share from before
        // the drag, so reopening does not bring back a sliver.
        if (editor < CollapseLimit || preview < CollapseLimit)
        {
            _editorShare = _beforeDrag.Editor;
            if (editor < CollapseLimit) ViewModel.Layout.ShowEditor = false;
            else ViewModel.Layout.ShowPreview = false;
        }
        else
        {
            RememberShare();
        }
    }

    /// <summary>Shows or hides the left list.</summary>
    private void ToggleLeft_Click(object sender, RoutedEventArgs e) => ViewModel.Layout.ShowLeft = !ViewModel.Layout.ShowLeft;

    private void LeftStrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => ViewModel.Layout.ShowLeft = true;

    private void ApplyLeft()
    {
        if (_fullScreen is not null) return; // full screen sets the columns itself; its exit applies the layout
        var show = ViewModel.Layout.ShowLeft;
        if (show)
        {
            LeftColumn.MinWidth = 0;
            LeftColumn.Width = new GridLength(Math.Max(_leftWidth, LayoutSettings.MinLeftWidth));
            LeftPanel.Visibility = Visibility.Visible;
            LeftStrip.Visibility = Visibility.Collapsed;
            LeftSplitter.Visibility = Visibility.Visible;
        }
        else
        {
            // remember the width for reopening
            if (LeftColumn.ActualWidth >= LayoutSettings.MinLeftWidth && LeftPanel.IsVisible)
                _leftWidth = LeftColumn.ActualWidth;
            LeftColumn.MinWidth = 0;
            LeftColumn.Width = GridLength.Auto;
            LeftPanel.Visibility = Visibility.Collapsed;
            LeftStrip.Visibility = Visibility.Visible;
            LeftSplitter.Visibility = Visibility.Collapsed;
        }
    }

    private void ApplyPanes()
    {
        if (_fullScreen is not null) return; // full screen sets the columns itself; its exit applies the layout
        // Panes still at their old widths are measured before the columns are rebuilt from the
        // share.
        RememberShare();
        var editor = ViewModel.Layout.ShowEditor;
        var preview = ViewModel.Layout.ShowPreview;
        // These are star widths. With a share of 0.6 the editor gets 0.6* and the preview 0.4*. A
        // single pane gets 1*.
        EditorColumn.Width = editor ? new GridLength(preview ? _editorShare : 1, GridUnitType.Star) : new GridLength(0);
        PreviewColumn.Width = preview ? new GridLength(editor ? 1 - _editorShare : 1, GridUnitType.Star) : new GridLength(0);
        Editor.Visibility = editor ? Visibility.Visible : Visibility.Collapsed;
        PaneSplitter.Visibility = editor && preview ? Visibility.Visible : Visibility.Collapsed;
        PanesHidden.Visibility = editor || preview ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RememberShare()
    {
        var editor = EditorColumn.ActualWidth;
        var preview = PreviewColumn.ActualWidth;
        // The share is measured only when both panes are wider than CollapseLimit. It is clamped
        // to 0.1–0.9, so 600 and 400 give 0.6, and 950 and 70 give 0.9.
        if (Editor.IsVisible && editor >= CollapseLimit && preview >= CollapseLimit)
            _editorShare = Math.Clamp(editor / (editor + preview), 0.1, 0.9);
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Leaving full screen first means the saved layout and window state are the normal ones.
        ExitFullScreen(); // a window left without a frame would not leave it on the next start
        // If any document is not saved and the user cancels, closing stops before the session or
        // layout is stored.
        if (!ViewModel.EnsureAllSaved()) { e.Cancel = true; return; } // the user answered cancel
        ViewModel.SaveSession();
        RememberShare();
        if (ViewModel.Layout.ShowLeft && LeftColumn.ActualWidth >= LayoutSettings.MinLeftWidth)
            _leftWidth = LeftColumn.ActualWidth;
        ViewModel.SaveLayout(ViewModel.Layout.ToSettings(_leftWidth, _editorShare));
    }

    private SearchPanel? _searchPanel;
    private ReplaceWindow? _replaceWindow;

    // --- Editor ---

    private void InitializeEditor()
    {
        Editor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("MarkDown");
        Editor.Options.HighlightCurrentLine = true;
        Editor.Options.EnableHyperlinks = false;
        Editor.Options.EnableEmailHyperlinks = false;
        Editor.Options.EnableRectangularSelection = true;
        Editor.Options.AllowScrollBelowDocument = false;
        Editor.WordWrap = ViewModel.Layout.WordWrap;
        _searchPanel = SearchPanel.Install(Editor.TextArea); // AvalonEdit's own search panel

        // TextChanged also fires when ShowInEditor swaps in another document's buffer: those
        // passes must not restart the render timer.
        Editor.TextChanged += (_, _) =>
        {
            // This restarts the timer on each keystroke, so rendering happens RenderDelay after
            // the last one.
            if (_loadingEditor || ViewModel.Document == null) return;
            _renderTimer.Stop();
            _renderTimer.Start();
        };
        // Scrolling caused by the preview itself is not sent back to it
        Editor.TextArea.TextView.ScrollOffsetChanged += (_, _) =>
        {
            if (!_loadingEditor && DateTime.UtcNow >= _ignoreEditorScrollUntil) SyncPreviewToEditor();
        };
    }

    /// <summary>Shows a document's own buffer: edits, caret and undo follow it back.</summary>
    private void ShowInEditor(DocumentViewModel? doc)
    {
        // The position is stored while the old buffer is still attached. RememberPosition checks
        // that the editor still holds the shown document's buffer.
        RememberPosition();
        // Swapping Document raises TextChanged and scroll events. The flag keeps them from
        // counting as typing or from scrolling the preview.
        _loadingEditor = true;
        try
        {
            Editor.Document = doc?.Buffer ?? _emptyBuffer;
            Editor.IsReadOnly = doc == null;
            _shown = doc;
            RestorePosition(doc);
        }
        finally { _loadingEditor = false; }
    }

    private void RememberPosition()
    {
        if (_shown != null && ReferenceEquals(Editor.Document, _shown.Buffer))
        {
            _shown.CaretOffset = Editor.CaretOffset;
            _shown.ScrollOffset = Editor.VerticalOffset;
        }
    }

    private void RestorePosition(DocumentViewModel? doc)
    {
        if (doc == null) return;
        // A stored caret past the end of a since-shortened text is clamped to the text length.
        Editor.CaretOffset = Math.Min(doc.CaretOffset, Editor.Document.TextLength);
        Editor.ScrollToVerticalOffset(doc.ScrollOffset);
        // After layout: while the text is still a stale height, the view clamps to that height.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (ReferenceEquals(_shown, doc)) Editor.ScrollToVerticalOffset(doc.ScrollOffset);
        });
    }

    /// <summary>An external change: memorise the position before taking the new content.</summary>
    private void OnDocumentReloading()
    {
        RememberPosition();
        // The flag stays set across two events. OnDocumentReloaded must always follow, or edits
        // would be ignored from here on.
        _loadingEditor = true; // held until the reload is done, so its edits are not handled as typing
    }

    private void OnDocumentReloaded(bool changed)
    {
        _loadingEditor = false;
        // Position and preview are restored only when the text really changed and the reloaded
        // document is still the current one.
        if (changed && _shown is { } doc && ReferenceEquals(ViewModel.Document, doc))
        {
            RestorePosition(doc);
            _ = ShowPreviewAsync();
        }
    }

    // --- Preview ---

    private void OnEditPause()
    {
        if (ViewModel.Document is { } doc)
            doc.Analyze(Pelmeto.MarkDownTools.Core.Text.TextDocument.Parse(Editor.Text));
        _ = ShowPreviewAsync();
    }

    /// <summary>Sets up the WebView2 preview once the window has loaded; without the runtime a
    /// notice shows instead.</summary>
    private async Task InitializePreviewAsync()
    {
        if (PreviewHost.RuntimeVersion() == null)
        {
            PreviewMissing.Visibility = Visibility.Visible;
            PreviewView.Visibility = Visibility.Collapsed;
            return;
        }

        _preview = new PreviewHost(PreviewView) { TextSource = () => Editor.Text };
        _preview.ContextCommands = [
            ("html", Loc.Plain("Export_Html")), ("pdf", Loc.Plain("Export_Pdf")),
            ("edge", Loc.Plain("Preview_OpenEdge")), ("reload", Loc.Plain("Preview_Reload")),
        ];
        _preview.HeadingActivated += ViewModel.OpenEditorAt;
        _preview.OpenDocumentRequested += ViewModel.OpenDocument;
        _preview.OpenFolderRequested += path => ViewModel.OpenFolderCommand.Execute(path);
        _preview.OpenEditorRequested += path => EditorLauncher.Open(path, AppState.Settings.Editor);
        _preview.ImageRequested += ShowImage;
        // An image width change that leaves the text as it was still needs a render. A text change
        // renders through the timer.
        _preview.ImageWidthRequested += (image, occurrence, percent) => RenderIfUnchanged(
            () => ViewModel.SetImageWidth(image, occurrence, percent));
        _preview.ImageShadowRequested += (image, occurrence, shadow, profile) => RenderIfUnchanged(
            () => ViewModel.SetImageShadow(image, occurrence, shadow, profile));
        _preview.DiagramEditRequested += ViewModel.EditDiagramOfImage;
        _preview.Rendered += broken =>
        {
            PreviewStatus.Text = broken.Count == 0
                ? Loc.T("Preview_LinksOk")
                : Loc.F("Preview_BrokenLinks", broken.Count,
                    string.Join(", ", broken.Take(5).Select(b => "#" + b)));
            PreviewStatus.Foreground = broken.Count == 0 ? Brushes.DimGray : Brushes.Firebrick;
            // A fresh page opens at its top, so it is brought level with the editor after each
            // render.
            SyncPreviewToEditor(); // the new page sits at the top; follow the editor in place
        };
        _preview.Scrolled += SyncEditorToPreview;
        _preview.ZoomRequested += ZoomStep;
        _preview.CommandRequested += id =>
        {
            if (id is "html" or "pdf") ViewModel.ExportCommand.Execute(id);
            else if (id == "edge") ViewModel.OpenInEdgeCommand.Execute(null);
            else if (id == "reload") Reload();
        };
        _preview.KeyPressed += key => HandleFullScreenKey(key switch
        {
            "F11" => Key.F11, "Escape" => Key.Escape, _ => Key.None,
        });
        ViewModel.PreviewService = this;
        ViewModel.SettingsSaved += Reload; // a changed font or colour takes effect now
        await _preview.SetTocAsync(ViewModel.Layout.ShowToc);
        Observe(ViewModel.Document);
        await ShowPreviewAsync();
    }

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.Document)) return;
        // Edits still waiting on the timer would be lost by the Stop below, so the outgoing
        // document is analysed from its own buffer first.
        if (_renderTimer.IsEnabled && _shown != null) _shown.Analyze(Pelmeto.MarkDownTools.Core.Text.TextDocument.Parse(_shown.Buffer.Text)); // pending edits are analysed before switching
        _renderTimer.Stop();
        // Observe comes before ShowInEditor so reload events for the new document are already
        // handled when its buffer appears.
        Observe(ViewModel.Document);
        ShowInEditor(ViewModel.Document);
        _ = ShowPreviewAsync();
    }

    /// <summary>Renders now only when the change left the text as it was; a text edit renders
    /// through the timer.</summary>
    private void RenderIfUnchanged(Action change)
    {
        var before = Editor.Text;
        change();
        // This compares the whole text before and after. If they are equal, nothing reached the
        // timer, so the render happens here.
        if (Editor.Text == before) _ = ShowPreviewAsync();
    }

    private void Reload()
    {
        // The page is invalidated so the next ShowAsync rebuilds it even for the same file.
        _preview?.InvalidatePage();
        _ = ShowPreviewAsync();
    }

    private void Observe(DocumentViewModel? doc)
    {
        // The previous document is unsubscribed first, so its reloads no longer move the editor.
        if (_observed != null)
        {
            _observed.Reloading -= OnDocumentReloading;
            _observed.Reloaded -= OnDocumentReloaded;
        }
        _observed = doc;
        if (doc != null)
        {
            doc.Reloading += OnDocumentReloading;
            doc.Reloaded += OnDocumentReloaded;
        }
    }

    /// <summary>Renders the current document; a hidden preview pane renders when shown again.</summary>
    private async Task ShowPreviewAsync()
    {
        if (_preview == null || ViewModel.Document is not { } doc) return;
        if (!ViewModel.Layout.ShowPreview)
        {
            // While the pane is hidden, nothing renders. The flag makes the next showing of the
            // pane render once.
            _renderPending = true; // showing the pane later picks up the latest changes
            return;
        }
        _renderPending = false;
        // Rendering and export share this lock, so a render never runs while an export uses the
        // same preview.
        await _previewLock.WaitAsync();
        try
        {
            // The lock may have been waited on across a document switch. If another document is
            // current by now, this stale request renders nothing.
            if (ViewModel.Document?.FilePath == doc.FilePath)
                await _preview.ShowAsync(doc.FilePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or TimeoutException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            PreviewStatus.Text = e.Message;
        }
        finally
        {
            _previewLock.Release();
        }
    }

    private void PreviewReload_Click(object sender, RoutedEventArgs e) => Reload();

    /// <summary>Keeps the page level with the editor's topmost visible line.</summary>
    private void SyncPreviewToEditor()
    {
        if (_preview == null || !ViewModel.Layout.ScrollSync || !ViewModel.Layout.ShowEditor
            || !ViewModel.Layout.ShowPreview || ViewModel.Document == null) return;
        var view = Editor.TextArea.TextView;
        if (view.Document == null) return; // no document attached to the view
        var scroll = view.ScrollOffset.Y;
        var total = Editor.Document.LineCount;
        // The 2-pixel slack counts a view that is just short of the bottom as being at the end. A
        // view that is not scrolled at all is never at the end, even when the text fits.
        var atEnd = scroll > 0 && scroll + view.ActualHeight >= view.DocumentHeight - 2;
        var top = view.GetDocumentLineByVisualTop(scroll);
        var line = 0.0;
        // The line is fractional. For example, if line 10 starts at 180 and line 11 at 198, a
        // scroll offset of 189 gives 9 + 0.5 = 9.5, counted from 0.
        if (top != null) // between the lines' visual tops, so the page scrolls smoothly
        {
            var top0 = view.GetVisualTopByDocumentLine(top.LineNumber);
            // On the last line top1 equals top0, so the fraction is 0 and there is no division by
            // zero.
            var top1 = top.LineNumber < total ? view.GetVisualTopByDocumentLine(top.LineNumber + 1) : top0;
            line = top.LineNumber - 1 + (top1 > top0 ? Math.Clamp((scroll - top0) / (top1 - top0), 0, 1) : 0);
        }
        SendScroll(line, atEnd);
    }

    /// <summary>Newest position last: while one send is in flight the rest is kept, and that call sends it on.</summary>
    private async void SendScroll(double line, bool atEnd)
    {
        // Only one ScrollToLineAsync call runs at a time. A position arriving meanwhile overwrites
        // the pending one, so a burst of scroll events collapses into one trailing send.
        if (_scrollSending) { _scrollPending = (line, atEnd); return; }
        _scrollSending = true;
        try
        {
            (double Line, bool AtEnd)? item = (line, atEnd);
            while (item is { } current && _preview != null)
            {
                // This is cleared before the await, so a position stored during the await is
                // picked up by the next loop pass and not lost.
                _scrollPending = null;
                // Intermediate positions are skipped, but never the last one.
                await _preview.ScrollToLineAsync(current.Line, current.AtEnd, Editor.Document.LineCount);
                item = _scrollPending;
            }
        }
        catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException)
        { }
        finally { _scrollSending = false; }
    }

    /// <summary>Scrolls the editor to the preview's position; for a moment afterwards the editor's
    /// own scroll events are not sent back.</summary>
    private void SyncEditorToPreview(double line, bool atEnd)
    {
        if (!ViewModel.Layout.ScrollSync || !ViewModel.Layout.ShowEditor) return;
        // This is set before scrolling, so the ScrollOffsetChanged that follows is inside the
        // window and is not sent back to the preview.
        _ignoreEditorScrollUntil = DateTime.UtcNow + ScrollEchoTime;
        var view = Editor.TextArea.TextView;
        // At the end, the editor jumps to its own end and the line value is ignored, so pages of
        // different lengths still meet at the bottom.
        if (atEnd) { Editor.ScrollToEnd(); return; }
        var count = Math.Max(1, Editor.Document.LineCount);
        // This is the inverse of SyncPreviewToEditor. A line of 9.5 maps to document line 10, with
        // half of the gap to line 11 added.
        var current = Math.Clamp((int)Math.Floor(line) + 1, 1, count);
        var top0 = view.GetVisualTopByDocumentLine(current);
        var top1 = current < count ? view.GetVisualTopByDocumentLine(current + 1) : top0;
        Editor.ScrollToVerticalOffset(top0 + (top1 - top0) * (line - Math.Floor(line)));
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>The tab whose context menu is open (or which a middle click closes).</summary>
    private static DocumentViewModel? TabDocument(object sender) =>
        (sender as FrameworkElement)?.DataContext as DocumentViewModel;
    private void DocumentTab_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle && TabDocument(sender) is { } doc)
        {
            ViewModel.CloseDocumentCommand.Execute(doc);
            // Marking the click handled keeps the list from selecting the document being closed.
            e.Handled = true; // the middle click must not select the tab as it leaves
        }
    }

    private void TabClose_Click(object sender, RoutedEventArgs e) => ViewModel.CloseDocumentCommand.Execute(TabDocument(sender));
    private void TabCloseOthers_Click(object sender, RoutedEventArgs e) => ViewModel.CloseOtherDocumentsCommand.Execute(TabDocument(sender));
    private void TabCloseAll_Click(object sender, RoutedEventArgs e) => ViewModel.CloseAllDocumentsCommand.Execute(null);

    private void TabCopyPath_Click(object sender, RoutedEventArgs e)
    {
        if (TabDocument(sender) is { } doc)
        {
            ClipboardService.SetText(doc.FilePath);
            ViewModel.StatusText = Loc.F("Tab_PathCopied", doc.FilePath);
        }
    }

    private void TabShowInExplorer_Click(object sender, RoutedEventArgs e)
    {
        // This does nothing for a document whose file no longer exists on disk.
        if (TabDocument(sender) is { } doc && File.Exists(doc.FilePath))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                "/select,\"" + doc.FilePath + "\"") { UseShellExecute = true });
    }

    private void StructureTree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Walks up the visual tree, or up the logical tree for non-visual parts such as Run, until
        // the tree itself.
        for (DependencyObject? source = e.OriginalSource as DependencyObject; source != null && source != StructureTree;
            source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source))
        {
            if (source is ToggleButton) return; // the expander arrow only expands
            if (source is TreeViewItem item)
            {
                // Only nodes that carry a line open the editor. Others just end the walk.
                if (item.DataContext is StructureNode { Line: { } line })
                    ViewModel.OpenEditorAt(line);
                return;
            }
        }
    }
}
