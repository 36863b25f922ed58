/*
 * Trigger nodes whose SetupConnectors adds only a "Task" output; the base is dark orange and the
 * core variant recolors to tomato.
 */
using Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels;
using System.Windows.Media;

namespace Jalvivex.Workflows.UI.Core.ViewModels.TriggerViewModel
{
	public class TriggerNodeViewModel : NodeViewModelBase
	{
        public TriggerNodeViewModel() : base()
        {
            TaskTypeColor = Colors.DarkOrange;
        }

		protected override void SetupConnectors()
		{
            //Get rid of the Generation Outputs
            AutoGenerateOutputs = false;

            //Add the Output
            AddOutput("Task");
		}
    }

    public class CoreTriggerNodeViewModel : TriggerNodeViewModel
    {
        public CoreTriggerNodeViewModel() : base()
        {
            // Runs after the base constructor has set DarkOrange, so this color is the one that
            // stays.
            TaskTypeColor = Colors.Tomato;
        }
    }
}
