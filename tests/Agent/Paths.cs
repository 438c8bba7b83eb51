/*
 * Test helpers. Stubs finds the nearest "stubs" folder by walking up from the test binaries'
 * directory. WaitFor polls a condition every 100 ms until it holds or the time limit passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests.Agent
{
    internal static class Paths
    {
        public static readonly string Stubs = FindStubs();

        private static string FindStubs()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, "stubs");
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                // The condition is checked before the clock, so a condition that already holds
                // returns true at once. It returns false only once more than the given number of
                // seconds has passed.
                if (stopwatch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
