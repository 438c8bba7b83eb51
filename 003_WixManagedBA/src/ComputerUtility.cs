using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;

namespace Wix.ManagedBA
{
    /// <summary>
    /// Facts about this computer: files, disks, memory, processor and Windows edition.
    /// </summary>
    public static class ComputerUtility
    {
        private const double BytesInGigabyte = 1024 * 1024 * 1024;

        private const string WINDOWS_VERSION_REGKEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string PRODUCT_OPTIONS_REGKEY = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions";
        private const string WORKSTATION_PRODUCT_TYPE = "WinNT";

        /// <summary>
        /// The SHA-1 of the file as upper-case hex, the form of the package hashes Burn gives.
        /// </summary>
        public static string GetFileHash(FileInfo fileInfo)
        {
            using (var stream = fileInfo.OpenRead())
            using (var sha1 = SHA1.Create())
            {
                return string.Concat(sha1.ComputeHash(stream).Select(b => b.ToString("X2")));
            }
        }

        /// <summary>
        /// Free space for the current user on the drive of the path; 0 when the path names no
        /// drive.
        /// </summary>
        public static double GetFreeDiskSpaceInGigabytes(string path)
        {
            try
            {
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace / BytesInGigabyte;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static double GetFreeMemoryInGigaBytes()
        {
            return new ComputerInfo().AvailablePhysicalMemory / BytesInGigabyte;
        }

        public static int GetLogicalCPUCores()
        {
            return Environment.ProcessorCount;
        }

        /// <summary>
        /// The Windows product name, e.g. "Windows 10 Pro"; the OS version string where there is
        /// none.
        /// </summary>
        public static string GetOSName()
        {
            return Registry.GetValue(WINDOWS_VERSION_REGKEY, "ProductName", null) as string ?? Environment.OSVersion.ToString();
        }

        /// <summary>
        /// True for a bare drive of this computer such as "D:" or "D:\".
        /// </summary>
        public static bool IsLogicalDrive(string path)
        {
            var drive = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Directory.GetLogicalDrives().Any(x => x.Equals(drive, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsPathEndsWithDirectorySeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) || path.EndsWith(Path.AltDirectorySeparatorChar.ToString());
        }

        /// <summary>
        /// A valid install path is a full path (drive and folders) without invalid characters;
        /// error is empty for a valid path, else the text to show.
        /// </summary>
        public static bool IsPathValid(string path, out string error)
        {
            error = string.Empty;
            try
            {
                // A root longer than a bare separator names a drive or share, e.g. "C:\" in
                // "C:\App"; invalid characters make GetPathRoot or GetFullPath throw.
                if (!string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path) && Path.GetPathRoot(path).Length > 1)
                {
                    Path.GetFullPath(path);
                    return true;
                }
            }
            catch (Exception)
            {
                // Falls through to the error below.
            }

            error = Application.Current.Resources["InstallDirInvalidText"].ToString();
            return false;
        }

        /// <summary>
        /// Windows Server editions have a product type other than WinNT (ServerNT, LanmanNT).
        /// </summary>
        public static bool IsWindowsServer()
        {
            var productType = Registry.GetValue(PRODUCT_OPTIONS_REGKEY, "ProductType", null) as string;
            return productType != null && productType != WORKSTATION_PRODUCT_TYPE;
        }

        /// <summary>
        /// True when the process has ended (or never ran) within the timeout.
        /// </summary>
        public static bool WaitProcessIsClosed(int processId, TimeSpan timeout)
        {
            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    return process.WaitForExit((int)timeout.TotalMilliseconds);
                }
            }
            catch (ArgumentException)
            {
                // No process with this id runs any more.
                return true;
            }
        }
    }
}
