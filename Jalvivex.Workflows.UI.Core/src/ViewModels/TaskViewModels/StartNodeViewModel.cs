/*
 * Start node drawn dark green, with a "Trigger" input and a "Task" output, and automatic
 * generation of further inputs switched on.
 */
using Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels;
using System.Windows.Media;

namespace Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels
{
    public sealed class StartNodeViewModel : NodeViewModelBase
    {
        public StartNodeViewModel() : base()
        {
            TaskTypeColor = Colors.DarkGreen;
        }

		protected override void SetupConnectors()
		{
            AutoGenerateInputs = true;

			AddInput("Trigger");

			//Add the Output
			AddOutput("Task");
		}
    }
}
