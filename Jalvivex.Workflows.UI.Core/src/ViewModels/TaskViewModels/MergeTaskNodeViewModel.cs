/*
 * Merge node starting with one unnamed input and one unnamed output; outputs stay fixed.
 */
namespace Jalvivex.Workflows.UI.Core.ViewModels.TaskViewModels
{
    public sealed class MergeTaskNodeViewModel : CoreTaskNodeViewModel
    {
		protected override void SetupConnectors()
		{
            //Get rid of the Generation Outputs
            AutoGenerateOutputs = false;

            // Inputs are the side left to grow automatically, mirroring the split node.
            AutoGenerateInputs = true;

            AddInput(null);
            AddOutput(null);
		}

        public MergeTaskNodeViewModel() : base()
        {
        }
    }
}
