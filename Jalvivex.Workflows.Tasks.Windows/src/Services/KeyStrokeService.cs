using System.Collections.Generic;

namespace Jalvivex.Workflows.Tasks.Windows.Services;

/// <summary>Windows virtual-key codes, and the keys a typed text stands for.</summary>
public static class KeyStrokeService
{
    public enum VirtualKeys : ushort
    {
        Back = 0x08, Tab = 0x09, Return = 0x0D, Shift = 0x10, Control = 0x11, Menu = 0x12, Pause = 0x13,
        Capital = 0x14, Escape = 0x1B, Space = 0x20, Prior = 0x21, Next = 0x22, End = 0x23, Home = 0x24,
        Left = 0x25, Up = 0x26, Right = 0x27, Down = 0x28, Snapshot = 0x2C, Insert = 0x2D, Delete = 0x2E,
        D0 = 0x30, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        A = 0x41, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LWin = 0x5B, RWin = 0x5C,
        NumPad0 = 0x60, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
        F1 = 0x70, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>
    /// One key per letter, digit or space of the text (their virtual-key code is the upper-case
    /// character code); other characters have no key of their own and are skipped.
    /// </summary>
    public static List<VirtualKeys> Convert(string keys)
    {
        var result = new List<VirtualKeys>();
        foreach (var c in keys ?? string.Empty)
        {
            var upper = char.ToUpperInvariant(c);
            if (upper is >= 'A' and <= 'Z' or >= '0' and <= '9' or ' ')
                result.Add((VirtualKeys)upper);
        }
        return result;
    }
}
