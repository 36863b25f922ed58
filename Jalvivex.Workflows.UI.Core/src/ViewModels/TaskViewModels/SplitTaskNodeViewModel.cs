/*
 * Split node, the mirror of merge: connectors cleared, one unnamed input and output, and outputs
 * generated automatically.
 */
namespace Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels
{
    public sealed class SplitTaskNodeViewModel : CoreTaskNodeViewModel
    {
		protected override void SetupConnectors()
		{
            AutoGenerateOutputs = true;

            ClearConnectors();

            AddInput(null);
            AddOutput(null);
		}

        public SplitTaskNodeViewModel() : base()
        {
        }
    }
}
