/*
 * For-each node with a "Collection" input and "Iteration" and "Conclusion" outputs, fixed by
 * turning automatic generation and cleanup off.
 */
namespace Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels
{
    public class ForEachTaskNodeViewModel : LoopTaskNodeViewModel
    {
		protected override void SetupConnectors()
		{
            //Get rid of the Generation Outputs
            AutoGenerateOutputs = false;

            AutoCleanupOutputs = false;
            AutoCleanupInputs = false;

            // Empties the connector list before adding, a step the LoopTaskNodeViewModel override
            // it replaces does not take.
            ClearConnectors();
			AddInput("Collection");

			//Add the Output
			AddOutput("Iteration");

			AddOutput("Conclusion");
		}

        public ForEachTaskNodeViewModel() : base()
        {
        }
    }
}
