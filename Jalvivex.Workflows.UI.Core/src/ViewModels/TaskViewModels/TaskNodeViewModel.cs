/*
 * Default task nodes with an "In" input and an "Out" output.
 */
using System.Windows.Media;

namespace Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels
{
	public class TaskNodeViewModel : NodeViewModelBase
	{
		protected override void SetupConnectors()
		{
			AddInput("In");


			//Add the Output
			AddOutput("Out");
		}
	}
    /// <summary>
    /// Shared dark red base; the shown subclasses override SetupConnectors but keep this color.
    /// </summary>
    public class CoreTaskNodeViewModel : TaskNodeViewModel
    {
        public CoreTaskNodeViewModel() : base()
        {
            TaskTypeColor = Colors.DarkRed;
        }
    } 
}
