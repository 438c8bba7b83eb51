/*
 * Checks how StatisticsUtility posts events to a local HttpListener. Initialize is called by
 * reflection, and each Send…Async call posts one JSON message. Receive reads that message and
 * parses the single event inside it. Settings from the last Initialize stay in effect for the
 * sends that follow, and FreePort is also used by DownloaderTests.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Wix.ManagedBA;
using Xunit;

namespace Tests.WixManagedBA
{
    // Not the namespace Tests.InstallUtility of part 001's tests.
    using InstallUtility = Wix.ManagedBA.InstallUtility;

    public class StatisticsTests
    {
        internal static int FreePort()
        {
            // Port 0 makes the OS choose a free port; the listener is stopped at once so the
            // caller can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Initialize takes Burn's LaunchAction, from BootstrapperCore, which the tests do not
        // reference: it is passed by number (Install = 5).
        private static void Initialize(string url, bool analyticsAccepted, Version previousVersion, string installationType, int botCount)
        {
            // Finds the method by name, and parameter 3 gives the LaunchAction type, so
            // Enum.ToObject can build the value without a compile-time reference.
            var initialize = typeof(StatisticsUtility).GetMethod(nameof(StatisticsUtility.Initialize));
            var install = Enum.ToObject(initialize.GetParameters()[3].ParameterType, 5);
            initialize.Invoke(null, new object[] { url, "user@example.com", analyticsAccepted, install, new Version(2, 1, 0, 0), previousVersion, installationType, botCount });
        }

        // The message as posted, and its one event, which travels as a JSON string.
        private static async Task<(JObject message, JObject evt)> Receive(HttpListener listener)
        {
            // The listener queues requests from the moment it starts, so a message sent before
            // this call is not lost.
            var received = listener.GetContextAsync();
            Assert.Same(received, await Task.WhenAny(received, Task.Delay(TimeSpan.FromSeconds(20))));
            var context = received.Result;
            Assert.Equal("POST", context.Request.HttpMethod);
            Assert.StartsWith("application/json", context.Request.ContentType);
            string body;
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                body = reader.ReadToEnd();
            }
            // Closing the response lets the sender's request finish.
            context.Response.Close();
            var message = JObject.Parse(body);
            // Single throws unless "events" holds exactly one entry. That entry is a JSON string,
            // so it is parsed a second time.
            return (message, JObject.Parse((string)message["events"].Single()));
        }

        [Fact]
        public async Task EventsArePostedAsJson()
        {
            // HttpListener prefixes must end with a slash.
            var url = $"http://127.0.0.1:{FreePort()}/events/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();

                Initialize(url, true, null, "Dev", 1);
                StatisticsUtility.SendStartEventAsync();
                var (start, startEvent) = await Receive(listener);
                Assert.Equal("downloader", (string)start["source"]);
                // userId is an identification token, which decodes back to the e-mail passed to
                // Initialize.
                Assert.Equal("user@example.com", InstallUtility.DecodeEmaiFromIdentificationToken((string)start["userId"]));
                Assert.Equal("Started Installation", (string)startEvent["message"]);
                Assert.Equal("2.1.0.0", (string)startEvent["version"]);
                Assert.Equal("Dev", (string)startEvent["installationType"]);
                // Event values are sent as strings, so true reads "True" and the count reads "1".
                Assert.Equal("True", (string)startEvent["analyticsAccepted"]);
                Assert.Equal("1", (string)startEvent["botCount"]);
                Assert.False(string.IsNullOrEmpty((string)startEvent["osName"]));
                // With no previous version, the field is left out of the event.
                Assert.Null(startEvent["previousVersion"]);

                // An update without analytics: anonymous, with the previous version and the
                // package that ran last.
                Initialize(url, false, new Version(1, 5, 0, 0), "Server", 3);
                StatisticsUtility.LastExecutedPackage = "FenvaLioServer";
                StatisticsUtility.SendFailureEventAsync(true);
                var (failure, failureEvent) = await Receive(listener);
                // With analytics not accepted, the message carries "anonymous" instead of a token.
                Assert.Equal("anonymous", (string)failure["userId"]);
                // With a previous version and true passed, the message reads "Update cancelled",
                // and LastExecutedPackage is sent as cancelledPackage.
                Assert.Equal("Update cancelled", (string)failureEvent["message"]);
                Assert.Equal("1.5.0.0", (string)failureEvent["previousVersion"]);
                Assert.Equal("FenvaLioServer", (string)failureEvent["cancelledPackage"]);
                Assert.Equal("3", (string)failureEvent["botCount"]);

                StatisticsUtility.SendEventAsync("Started Download");
                var (_, customEvent) = await Receive(listener);
                // A custom event carries only message and version, in that order, with none of the
                // installation fields.
                Assert.Equal(new[] { "message", "version" }, customEvent.Properties().Select(p => p.Name));
                Assert.Equal("Started Download", (string)customEvent["message"]);
            }
        }
    }
}
