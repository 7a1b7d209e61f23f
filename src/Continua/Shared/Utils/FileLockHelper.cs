/*
 * Asks the Windows Restart Manager which processes hold a given file open and returns them as
 * readable strings. GetLockingProcesses opens a session under a fresh key, registers the one file,
 * queries once with no buffer to learn how many entries exist, then queries again into an array of
 * that size. Once a session has started it is ended in a finally block. Failures come back as
 * message entries in the returned list rather than as exceptions, so callers get either an empty
 * list, names with PIDs, or error text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// Helper for getting list of processes that are locking a file
    /// </summary>
    public static class FileLockHelper
    {
        /// <summary>
        /// Result code returned when more data is available
        /// </summary>
        private const int _errorMoreData = 234;

        private enum RM_APP_TYPE
        {
            RmUnknownApp = 0,
            RmMainWindow = 1,
            RmOtherWindow = 2,
            RmService = 3,
            RmExplorer = 4,
            RmConsole = 5,
            RmCritical = 1000
        }

        /// <summary>
        /// Sequential layout with inline fixed-size string buffers lets an array of these be
        /// marshalled to and from RmGetList, so field order and buffer sizes must match the native
        /// structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strAppName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string strServiceShortName;

            public RM_APP_TYPE ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;

            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        /// <summary>
        /// A process is identified by its PID paired with its start time, not by the PID alone.
        /// </summary>
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [DllImport("rstrtmgr.dll", EntryPoint= "RmStartSession", CharSet = CharSet.Auto)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll", EntryPoint= "RmRegisterResources", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle,
                                                        UInt32 nFiles,
                                                        string[] rgsFilenames,
                                                        UInt32 nApplications,
                                                        [In] RM_UNIQUE_PROCESS[] rgApplications,
                                                        UInt32 nServices,
                                                        string[] rgsServiceNames);

        /// <summary>
        /// No CharSet is given here, so the CharSet.Auto on RM_PROCESS_INFO governs how its string
        /// buffers are marshalled.
        /// </summary>
        [DllImport("rstrtmgr.dll", EntryPoint= "RmGetList")]
        private static extern int RmGetList(uint dwSessionHandle,
                                            out uint pnProcInfoNeeded,
                                            ref uint pnProcInfo,
                                            [In, Out] RM_PROCESS_INFO[] rgAffectedApps,
                                            ref uint lpdwRebootReasons);

        [DllImport("rstrtmgr.dll", EntryPoint= "RmEndSession")]
        private static extern int RmEndSession(uint pSessionHandle);

        /// <summary>
        /// Find out what processes are using this file
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static List<string> GetLockingProcesses(string filePath)
        {
            var result = new List<string>();
            try
            {
                // The "N" format gives 32 hex digits without hyphens, so each call opens its own
                // separately keyed session.
                var key = Guid.NewGuid().ToString("N");
                int res = RmStartSession(out uint handle, 0, key);

                // A nonzero result means no session was opened, so the code returns before the try
                // block and never calls RmEndSession.
                if (res != 0)
                    return result;

                try
                {
                    var resources = new string[] { filePath };
                    // Only the file is registered; the application and service counts are zero and
                    // their arrays are null.
                    res = RmRegisterResources(handle, (uint)resources.Length,
                                                        resources,
                                                        0,
                                                        null,
                                                        0,
                                                        null);

                    if (res != 0)
                        return result;

                    uint pnProcInfoNeeded = 0u;
                    uint pnProcInfo = 0u;
                    uint lpdwRebootReasons = 0u;

                    // This first call passes a null buffer with zero capacity, so it fills only
                    // pnProcInfoNeeded, the number of entries the second call must make room for.
                    res = RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, null, ref lpdwRebootReasons);

                    // If everything is okay, there are no processes holding a lock to the file.
                    // We would get the same result if the  processes do not support Restart Manager.
                    if (res == 0 && pnProcInfoNeeded == 0u)
                    {
                        return result;
                    }
                    // Any apps that do not support restart manager api
                    // will be found here
                    if (res == _errorMoreData && pnProcInfoNeeded == 0u)
                    {
                        return result;
                    }

                    switch (res)
                    {
                        case 0: // ERROR_SUCCESS                    
                        case _errorMoreData:
                            // The array is sized to the reported count, and that count is passed
                            // as the capacity; if the second call returns anything but zero,
                            // nothing is added to the list. For example, with pnProcInfoNeeded 2,
                            // two entries are allocated and read back.
                            RM_PROCESS_INFO[] processInfo = new RM_PROCESS_INFO[pnProcInfoNeeded];
                            pnProcInfo = pnProcInfoNeeded;

                            // Get the list
                            res = RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, processInfo, ref lpdwRebootReasons);
                            if (res == 0)
                            {
                                foreach (RM_PROCESS_INFO pi in processInfo)
                                {
                                    // Each entry reads like "Editor (PID: 1234)".
                                    result.Add($"{pi.strAppName} (PID: {pi.Process.dwProcessId})");
                                }
                            }
                            break;
                        default:
                            // Failed
                            result.Add($"Failed to find locking processes: first RmGetList failed with result {res}");
                            break;
                    }
                }
                finally
                {
                    // This also runs after the early returns inside the try block, such as a
                    // failed registration or an empty list.
                    RmEndSession(handle);
                }

            }
            catch(Exception e)
            {
                // Any exception, including one raised while loading the native library, becomes a
                // single message entry in the result.
                result.Add($"Failed to find locking processes: {e.Message})");
            }

            return result;

        }
    }
}
