/*
 * Captures a window as a System.Drawing image, either the whole window or a sub-rectangle given by
 * X, Y, W and H, optionally in grey scale, and emits it as output. The window comes from the main
 * window handle of the Process input, or else from the handle input. DoSetupAsync must run before
 * DoAsync, because it creates the capture service that DoAsync calls. The latest capture is kept
 * in a field so it can be disposed at the start of the next run, after the children have run, or
 * at teardown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Tasks.Windows.Services;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks.Windows;

[WorkflowTaskCategory("Platform: Windows", "Imaging")]
[WorkflowTaskInputDefinition(typeof(Process), Description = "The process that needs to get captured", IsDefault = true, IsRequired = true)]
[WorkflowTaskInputDefinition(typeof(nint), Description = "The handle of the windows that needs to get captured", IsOptional = true)]
[WorkflowTaskOutputDefinition(typeof(System.Drawing.Image), Description = "Emits the captures picture", IsDefault = true)]
[Description("A task that captures an image of a window or a process")]
public class CaptureImageTask : WorkflowTaskBase
{
    private int _h;
    /// <summary>
    /// Most recent capture, kept so DisposeImage can release it; the reference is not cleared after
    /// disposal.
    /// </summary>
    private System.Drawing.Image _image;
    private ScreenCaptureService _screenCaptureService;
    private bool _useGreyScale;
    private int _w;
    private int _x;
    private int _y;

    /// <summary>
    /// If true the image will be captured in grey scale.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Use GreyScale")]
    [Description("If true the image will be captured in grey scale.")]
    public bool UseGreyScale
    {
        get => _useGreyScale;
        set => SetField(ref _useGreyScale, value);
    }

    /// <summary>
    /// The x coordinate of the top left corner of the rectangle to capture.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("X")]
    [Description("The x coordinate of the top left corner of the rectangle to capture.")]
    public int X
    {
        get => _x;
        set => SetField(ref _x, value);
    }

    /// <summary>
    /// The y coordinate of the top left corner of the rectangle to capture.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Y")]
    [Description("The y coordinate of the top left corner of the rectangle to capture.")]
    public int Y
    {
        get => _y;
        set => SetField(ref _y, value);
    }

    /// <summary>
    /// The width of the rectangle to capture.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Width")]
    [Description("The width of the rectangle to capture.")]
    public int W
    {
        get => _w;
        set => SetField(ref _w, value);
    }

    /// <summary>
    /// The height of the rectangle to capture.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Height")]
    [Description("The height of the rectangle to capture.")]
    public int H
    {
        get => _h;
        set => SetField(ref _h, value);
    }

    /// <summary>
    /// If true the image will be disposed after capturing it.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Auto Dispose")]
    [Description("If true the image will be disposed after capturing it.")]
    public bool AutoDispose
    {
        get => _autoDispose;
        set => SetField(ref _autoDispose, value);
    }

    /// <summary>
    /// Defaults to true, so a new task disposes each capture once its children have finished with
    /// it.
    /// </summary>
    private bool _autoDispose = true;

    public CaptureImageTask()
    {
        Name = "Capture Image Task";
    }

    protected override async Task<bool> DoAsync(IWorkflowDataContext context)
    {
        // Releases the previous run's image before capturing a new one, so repeated runs do not
        // keep earlier bitmaps alive.
        if (AutoDispose)
            DisposeImage();

        // A missing Process input yields null here: null compared with 0 is not equal, so the
        // second GetInput returns null again. A process whose Id is 0 is also treated as absent,
        // and the handle input is used instead.
        var process = GetInput<Process>(context)?.Id != 0 ? GetInput<Process>(context) : null;
        nint hwnd = process != null ? process.MainWindowHandle : GetInput<nint>(context);

        // With no handle the task only logs a warning and still returns true; no output is set.
        if (hwnd == IntPtr.Zero)
        {
            Logger.LogWarning("[{Task}] Image captured of process - ERROR NO HANDLE FOUND", this);
            return true;
        }

        // Both sizes must be positive to capture a rectangle. For example, W = 200 and H = 0 falls
        // through to a whole-window capture, and X and Y are then ignored.
        if (W > 0 && H > 0)
        {
            var img2 = await _screenCaptureService.CaptureRectangleAsync(hwnd, X, Y, W, H, UseGreyScale);
            SetOutput<System.Drawing.Image>(context, img2, true);
            _image = img2;
        }
        else
        {
            var img = await _screenCaptureService.CaptureWindowAsync(hwnd, UseGreyScale);
            SetOutput(context, img);
            _image = img;
        }

        Logger.LogDebug("[{Task}] Image captured of handle {Handle}", this, hwnd);

        // Children run here, before DisposeImage, so they can use the image while it is still
        // valid; this path returns false rather than true.
        if (AutoDispose)
        {
            await DoExecuteChildrenTasksAsync(context, false);
            DisposeImage();
            return false;
        }

        return true;
    }

    private void DisposeImage()
    {
        _image?.Dispose();
    }

    /// <summary>
    /// Creates the capture service used by DoAsync; without setup, DoAsync would dereference a null
    /// service.
    /// </summary>
    protected override Task<bool> DoSetupAsync()
    {
        _screenCaptureService = new ScreenCaptureService();
        return Task.FromResult(true);
    }

    /// <summary>
    /// Releases the last image whatever AutoDispose is set to.
    /// </summary>
    protected override Task<bool> DoTearDownAsync()
    {
        DisposeImage();
        return Task.FromResult(true);
    }
}
