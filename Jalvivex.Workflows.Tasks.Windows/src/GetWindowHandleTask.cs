/*
 * Finds a window handle and emits it. The handle comes either from evaluating ProcessQuery against
 * each running process that has a main window, or, when no query is set, from an exact title
 * search for WindowName. If SubControlName is set, the emitted handle is instead the first child
 * window of that class under the found window. The process objects in the snapshot are disposed on
 * every path.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks.Windows;

[WorkflowTaskCategory("Platform: Windows", "Environment & Operating System", ContentProperty = nameof(WindowName), AdditionalContentProperty = nameof(ProcessQuery))]
[WorkflowTaskOutputDefinition(typeof(nint), Description = "Provides the handle of the selected window.", IsDefault = true)]
[Description("A task that selects a window by its name.")]
public class GetWindowHandleTask : WorkflowTaskBase
{
    private string _processQuery;
    private string _subControlName;
    private string _windowName;

    /// <summary>
    /// The query to select the process
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Process Query")]
    [Description("The query to select the process")]
    public string ProcessQuery
    {
        get => _processQuery;
        set => SetField(ref _processQuery, value);
    }

    /// <summary>
    /// The name of the window
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Window Name")]
    [Description("The name of the window")]
    public string WindowName
    {
        get => _windowName;
        set => SetField(ref _windowName, value);
    }

    [Category("0 - Task Specific")]
    [DisplayName("Sub Control Name")]
    [Description("The name of the sub control")]
    public string SubControlName
    {
        get => _subControlName;
        set => SetField(ref _subControlName, value);
    }

    public GetWindowHandleTask()
    {
        Name = "Get Window Handle Task";
    }

    protected override Task<bool> DoAsync(IWorkflowDataContext context)
    {
        // Snapshot of all running processes, taken even when only WindowName is used, and disposed
        // in the finally block.
        var processes = Process.GetProcesses();
        try
        {
            nint hwnd;
            if (!string.IsNullOrWhiteSpace(ProcessQuery))
            {
                // The query runs against a clone, so the "processes" and "process" entries do not
                // leak into the caller's context.
                var cl = context.Clone();
                cl.Set(processes, "processes");

                foreach (var p in processes.Where(x => x.MainWindowHandle != IntPtr.Zero))
                {
                    cl["process"] = p;
                    // The query is evaluated again for each candidate, with that process set as
                    // "process". Only a boolean true selects it; any other result, including a
                    // non-bool, moves on to the next process.
                    var result = Resolve(ProcessQuery, cl);

                    if (result is bool val && val)
                    {
                        hwnd = p.MainWindowHandle;
                        SetOutput(context, GetSubControlHandle(hwnd));
                        return Task.FromResult(true);
                    }
                }

                // When no process matches, the task returns false without setting any output.
                return Task.FromResult(false);
            }

            // With no window class, WndSearcher accepts only a window whose title has the same
            // length as WindowName and starts with it, which is an exact title match. If none is
            // found the handle is zero, and it is still emitted with a result of true.
            hwnd = WndSearcher.SearchForWindow(null, WindowName);
            SetOutput(context, GetSubControlHandle(hwnd));
            return Task.FromResult(true);
        }
        catch (Exception)
        {
            // Any exception, including one thrown while resolving the query, makes the task return
            // false instead of propagating.
            return Task.FromResult(false);
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    private nint GetSubControlHandle(nint hwnd)
    {
        if (string.IsNullOrWhiteSpace(SubControlName))
            return hwnd;
        
        // SubControlName is passed to FindWindowEx as the window class, with no title filter, so
        // the first child of that class is returned, or zero when there is none.
        return NativeMethods.User32.FindWindowEx(hwnd, IntPtr.Zero, SubControlName, null);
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
