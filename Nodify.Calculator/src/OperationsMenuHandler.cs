/*
 * Opens the operations menu at the mouse position on a right click in the editor, and closes it on
 * a left click. The menu is reached through the editor's data context, which must be a
 * CalculatorViewModel or the cast throws.
 */
using Nodify.Interactivity;
using System.Windows;
using System.Windows.Input;

namespace Nodify.Calculator;

public class OperationsMenuHandler : InputElementState<NodifyEditor>
{
    private OperationsMenuViewModel ViewModel => ((CalculatorViewModel)((FrameworkElement)Element).DataContext).OperationsMenu;

    private static readonly InputGesture OpenGesture = new Nodify.Interactivity.MouseGesture(MouseAction.RightClick);
    private static readonly InputGesture CloseGesture = new Nodify.Interactivity.MouseGesture(MouseAction.LeftClick);

    public OperationsMenuHandler(NodifyEditor element) : base(element)
    {
        // Receives already-handled events, so a left click always closes the menu; opening still
        // skips handled ones by its own check.
        ProcessHandledEvents = true;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        if(!e.Handled && OpenGesture.Matches(e.Source, e))
        {
            ViewModel.OpenAt(Element.MouseLocation);
        }
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        if(CloseGesture.Matches(e.Source, e))
        {
            ViewModel.Close();
        }
    }
}
