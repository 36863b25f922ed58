/*
 * Lists the running processes that have a main window, sorted by process name, so the user can
 * pick one together with a capture rectangle (X, Y, Width, Height), a greyscale flag and two AI
 * text settings. The constructor disposes every process it filtered out. Close disposes the ones
 * it kept.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Jalvivex.Workflows.Contracts.Extensions;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

public class ScreenCaptureSelectorViewModel : ObservableObject
{
    private string _aiProfile;
    private string _aiTag;

    private bool _enableGreyScale;
    private int _height;

    private ObservableCollection<Process> _processes = [];

    private Process _selectedProcess;
    private int _width;
    private int _x;
    private int _y;

    public ObservableCollection<Process> Processes
    {
        get => _processes;
        set => SetField(ref _processes, value);
    }

    public Process SelectedProcess
    {
        get => _selectedProcess;
        set => SetField(ref _selectedProcess, value);
    }

    public bool EnableGreyScale
    {
        get => _enableGreyScale;
        set => SetField(ref _enableGreyScale, value);
    }

    public int X
    {
        get => _x;
        set => SetField(ref _x, value);
    }

    public int Y
    {
        get => _y;
        set => SetField(ref _y, value);
    }

    public int Width
    {
        get => _width;
        set => SetField(ref _width, value);
    }

    public int Height
    {
        get => _height;
        set => SetField(ref _height, value);
    }

    public string AiProfile
    {
        get => _aiProfile;
        set => SetField(ref _aiProfile, value);
    }

    public string AiTag
    {
        get => _aiTag;
        set => SetField(ref _aiTag, value);
    }

    public ScreenCaptureSelectorViewModel()
    {
        // The full array is kept so that the processes without a window can be found and disposed
        // after filtering.
        var allProcesses = Process.GetProcesses();
        Processes = new ObservableCollection<Process>(from x in allProcesses
            where x.MainWindowHandle != IntPtr.Zero
            orderby x.ProcessName
            select x);
        // Except uses Process's default equality, which is reference equality, so only the objects
        // not placed in Processes are disposed.
        foreach (var process in allProcesses.Except(Processes))
            process.Dispose();
    }

    public void Close()
    {
        // ToArray takes a snapshot before disposing. The disposed Process objects stay in
        // Processes and in SelectedProcess.
        foreach (var process in Processes.ToArray())
            process.Dispose();
    }
}
