/*
 * Code-behind for a chat panel. It watches the Messages collection of whichever
 * AiAssistantViewModel is the DataContext and scrolls the chat to the bottom after each added
 * message. Enter sends the prompt, while Shift+Enter is left for the text box.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jalvivex.Workflows.UI.Core.ViewModels;

namespace Jalvivex.Workflows.UI.Core.Controls;

public partial class AiAssistantView : UserControl
{
    private INotifyCollectionChanged _observedMessages;

    public AiAssistantView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing from the previous collection first stops an old view model's messages from
        // still scrolling this view.
        if (_observedMessages is not null)
        {
            _observedMessages.CollectionChanged -= OnMessagesChanged;
            _observedMessages = null;
        }

        if (e.NewValue is AiAssistantViewModel vm)
        {
            _observedMessages = vm.Messages;
            _observedMessages.CollectionChanged += OnMessagesChanged;
        }
    }

    private void OnMessagesChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != NotifyCollectionChangedAction.Add)
            return;

        // Going through the dispatcher lets the new item be laid out before the scroll.
        Dispatcher.InvokeAsync(() => ChatScrollViewer.ScrollToEnd());
    }

    private void PromptBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            return;

        if (DataContext is AiAssistantViewModel vm && vm.SendCommand.CanExecute(null))
        {
            vm.SendCommand.Execute(null);
            e.Handled = true;
        }
    }
}
