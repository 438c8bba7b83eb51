using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Wix.ManagedBA
{
    public class DownloadProgressArgs : EventArgs
    {
        public long TransferredBytes { get; set; }
        public long TotalBytes { get; set; }
    }

    public class DownloadCompleteArgs : EventArgs
    {
        public bool IsCanceled { get; set; }
        public bool IsFaulted { get; set; }
        public Exception Exception { get; set; }
    }

    /// <summary>
    /// Downloads the planned packages from the S3 folder of this version, one after another, with
    /// one overall progress. Every run ends in DownloadCompleteEvent and empties the queue.
    /// </summary>
    public static class AmazonS3Downloader
    {
        private static readonly List<KeyValuePair<string, string>> queue = new List<KeyValuePair<string, string>>();
        private static CancellationTokenSource cancellation = new CancellationTokenSource();

        public static event EventHandler<DownloadProgressArgs> DownloadProgressEvent;
        public static event EventHandler<DownloadCompleteArgs> DownloadCompleteEvent;

        public static int QueueLength
        {
            get { return queue.Count; }
        }

        /// <summary>
        /// Queues the object named key (relative to the S3 folder) to be written to destination.
        /// </summary>
        public static void PlanDownload(string destination, string key)
        {
            queue.Add(new KeyValuePair<string, string>(destination, key));
        }

        /// <summary>
        /// configuration holds accessKey, secretKey, region, bucket and s3Folder; null ends in a
        /// faulted completion.
        /// </summary>
        public static async void DownloadAllAsync(Dictionary<string, string> configuration)
        {
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            var result = new DownloadCompleteArgs();

            try
            {
                if (configuration == null)
                {
                    throw new ArgumentNullException(nameof(configuration), "There is no download configuration.");
                }

                var bucket = configuration["bucket"];
                using (var client = new AmazonS3Client(configuration["accessKey"], configuration["secretKey"], RegionEndpoint.GetBySystemName(configuration["region"])))
                {
                    // Sizes first, so that the progress runs over all the files at once.
                    var downloads = new List<Tuple<string, string, long>>();
                    foreach (var item in queue)
                    {
                        var key = configuration["s3Folder"] + "/" + item.Value.Replace('\\', '/');
                        var metadata = await client.GetObjectMetadataAsync(bucket, key, token);
                        downloads.Add(Tuple.Create(item.Key, key, metadata.ContentLength));
                    }

                    var totalBytes = downloads.Sum(x => x.Item3);
                    long doneBytes = 0;
                    foreach (var download in downloads)
                    {
                        Logger.InfoFormat("Download '{0}' to '{1}'", download.Item2, download.Item1);
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(download.Item1)));

                        // Copied here rather than by the SDK, whose progress events come later from
                        // the thread pool, so that progress is in order and ends with the download.
                        using (var response = await client.GetObjectAsync(bucket, download.Item2, token))
                        using (var file = File.Create(download.Item1))
                        {
                            var buffer = new byte[81920];
                            int read;
                            while ((read = await response.ResponseStream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                            {
                                await file.WriteAsync(buffer, 0, read, token);
                                doneBytes += read;
                                DownloadProgressEvent?.Invoke(null, new DownloadProgressArgs { TransferredBytes = doneBytes, TotalBytes = totalBytes });
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                result.IsCanceled = true;
            }
            catch (Exception ex)
            {
                result.IsFaulted = true;
                result.Exception = ex;
            }
            finally
            {
                queue.Clear();
            }

            DownloadCompleteEvent?.Invoke(null, result);
        }

        public static void Cancel()
        {
            cancellation.Cancel();
        }
    }
}
