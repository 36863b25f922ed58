using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Jalvivex.Workflows.Tasks.Windows.NativeMethods;

namespace Jalvivex.Workflows.Tasks.Windows.Services;

/// <summary>Raises <see cref="KeyboardPressed"/> for every key event of the session, through a low-level keyboard hook.</summary>
public sealed class GlobalKeyboardHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;

    public enum KeyboardState
    {
        KeyDown = 0x0100,
        KeyUp = 0x0101,
        SysKeyDown = 0x0104,
        SysKeyUp = 0x0105
    }

    /// <summary>The KBDLLHOOKSTRUCT the hook receives.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LowLevelKeyboardInputEvent
    {
        public int VirtualCode;
        public int HardwareScanCode;
        public int Flags;
        public int TimeStamp;
        public IntPtr AdditionalInformation;
    }

    // Held in a field so the delegate outlives the native hook that calls it.
    private readonly User32.LowLevelKeyboardProc _hookProc;
    private IntPtr _hookHandle;

    public event EventHandler<GlobalKeyboardHookEventArgs> KeyboardPressed;

    public GlobalKeyboardHook()
    {
        _hookProc = LowLevelKeyboardProc;
        _hookHandle = User32.SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, Marshal.GetHINSTANCE(typeof(GlobalKeyboardHook).Module), 0);
        if (_hookHandle == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "The keyboard hook could not be installed.");
    }

    private IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0 && Enum.IsDefined(typeof(KeyboardState), wParam.ToInt32()))
        {
            var data = Marshal.PtrToStructure<LowLevelKeyboardInputEvent>(lParam);
            KeyboardPressed?.Invoke(this, new GlobalKeyboardHookEventArgs(data, (KeyboardState)wParam.ToInt32()));
        }
        return User32.CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        if (_hookHandle == IntPtr.Zero)
            return;
        User32.UnhookWindowsHookEx(_hookHandle);
        _hookHandle = IntPtr.Zero;
    }
}

public sealed class GlobalKeyboardHookEventArgs(GlobalKeyboardHook.LowLevelKeyboardInputEvent keyboardData, GlobalKeyboardHook.KeyboardState keyboardState) : EventArgs
{
    public GlobalKeyboardHook.LowLevelKeyboardInputEvent KeyboardData { get; } = keyboardData;
    public GlobalKeyboardHook.KeyboardState KeyboardState { get; } = keyboardState;
}
