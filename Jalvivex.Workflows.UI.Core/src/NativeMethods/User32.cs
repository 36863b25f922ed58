using System;
using System.Runtime.InteropServices;

namespace Jalvivex.Workflows.UI.Core.NativeMethods;

/// <summary>user32.dll: releases icon handles the shell hands out.</summary>
public static class User32
{
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyIcon(IntPtr hIcon);
}
