/*
 * Disposes the image given as input, so a workflow can free a captured or loaded image once later
 * steps no longer need it.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks.Windows;

[WorkflowTaskCategory("Platform: Windows", "Runtime")]
[WorkflowTaskInputDefinition(typeof(System.Drawing.Image), Description = "The image to dispose.", IsRequired = true, IsDefault = true)]
[Description("A task that disposes an image")]
public class DisposeImageTask : WorkflowTaskBase
{
    public DisposeImageTask()
    {
        Name = "Dispose Image Task";
    }

    protected override Task<bool> DoAsync(IWorkflowDataContext context)
    {
        var image = GetInput<System.Drawing.Image>(context);
        // A missing image is not an error: it is only logged at debug level, and the task returns
        // true in both branches.
        if (image != null)
        {
            // After this, later tasks that read the same Image object from the context can no
            // longer draw or save it.
            image.Dispose();
            Logger.LogDebug("[{Task}] image disposed", this);
        }
        else
        {
            Logger.LogDebug("[{Task}] No image found to dispose", this);
        }

        return Task.FromResult(true);
    }

    protected override Task<bool> DoSetupAsync()
    {
        return Task.FromResult(true);
    }

    protected override Task<bool> DoTearDownAsync()
    {
        return Task.FromResult(true);
    }
}
