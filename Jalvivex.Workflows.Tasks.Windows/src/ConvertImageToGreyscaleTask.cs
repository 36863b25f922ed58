/*
 * Reads an image input, converts it to grey scale through ScreenCaptureService, and emits the
 * result as this task's output.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Tasks.Windows.Services;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks.Windows;

[WorkflowTaskCategory("Platform: Windows", "Imaging")]
[WorkflowTaskInputDefinition(typeof(System.Drawing.Image), Description = "The image to convert to greyscale.", IsRequired = true, IsDefault = true)]
[WorkflowTaskOutputDefinition(typeof(System.Drawing.Image), Description = "Provides the greyscale-converted image.", IsDefault = true)]
[Description("A task that converts an image to greyscale")]
public class ConvertImageToGreyscaleTask : WorkflowTaskBase
{
    public ConvertImageToGreyscaleTask()
    {
        Name = "Convert Image To Greyscale Task";
    }

    protected override Task<bool> DoAsync(IWorkflowDataContext context)
    {
        var image = GetInput<System.Drawing.Image>(context);
        // The input must be a Bitmap at run time, because any other Image type makes the cast
        // throw. The input image itself is not disposed here.
        image = ScreenCaptureService.ConvertToGrayScale((System.Drawing.Bitmap)image);
        
        SetOutput(context, image);

        Logger.LogDebug("[{Task}] Image grey scaled", this);
        // Always reports success; a null input is passed straight on to the conversion.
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
