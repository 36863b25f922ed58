/*
 * Loop node whose SetupConnectors override replaces the inherited "In", "Scope", "Conclusion"
 * layout with a "Collection" input and "Iteration" and "Conclusion" outputs, auto-generation and
 * cleanup off.
 */
namespace Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels
{
    public class LoopTaskNodeViewModel : TransactionScopeNodeViewModel
    {
		protected override void SetupConnectors()
		{
            //Get rid of the Generation Outputs
            AutoGenerateOutputs = false;

            AutoCleanupOutputs = false;
            AutoCleanupInputs = false;

			AddInput("Collection");


			//Add the Output
			AddOutput("Iteration");

			AddOutput("Conclusion");
		}

        public LoopTaskNodeViewModel() : base()
        {
        }
    }

}
