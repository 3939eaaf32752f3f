using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pelmeto.MarkDownTools.App.Ui;

/// <summary>
/// A simple, selectable text window with a Close button.
/// Deliberately just a read-only text box: selection and Ctrl+C are standard and it's easy to copy out of.
/// </summary>
public sealed class TextWindow : Window
{
    public TextWindow(string title, string text)
    {
        // The title carries the app name after a dash, e.g. "Log – " followed by the app title.
        Title = title + " – " + Loc.T("AppTitle");
        Width = 860;
        Height = 620;
        // Applied after Width and Height are set so it works on the 860 by 620 size.
        WindowFit.Apply(this);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        // IsCancel and IsDefault both bind to this button, so Esc and Enter close the window.
        var closeButton = new Button
        {
            Content = Loc.T("Button_Close"),
            MinWidth = 90,
            IsCancel = true,
            IsDefault = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(10),
        };
        closeButton.Click += (_, _) => Close();

        var box = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8),
        };

        var root = new DockPanel();
        // The button is added first and docked bottom, so the text box fills the rest as the last
        // child.
        DockPanel.SetDock(closeButton, Dock.Bottom);
        root.Children.Add(closeButton);
        root.Children.Add(box);
        Content = root;
    }
}
