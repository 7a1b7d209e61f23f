/*
 * Checks the volume that holds a path for signs that its disk is asleep or failing, and reports
 * only through log warnings. CheckForDiskHibernation first asks Windows for the volume's
 * information and warns if that fails. For drive-letter roots it then opens the drive as a device
 * and asks for its power state through DeviceIoControl. Every failure, thrown exceptions included,
 * becomes a warning, so callers never get an error from here.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Alphaleonis.Win32.Filesystem;
using Microsoft.Win32.SafeHandles;
using Continua.Shared.Logging;
using FileAttributes = System.IO.FileAttributes;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace Continua.Shared.Utils
{
    public class DiskCheck
    {
        // kernel32.dll P/Invoke declarations
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, nint volumeNameBuffer,
            uint volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
            nint fileSystemNameBuffer, uint fileSystemNameSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            int dwDesiredAccess,
            FileShare dwShareMode,
            nint lpSecurityAttributes,
            FileMode dwCreationDisposition,
            int dwFlagsAndAttributes,
            nint hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            nint lpInBuffer,
            int nInBufferSize,
            ref bool lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            nint lpOverlapped);

        // Power management-related declarations
        const uint IOCTL_STORAGE_GET_DEVICE_POWER_STATE = 0x002D1450;

        const string _logCategory = "Disk Check";

        /// <summary>
        /// If a path is provided, check for disk hibernation at the volume's root
        /// </summary>
        /// <param name="path"></param>
        /// <param name="log"></param>
        public static void CheckForDiskHibernation(string path, ILogger log)
        {
            // A null or empty path does nothing.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            string rootPath = Path.GetPathRoot(path);

            try
            {
                // All buffers are null with zero size and the outputs are discarded; only whether
                // the call succeeds is used.
                if (!GetVolumeInformation(rootPath,
                        IntPtr.Zero,
                        0,
                        out _,
                        out _,
                        out _,
                        IntPtr.Zero,
                        0))
                {
                    log.Warning(_logCategory, $"Warning: Unable to query disk information for {rootPath}. Possible disk hibernation or failure.");
                }

                // Runs even if the volume query failed, so both warnings can appear.
                CheckForDiskLowPowerState(rootPath, log);
            }
            catch (Exception ex)
            {
                log.Warning(_logCategory, $"Warning: An error occurred when testing disk access for {rootPath}: {ex.Message}.");
            }
        }

        /// <summary>
        /// Access 0 opens the device without read or write rights. FileMode.Open has the same value
        /// as the Win32 OPEN_EXISTING disposition, so the device must already exist.
        /// </summary>
        private static SafeFileHandle CreateFile(string path)
        {
            return CreateFile(path, 0, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero);
        }

        private static void CheckForDiskLowPowerState(string rootPath, ILogger log)
        {
            try
            {
                // Only roots of the form "X:" go on. A UNC root such as "\\server\share\" is
                // skipped without a warning.
                if (string.IsNullOrEmpty(rootPath) || rootPath.Length < 2 || rootPath[1] != ':')
                {
                    return;
                }

                char driveLetter = rootPath[0];
                // A root of "C:\" gives the device path "\\.\C:".
                using (SafeFileHandle handle = CreateFile($@"\\.\{driveLetter}:"))
                {
                    if (handle.IsInvalid)
                    {
                        log.Warning(_logCategory, $"Warning: File handle was invalid when testing disk access for {rootPath}.");
                    }

                    bool isPoweredOn = false;
                    // Marshal.SizeOf of bool is 4, the size of the Win32 BOOL that receives the
                    // result.
                    int spinStateSize = Marshal.SizeOf(typeof(bool));

                    if (!DeviceIoControl(
                            handle,
                            IOCTL_STORAGE_GET_DEVICE_POWER_STATE,
                            IntPtr.Zero,
                            0,
                            ref isPoweredOn,
                            spinStateSize,
                            out _,
                            IntPtr.Zero))
                    {
                        int errorCode = Marshal.GetLastWin32Error();
                        switch (errorCode)
                        {
                            // Treated as the device not supporting the power query, so nothing is
                            // logged.
                            case 1: // ERROR_INVALID_FUNCTION  
                                return;
                            case 2: // ERROR_FILE_NOT_FOUND  
                            case 3: // ERROR_PATH_NOT_FOUND  
                                log.Warning(_logCategory, $"Warning: Disk {rootPath} does not exist.");
                                return;
                            case 5: // ERROR_ACCESS_DENIED  
                                log.Warning(_logCategory, $"Warning: Access denied when querying disk power state for {rootPath}.");
                                break;
                            case 6: // ERROR_INVALID_HANDLE  
                                log.Warning(_logCategory, $"Warning: File handle was invalid when testing disk access for {rootPath}.");
                                break;
                            case 112: // ERROR_DISK_FULL  
                                log.Warning(_logCategory, $"Warning: Disk {rootPath} is out of space.");
                                break;
                            default:
                                log.Warning(_logCategory, $"Warning: Unable to query disk power state for {rootPath}. Possible disk hibernation or failure. Error code: {errorCode}");
                                break;
                        }
                        // Every failed query ends here, whether or not a warning was logged.
                        return;
                    }

                    // False means the device reported it is not powered on.
                    if (isPoweredOn == false)
                    {
                        log.Warning(_logCategory, $"Warning: Disk {rootPath} is in low-power mode.");
                    }
                }
            }
            catch (Exception ex) 
            {
                log.Warning(_logCategory, $"Warning: An error occurred when testing disk access for {rootPath}: {ex.Message}.");
            }
        }
    }
}
