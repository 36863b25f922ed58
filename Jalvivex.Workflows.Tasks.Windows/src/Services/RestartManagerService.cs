/*
 * Finds the processes that hold a file or directory open and returns live Process objects, which
 * the caller must dispose. For a directory, it first looks for running processes whose main
 * executable lies under that directory. It then asks the Windows Restart Manager about the path
 * and everything beneath it. A shared set of process ids stops the two passes from adding the same
 * process twice. Errors from native calls and per-process lookups end quietly instead of throwing,
 * so the result may be partial.
 */
using Jalvivex.Workflows.Tasks.Windows.NativeMethods;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Jalvivex.Workflows.Tasks.Windows.Services;

public static class RestartManagerService
{
    public static List<System.Diagnostics.Process> FindLockingProcesses(string path)
    {
        // A null or blank path gives an empty list without querying the system.
        if (string.IsNullOrWhiteSpace(path))
        {
            return new List<System.Diagnostics.Process>();
        }

        var foundPids = new HashSet<int>();
        var result = new List<System.Diagnostics.Process>();

        // Only directories get the main-module scan; a file path goes straight to Restart Manager.
        if (Directory.Exists(path))
        {
            FindProcessesByMainModule(path, foundPids, result);
        }

        FindProcessesViaRestartManager(path, foundPids, result);

        return result;
    }

    private static void FindProcessesByMainModule(string directoryPath, HashSet<int> foundPids, List<Process> result)
    {
        // Trimming the separator and adding exactly one back makes both "C:\app" and "C:\app\"
        // give the prefix "C:\app\", so "C:\app2\x.exe" does not match.
        var normalizedDir = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar);
        var dirPrefix = normalizedDir + Path.DirectorySeparatorChar;

        foreach (var process in Process.GetProcesses())
        {
            // Reading MainModule can throw for protected or exited processes; those are skipped
            // and disposed.
            try
            {
                var mainModulePath = process.MainModule?.FileName;
                if (mainModulePath != null && mainModulePath.StartsWith(dirPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    foundPids.Add(process.Id);
                    result.Add(process);
                    // Matched processes go to the caller undisposed; every other process falls
                    // through and is disposed.
                    continue;
                }
            }
            catch (Exception) { }

            process.Dispose();
        }
    }

    private static void FindProcessesViaRestartManager(string path, HashSet<int> foundPids, List<Process> result)
    {
        var resources = new List<string>();
        var fullPath = Path.GetFullPath(path);

        if (File.Exists(fullPath))
        {
            resources.Add(fullPath);
        }
        else if (Directory.Exists(fullPath))
        {
            resources.Add(fullPath);

            try
            {
                // Every subdirectory and file is registered, and any enumeration error abandons
                // this whole pass.
                resources.AddRange(Directory.GetDirectories(fullPath, "*", SearchOption.AllDirectories));
                resources.AddRange(Directory.GetFiles(fullPath, "*", SearchOption.AllDirectories));
            }
            catch (Exception)
            {
                return;
            }
        }
        else
        {
            return;
        }

        if (resources.Count == 0)
        {
            return;
        }

        var resourceArray = resources.ToArray();

        var sessionKey = new StringBuilder(33);
        var result_session = RestartManager.RmStartSession(out var sessionHandle, 0, sessionKey);
        if (result_session != 0)
        {
            return;
        }

        try
        {
            var result_reg = RestartManager.RmRegisterResources(
                sessionHandle,
                (uint)resourceArray.Length,
                resourceArray,
                0, null,
                0, null);

            if (result_reg != 0)
            {
                return;
            }

            uint pnProcInfoNeeded = 0;
            var count = 0u;
            uint lpdwRebootReasons = 0;

            // With a null array and zero count, this call only reports how many entries are
            // needed; its return code is ignored.
            RestartManager.RmGetList(sessionHandle, out pnProcInfoNeeded, ref count, null, ref lpdwRebootReasons);

            if (pnProcInfoNeeded == 0)
            {
                return;
            }

            count = pnProcInfoNeeded;
            var processInfos = new RestartManager.RM_PROCESS_INFO[count];
            // If the list grew since the sizing call, this returns nonzero and the pass ends with
            // nothing added.
            var resultList = RestartManager.RmGetList(sessionHandle, out pnProcInfoNeeded, ref count, processInfos, ref lpdwRebootReasons);
            if (resultList != 0)
            {
                return;
            }

            for (var i = 0; i < count; i++)
            {
                var pid = (int)processInfos[i].Process.dwProcessId;
                // Add returns false for ids already found by the main-module scan, so no process
                // is listed twice.
                if (foundPids.Add(pid))
                {
                    try
                    {
                        result.Add(Process.GetProcessById(pid));
                    }
                    catch (Exception)
                    {
                        // Process may have exited
                    }
                }
            }
        }
        finally
        {
            // Runs on every exit after a successful start, including the early returns above.
            RestartManager.RmEndSession(sessionHandle);
        }
    }
}
