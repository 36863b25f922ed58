using System;
using System.Text;
using Jalvivex.Workflows.Tasks.Windows.NativeMethods;

namespace Jalvivex.Workflows.Tasks.Windows;

/// <summary>
/// Finds a top-level window by title, and by class name when one is given, by walking all top-level
/// windows.
/// </summary>
public class WndSearcher
{
    public static nint SearchForWindow(string wndclass, string title)
    {
        var sd = new User32.SearchData { Wndclass = wndclass, Title = title };
        // A handle of zero is returned when no window matches.
        User32.EnumWindows(EnumProc, ref sd);
        return sd.hWnd;
    }

    public static bool EnumProc(nint hWnd, ref User32.SearchData data)
    {
        // Check classname and title 
        // This is different from FindWindow() in that the code below allows partial matches
        var sb = new StringBuilder(1024);
        // The buffer holds 1024 characters, so longer class names or titles are cut short.
        User32.GetClassName(hWnd, sb, sb.Capacity);
        if (!string.IsNullOrWhiteSpace(data.Wndclass) && sb.ToString().StartsWith(data.Wndclass))
        {
            sb.Clear();
            // Comparing lengths first makes the prefix test on the title an exact match, so only
            // the class name can match by prefix.
            if (User32.GetWindowTextLength(hWnd) == data.Title.Length &&
                User32.GetWindowText(hWnd, sb, sb.Capacity) &&
                sb.ToString().StartsWith(data.Title))
            {
                data.hWnd = hWnd;
                return false; // Found the window, stop enumerating
            }
        }

        // A window is also accepted on its title alone, even when its class doesn't match
        // Wndclass.
        sb.Clear();
        // A null Title never matches, because the null-conditional length is never equal to an
        // int.
        if (User32.GetWindowTextLength(hWnd) == data.Title?.Length &&
            User32.GetWindowText(hWnd, sb, sb.Capacity) &&
            sb.ToString().StartsWith(data.Title))
        {
            data.hWnd = hWnd;
            return false; // Found the window, stop enumerating
        }

        return true; // Keep enumerating
    }
}
