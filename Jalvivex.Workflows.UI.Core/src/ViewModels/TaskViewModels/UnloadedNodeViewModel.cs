/*
 * Node drawn dim gray that keeps the default "In" and "Out" connectors and stores a type name as a
 * string.
 */
using Newtonsoft.Json.Linq;
using System.Windows.Media;

namespace Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels
{
    public class UnloadedNodeViewModel : TaskNodeViewModel
    {
        public string OriginalTypeName { set; get; }


        public UnloadedNodeViewModel() : base()
        {
            TaskTypeColor = Colors.DimGray;
        }
    }
}
