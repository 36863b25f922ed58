/*
 * Try/catch node that clears existing connectors, then lays out an "In" input with "Try" and
 * "Conclusion" outputs, with generation and cleanup off.
 */
namespace Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels
{
    public class TryCatchTaskNodeViewModel : TransactionScopeNodeViewModel
    {
		protected override void SetupConnectors()
		{
            AutoGenerateOutputs = false;
            AutoCleanupOutputs = false;
            AutoCleanupInputs = false;

            ClearConnectors();

			AddInput("In");

			AddOutput("Try");

			AddOutput("Conclusion");
		}

        public TryCatchTaskNodeViewModel() : base()
        {
        }
    }
}
