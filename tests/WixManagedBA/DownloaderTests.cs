/*
 * Tests AmazonS3Downloader against an S3 emulator started for each test. Objects are uploaded with
 * the AWS SDK, target files are queued with PlanDownload, and DownloadAllAsync runs until
 * DownloadCompleteEvent reports the end. The downloader's queue and events are static and the
 * endpoint is a process-wide environment variable. Each test therefore removes its handlers, and
 * Dispose restores AWS_ENDPOINT_URL.
 */
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Wix.ManagedBA;
using Xunit;

namespace Tests.WixManagedBA
{
    /// <summary>
    /// Runs npm's s3rver (installed by "npm ci" in this folder) on 127.0.0.1 for each test, and
    /// points the AWS SDK at it through AWS_ENDPOINT_URL.
    /// </summary>
    public class DownloaderTests : IDisposable
    {
        /// <summary>
        /// A new temp folder for each test. It is the emulator's data directory and holds
        /// downloaded files under "out", and Dispose deletes it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ba-s3-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so Dispose can put back whatever endpoint the process had before.
        /// </summary>
        private readonly string endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL");
        private readonly Process server;
        /// <summary>
        /// Settings passed to the downloader. The same keys sign the test's own uploads in Put, and
        /// s3Folder is the prefix under which objects are uploaded.
        /// </summary>
        private readonly Dictionary<string, string> configuration = new Dictionary<string, string>
        {
            { "accessKey", "S3RVER" }, { "secretKey", "S3RVER" }, { "bucket", "packages" }, { "s3Folder", "builds/2.1" }, { "region", "us-east-1" }
        };

        public DownloaderTests()
        {
            // The emulator is told to listen on a port the OS reported as free.
            var port = StatisticsTests.FreePort();
            server = Process.Start(new ProcessStartInfo("node", $"\"{S3rver()}\" -d \"{folder}\" -a 127.0.0.1 -p {port} -s --configure-bucket packages")
            {
                UseShellExecute = false
            });
            // Set before any S3 client is created, in Put or in the downloader, so both talk to
            // the emulator.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", $"http://127.0.0.1:{port}");

            // Tries a TCP connection every 200 ms until one succeeds. The exception filter lets
            // SocketException escape after 30 seconds or once node has exited, so the constructor
            // then fails instead of looping forever.
            for (var started = Stopwatch.StartNew(); ; Thread.Sleep(200))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) break;
                }
                catch (SocketException) when (started.Elapsed < TimeSpan.FromSeconds(30) && !server.HasExited)
                {
                }
            }
        }

        /// <summary>
        /// CallerFilePath supplies this source file's path at compile time. The script is therefore
        /// found in node_modules beside the source, not beside the binaries.
        /// </summary>
        private static string S3rver([CallerFilePath] string source = "")
        {
            return Path.Combine(Path.GetDirectoryName(source), "node_modules", "s3rver", "bin", "s3rver.js");
        }

        private byte[] Put(string key, int size)
        {
            var data = new byte[size];
            // Seeding with the size makes each object's content repeatable and different from
            // objects of other sizes.
            new Random(size).NextBytes(data);
            using (var client = new AmazonS3Client(configuration["accessKey"], configuration["secretKey"], Amazon.RegionEndpoint.USEast1))
            {
                client.PutObjectAsync(new PutObjectRequest { BucketName = "packages", Key = key, InputStream = new MemoryStream(data), UseChunkEncoding = false }).Wait();
            }
            return data;
        }

        /// <summary>
        /// Subscribes a handler that completes a TaskCompletionSource and starts the download
        /// without awaiting it. It then waits up to 60 seconds for the completion event and checks
        /// that the queue is empty. TrySetResult ignores any further completion event instead of
        /// throwing.
        /// </summary>
        private static async Task<DownloadCompleteArgs> Download(Dictionary<string, string> configuration)
        {
            var completed = new TaskCompletionSource<DownloadCompleteArgs>();
            EventHandler<DownloadCompleteArgs> handler = (sender, e) => completed.TrySetResult(e);
            AmazonS3Downloader.DownloadCompleteEvent += handler;
            try
            {
                // The result arrives only through DownloadCompleteEvent, which also reports
                // failures and cancellation.
                AmazonS3Downloader.DownloadAllAsync(configuration);
                Assert.Same(completed.Task, await Task.WhenAny(completed.Task, Task.Delay(TimeSpan.FromSeconds(60))));
                Assert.Equal(0, AmazonS3Downloader.QueueLength);
                return completed.Task.Result;
            }
            finally
            {
                AmazonS3Downloader.DownloadCompleteEvent -= handler;
            }
        }

        [Fact]
        public async Task PlannedPackagesAreDownloadedWithOverallProgress()
        {
            var a = Put("builds/2.1/pkgs/a.msi", 300000);
            var b = Put("builds/2.1/b.msi", 200000);
            // The name is relative to s3Folder; with the backslash it must match the object stored
            // as "builds/2.1/pkgs/a.msi", as the byte check below requires.
            AmazonS3Downloader.PlanDownload(Path.Combine(folder, "out", "pkgs", "a.msi"), @"pkgs\a.msi");
            AmazonS3Downloader.PlanDownload(Path.Combine(folder, "out", "b.msi"), "b.msi");
            Assert.Equal(2, AmazonS3Downloader.QueueLength);

            var progress = new List<DownloadProgressArgs>();
            EventHandler<DownloadProgressArgs> onProgress = (sender, e) => progress.Add(e);
            AmazonS3Downloader.DownloadProgressEvent += onProgress;
            try
            {
                var result = await Download(configuration);
                Assert.False(result.IsFaulted, result.Exception?.ToString());
                Assert.False(result.IsCanceled);
            }
            finally
            {
                AmazonS3Downloader.DownloadProgressEvent -= onProgress;
            }

            Assert.Equal(a, File.ReadAllBytes(Path.Combine(folder, "out", "pkgs", "a.msi")));
            Assert.Equal(b, File.ReadAllBytes(Path.Combine(folder, "out", "b.msi")));
            // Each event reports 500000 = 300000 + 200000 as TotalBytes, so progress covers all
            // planned files together rather than one file.
            Assert.All(progress, e => Assert.Equal(500000, e.TotalBytes));
            // A value between 300000 and 500000 shows the count carrying on from the first file
            // into the second.
            Assert.Contains(progress, e => e.TransferredBytes > 300000 && e.TransferredBytes < 500000);
            Assert.Equal(500000, progress[progress.Count - 1].TransferredBytes);
        }

        [Fact]
        public async Task CancelMissingObjectAndMissingConfigurationEndTheDownload()
        {
            Put("builds/2.1/big.msi", 8000000);
            AmazonS3Downloader.PlanDownload(Path.Combine(folder, "out", "big.msi"), "big.msi");
            // Cancels from inside a progress event of the 8,000,000-byte download.
            EventHandler<DownloadProgressArgs> cancel = (sender, e) => AmazonS3Downloader.Cancel();
            AmazonS3Downloader.DownloadProgressEvent += cancel;
            try
            {
                var canceled = await Download(configuration);
                Assert.True(canceled.IsCanceled, canceled.Exception?.ToString());
                Assert.False(canceled.IsFaulted);
            }
            finally
            {
                AmazonS3Downloader.DownloadProgressEvent -= cancel;
            }

            // "none.msi" was never uploaded, so the end is faulted with the SDK's
            // AmazonS3Exception.
            AmazonS3Downloader.PlanDownload(Path.Combine(folder, "out", "none.msi"), "none.msi");
            var missing = await Download(configuration);
            Assert.True(missing.IsFaulted);
            Assert.IsType<AmazonS3Exception>(missing.Exception);

            // GetDownloadConfiguration failed: a faulted end, not a throw.
            AmazonS3Downloader.PlanDownload(Path.Combine(folder, "out", "b.msi"), "b.msi");
            var unconfigured = await Download(null);
            Assert.True(unconfigured.IsFaulted);
            Assert.NotNull(unconfigured.Exception);
        }

        public void Dispose()
        {
            // Restores the endpoint before the emulator is stopped.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", endpoint);
            if (!server.HasExited)
            {
                server.Kill();
            }
            // Waits for the killed process to end before its data folder is deleted.
            server.WaitForExit();
            server.Dispose();
            Directory.Delete(folder, true);
        }
    }
}
