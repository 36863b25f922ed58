using System.Collections.Generic;
using Jalvivex.Workflows.UI.Core.NativeMethods;
using Microsoft.Win32;

namespace Jalvivex.Workflows.UI.Core;

/// <summary>A file extension that opens with a program, under a named file type.</summary>
public class FileAssociation
{
    public string Extension { get; set; }

    public string ProgId { get; set; }

    public string FileTypeDescription { get; set; }

    public string ExecutableFilePath { get; set; }

    /// <summary>Arguments after the program, such as "%1" for the opened file.</summary>
    public IList<string> Parameters { get; set; } = [];
}

/// <summary>Registers file associations for the current user (HKCU\Software\Classes).</summary>
public static class FileAssociations
{
    /// <summary>Writes the associations that differ and tells the shell when anything changed.</summary>
    public static void EnsureAssociationsSet(params FileAssociation[] associations)
    {
        var changed = false;
        foreach (var association in associations)
        {
            var command = $"\"{association.ExecutableFilePath}\" {string.Join(" ", association.Parameters)}".TrimEnd();
            changed |= SetValue($@"Software\Classes\{association.Extension}", association.ProgId);
            changed |= SetValue($@"Software\Classes\{association.ProgId}", association.FileTypeDescription);
            changed |= SetValue($@"Software\Classes\{association.ProgId}\shell\open\command", command);
        }

        if (changed)
        {
            Shell32.SHChangeNotify(Shell32.SHCNE_ASSOCCHANGED, Shell32.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }
    }

    private static bool SetValue(string keyPath, string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(keyPath);
        if (key.GetValue(null) as string == value)
        {
            return false;
        }

        key.SetValue(null, value);
        return true;
    }
}
