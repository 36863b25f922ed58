/*
 * Scope node with an "In" input and fixed "Scope" and "Conclusion" outputs; loop and try/catch
 * nodes derive from it and replace this layout.
 */
using Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels;

namespace Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels
{
    public class TransactionScopeNodeViewModel : CoreTaskNodeViewModel
    {
		protected override void SetupConnectors()
		{
            AutoGenerateOutputs = false;
            AutoCleanupOutputs = false;
            AutoCleanupInputs = false;

			//Add the Input
			AddInput("In");

			//Add the Output
			AddOutput("Scope");

			AddOutput("Conclusion");
		}
    }

}
