/*
 * Decision node with a fixed connector set: one "In" input and two branch outputs, "Then" and
 * "Else", with automatic generation and cleanup of connectors turned off.
 */
namespace Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels
{
    public class DecisionTaskNodeViewModel : CoreTaskNodeViewModel
    {
        protected override void SetupConnectors()
        {
            //Get rid of the Generation Outputs
            AutoGenerateOutputs = false;

            AutoCleanupOutputs = false;
            AutoCleanupInputs = false;

            AddInput("In");


			//Add the Output
			AddOutput("Then");

			AddOutput("Else");
		}

        public DecisionTaskNodeViewModel() : base()
        {
        }
    }
}
