/*
 * Hosts a SetupViewModel and keeps the message list scrolled to its newest entry. While a fix is
 * running, closing cancels it and keeps the window open. Otherwise, closing records setup as
 * completed for the installed version before the window closes.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace Pelmeto.MarkDownTools.App.Ui;

public partial class SetupWindow : Window
{
    private readonly SetupViewModel _vm;

    public SetupWindow(SetupViewModel vm)
    {
        InitializeComponent();
        WindowFit.Apply(this);
        _vm = vm;
        DataContext = vm;

        ((INotifyCollectionChanged)MessageList.Items).CollectionChanged += (_, e) =>
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Deferred to background priority so the list has generated the new item before
                // scrolling to it.
                Dispatcher.BeginInvoke(() =>
                {
                    MessageList.ScrollIntoView(MessageList.Items[^1]);
                }, DispatcherPriority.Background);
            }
        };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A running action is cancelled rather than abandoned under the cursor.

        if (_vm.IsBusy)
        {
            _vm.Cancel();
            e.Cancel = true;

            return;
        }

        _vm.MarkCompleted();
        base.OnClosing(e);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
