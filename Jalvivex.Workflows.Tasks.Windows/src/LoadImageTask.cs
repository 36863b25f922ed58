/*
 * Decodes a byte array input into a System.Drawing Image through a memory stream, and emits that
 * image as output.
 */
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks.Windows;

[WorkflowTaskCategory("Platform: Windows", "Imaging")]
[WorkflowTaskInputDefinition(typeof(byte[]), Description = "The data that contains the image", IsRequired = true, IsDefault = true)]
[WorkflowTaskOutputDefinition(typeof(Image), Description = "Provides the image loaded from the given data.", IsDefault = true)]
[Description("A task that loads an image from the given data")]
public class LoadImageTask : WorkflowTaskBase
{
    public LoadImageTask()
    {
        Name = "Load Image Task";
    }

    protected override Task<bool> DoAsync(IWorkflowDataContext context)
    {
        var data = GetInput<byte[]>(context);
        // Null data logs an error and returns false, with no output set.
        if (data != null)
        {
            using (var ms = new MemoryStream(data))
            {
                // Image.FromStream detects the format from the bytes. Data that is not a supported
                // image format makes it throw ArgumentException, which is not caught here.
                SetOutput(context, Image.FromStream(ms));
            }

            Logger.LogDebug("[{Task}] image loaded", this);
            return Task.FromResult(true);
        }

        Logger.LogError("[{Task}] No image found to load", this);
        return Task.FromResult(false);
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
