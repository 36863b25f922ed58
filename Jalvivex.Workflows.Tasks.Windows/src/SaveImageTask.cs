/*
 * Encodes an image input into a byte array in the chosen ImageFormat, PNG unless changed, and
 * emits the bytes as output. It reverses LoadImageTask's decoding, so the two can be chained.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks.Windows;

[WorkflowTaskCategory("Platform: Windows", "Imaging")]
[WorkflowTaskInputDefinition(typeof(Image), Description = "The image to save.", IsRequired = true, IsDefault = true)]
[WorkflowTaskOutputDefinition(typeof(byte[]), Description = "Provides the image data as a byte array.", IsDefault = true)]
[Description("A task that saves an image to a byte array")]
public class SaveImageTask : WorkflowTaskBase
{
    /// <summary>
    /// PNG by default, a lossless format, so saving and then reloading keeps the pixels unchanged.
    /// </summary>
    private ImageFormat _imageFormat = ImageFormat.Png;

    /// <summary>
    /// The format to save the image in.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Image Format")]
    [Description("The format to save the image in.")]
    public ImageFormat ImageFormat
    {
        get => _imageFormat;
        set => SetField(ref _imageFormat, value);
    }

    public SaveImageTask()
    {
        Name = "Save Image Task";
    }

    protected override Task<bool> DoAsync(IWorkflowDataContext context)
    {
        var image = GetInput<Image>(context);
        // The input image is left open; it has to be disposed separately, for example with
        // DisposeImageTask.
        if (image != null)
        {
            // Encodes into memory only; nothing is written to disk.
            using (MemoryStream ms = new MemoryStream())
            {
                image?.Save(ms, ImageFormat);
                // ToArray copies just the bytes written, so the output stays valid after the
                // stream is disposed.
                SetOutput(context, ms.ToArray());
            }

            Logger.LogDebug("[{Task}] image saved", this);

            return Task.FromResult(true);
        }

        // A missing image is logged at debug level and the task returns false, with no output set.
        Logger.LogDebug("[{Task}] No image found to save", this);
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
