/*
 * Runs InstallUtility.exe under Mono as a separate process and checks its exit code, its printed
 * output and the registry value it writes. Every write goes below one test key under HKLM. xUnit
 * calls Dispose after each test, and Dispose deletes that tree.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests.InstallUtility
{
    public class InstallUtilityTests : IDisposable
    {
        private const string TestKey = @"Software\InstallUtilityTests";

        /// <summary>
        /// Returns the exit code and all of standard output. The output is read to the end before
        /// WaitForExit, so a full pipe cannot stall the child while the test waits.
        /// </summary>
        private static (int exitCode, string output) Run(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallUtility.exe");
            // Mono splits the command line as a shell does: single quotes keep backslashes.
            var startInfo = new ProcessStartInfo("mono", "'" + exe + "' '" + string.Join("' '", args) + "'")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void AddHKLMRegistryValue_WritesValueIn64BitView()
        {
            // Arguments are the key path, the value name, the value data and "64". The value is
            // then read back from the 64-bit view of HKLM.
            var (exitCode, _) = Run("-AddHKLMRegistryValue", TestKey + @"\Sub", "InstallDir", "/opt/product", "64");

            Assert.Equal(0, exitCode);
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey(TestKey + @"\Sub"))
                Assert.Equal("/opt/product", key.GetValue("InstallDir"));
        }

        [Fact]
        public void MissingArgument_PrintsExceptionAndUsage()
        {
            // The value data and view are left out, so the tool reports IndexOutOfRangeException.
            // The test expects the exception name and the usage text in the output and exit code
            // 255.
            var (exitCode, output) = Run("-AddHKLMRegistryValue", TestKey, "Name");

            Assert.Equal(255, exitCode);
            Assert.Contains("IndexOutOfRangeException", output);
            Assert.Contains("-AddHKLMRegistryValue <RegKey>", output);
        }

        [Fact]
        public void UnknownCommand_PrintsUsage()
        {
            // An unrecognized switch gets the same usage text and exit code 255.
            var (exitCode, output) = Run("-Unknown");

            Assert.Equal(255, exitCode);
            Assert.Contains("-AddHKLMRegistryValue <RegKey>", output);
        }

        public void Dispose()
        {
            // Passing false means no exception is thrown when a test never created the key.
            Registry.LocalMachine.DeleteSubKeyTree(TestKey, false);
        }
    }
}
