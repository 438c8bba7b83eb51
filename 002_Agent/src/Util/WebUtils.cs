/*
 * Helpers for the agent's local API. One sends a blocking, empty POST and throws unless the status
 * is a success. The other probes a TCP port repeatedly until a connection succeeds or the timeout
 * passes.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace Agent.Util
{
    public static class WebUtils
    {
        private const string LOCAL_API_ADDRESS = "http://localhost:{0}{1}";

        public static void SendPostRequest(int port, string path)
        {
            using (var client = new HttpClient())
            {
                // Result blocks the caller; a failed request surfaces wrapped in an
                // AggregateException.
                var response = client.PostAsync(string.Format(LOCAL_API_ADDRESS, port, path), new StringContent("")).Result;
                response.EnsureSuccessStatusCode();
            }
        }

        public static bool WaitForPortIsOpen(int port, TimeSpan timeout, string host)
        {
            // The port is tried at least once, however short the timeout.
            var stopwatch = Stopwatch.StartNew();
            do
            {
                try
                {
                    using (var client = new TcpClient(host, port))
                    {
                        // Only reachability counts; the connection is closed at once.
                        return true;
                    }
                }
                catch (SocketException)
                {
                    // The pause also follows the last failed try. With a 1 ms timeout, the call
                    // returns false after about 200 ms.
                    Thread.Sleep(200);
                }
            }
            while (stopwatch.Elapsed < timeout);

            return false;
        }
    }
}
