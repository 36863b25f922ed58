/*
 * A context-menu entry that pairs a display title with a node view model and carries a highlight
 * flag that raises change notification through the inherited SetField.
 */
using Jalvivex.Workflows.Contracts.Extensions;

namespace Jalvivex.Workflows.UI.Core.ViewModels.ContextMenu
{
    public class OperationInfoViewModel : ObservableObject
    {
        private bool _isHighlighted;

        public string Title { set; get; }
        public NodeViewModelBase Operation { set; get; }


        public bool IsHighlighted
        {
            get
            {
                return _isHighlighted;
            }
            set
            {
                SetField(ref _isHighlighted, value);
            }
        }


        public override string ToString()
        {
            // Reads like "Title - Operation", where the text after the dash is whatever
            // Operation's own ToString returns.
            return $"{Title} - {Operation}";
        }
    }
}
