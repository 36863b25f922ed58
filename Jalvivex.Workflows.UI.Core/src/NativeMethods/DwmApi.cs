using System;
using System.Runtime.InteropServices;

namespace Jalvivex.Workflows.UI.Core.NativeMethods;

/// <summary>dwmapi.dll: window attributes such as the dark title bar.</summary>
public static class DwmApi
{
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, int[] attributeValue, int attributeSize);
}
