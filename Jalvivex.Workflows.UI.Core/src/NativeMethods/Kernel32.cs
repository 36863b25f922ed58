using System.Runtime.InteropServices;

namespace Jalvivex.Workflows.UI.Core.NativeMethods;

/// <summary>kernel32.dll: the console the desktop host attaches for its log output.</summary>
public static class Kernel32
{
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AllocConsole();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FreeConsole();
}
