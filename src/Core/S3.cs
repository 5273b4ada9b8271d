/*
 * Runs S3 uploads and downloads through one shared queue that a worker drains in submission order.
 * Callers build an S3Request with MakeDownload or MakeUpload, pass it to SubmitS3Request, then
 * block on Wait or TryWait until the worker marks it succeeded or failed; downloaded bytes come
 * back in Data. S3WorkerThread keeps taking requests until SignalS3RequestsComplete closes the
 * queue and the queue is empty. It reads Credentials when it starts, so that field has to be set
 * first. The feed and version helpers wait on their own requests, so they only return while a
 * worker is running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Transfer;
using System.IO;
using Amazon.S3.Model;

namespace Core
{
    public class S3
    {
        public const string BucketName = "s3-example-patching";
        public const string CrashBucketName = "s3-example-crashdumps";

        /// <summary>
        /// Read once by S3WorkerThread when it builds its client; changing it later does not affect
        /// a worker that is already running.
        /// </summary>
        public static BasicAWSCredentials Credentials;

        /// <summary>
        /// Progress of a request: Pending from the factories, Starting and Started set by the
        /// worker for downloads only, and Complete from SetSuccess or SetFailed.
        /// </summary>
        public enum S3RequestState
        {
            Pending,
            Starting,
            Started,
            Complete
        };
        public enum S3RequestType
        {
            Upload,
            Download
        }
        /// <summary>
        /// One queued operation plus its outcome. The worker writes the outcome and then signals
        /// the event, so callers should read Success, ErrorDiagnostic and, for downloads, Data only
        /// after Wait returns or TryWait returns true.
        /// </summary>
        public class S3Request
        {
            bool _success;
            string _errorDiagnostic;

            public S3RequestState State { get; set; }
            public S3RequestType Type { get; set;  }
            public string Key { get; set;  }
            public byte[] Data { get; set; }
            public string Bucket { get; set;  }
            public bool AllowOverwrite { get; set;  }

            // If we are completed , use this.
            ManualResetEvent _completeEvent = new ManualResetEvent(false);

            /// <summary>
            /// Data stays null until the worker fills it with the downloaded bytes.
            /// </summary>
            public static S3Request MakeDownload(string key, string bucket)
            {
                return new S3Request() {State = S3RequestState.Pending, Type = S3RequestType.Download, Key = key, Bucket = bucket };
            }

            /// <summary>
            /// With allowOverwrite false, the worker skips the transfer when the remote object
            /// already has the same byte length as data, and still reports success.
            /// </summary>
            public static S3Request MakeUpload(string key, byte[] data, string bucket, bool allowOverwrite)
            {
                return new S3Request() { State = S3RequestState.Pending, Type = S3RequestType.Upload, Key = key, Data = data, Bucket = bucket, AllowOverwrite = allowOverwrite };
            }

            /// <summary>
            /// Called by the worker after the last failed attempt. The event is manual-reset, so
            /// every current and later Wait returns at once from here on. The shared counter is
            /// bumped with Interlocked because the debug getters read it from other threads.
            /// </summary>
            public void SetFailed(string errorDiagnostic)
            {
                _success = false;
                _errorDiagnostic = errorDiagnostic;
                _completeEvent.Set();
                State = S3RequestState.Complete;
                Interlocked.Increment(ref S3.debugComplete);
            }

            /// <summary>
            /// Clears any diagnostic, so ErrorDiagnostic reads null after a success.
            /// </summary>
            public void SetSuccess()
            {
                _success = true;
                _errorDiagnostic = null;
                _completeEvent.Set();
                State = S3RequestState.Complete;
                Interlocked.Increment(ref S3.debugComplete);
            }

            public void Wait()
            {
                _completeEvent.WaitOne();
            }

            /// <summary>
            /// Returns false if the timeout passes before completion; the request keeps going and
            /// can be waited on again.
            /// </summary>
            public bool TryWait(int millisecondsTimeout)
            {
                return _completeEvent.WaitOne(millisecondsTimeout);
            }

            public bool Success { get { return _success;  } }
            public string ErrorDiagnostic { get { return _errorDiagnostic; } }
        }

        /// <summary>
        /// Unbounded thread-safe queue shared by every submitter and the worker; its count is the
        /// number of requests not yet taken by the worker.
        /// </summary>
        static BlockingCollection<S3Request> _s3Requests = new BlockingCollection<S3Request>();
        /// <summary>
        /// Changed only through Interlocked. debugStarted counts downloads only, while
        /// debugComplete counts every finished request of either type.
        /// </summary>
        static int debugStarted = 0;
        static int debugComplete = 0;

        public static int DebugPending { get { return _s3Requests.Count; } }
        public static int DebugStarted { get { return debugStarted;  } }
        public static int DebugComplete { get { return debugComplete; } }

        /// <summary>
        /// Builds a manifest object key: for feed "game" and version "1.2", ToString gives
        /// "manifest_game_1.2".
        /// </summary>
        public class ManifestKey
        {
            string _feedName;
            string _versionName;

            public static ManifestKey Create(string feedName, string versionName)
            {
                return new ManifestKey() { _feedName = feedName, _versionName = versionName };
            }
            public override string ToString()
            {
                return string.Format("manifest_{0}_{1}", _feedName, _versionName);
            }
        }

        /// <summary>
        /// Content is stored under its hash, as content/ followed by the 44-character underscored
        /// hex from Sha1Hash.ToString and .bin, so files with equal bytes map to one key.
        /// </summary>
        static public string CreateContentKey(Sha1Hash hash)
        {
            return string.Format("content/{0}.bin", hash.ToString());
        }

        /// <summary>
        /// Adding after SignalS3RequestsComplete throws InvalidOperationException, because the
        /// queue no longer accepts items.
        /// </summary>
        static public void SubmitS3Request(S3Request request)
        {
            _s3Requests.Add(request);
        }

        /// <summary>
        /// Lets the worker's consuming loop end once it has drained the requests already queued;
        /// call it only when no more submissions will follow.
        /// </summary>
        static public void SignalS3RequestsComplete()
        {
            _s3Requests.CompleteAdding();
        }

        /// <summary>
        /// Meant to be a thread body. One client and one transfer utility serve every request, and
        /// the loop blocks while the queue is empty. Requests are handled strictly one at a time,
        /// so a slow download delays everything queued behind it.
        /// </summary>
        static public void S3WorkerThread()
        {
            try
            {
                using (AmazonS3Client s3Client = new AmazonS3Client(Credentials, Amazon.RegionEndpoint.USEast1))
                {
                    using (TransferUtility transferUtility = new TransferUtility(s3Client))
                    {
                        foreach (S3Request request in _s3Requests.GetConsumingEnumerable())
                        {
                            switch (request.Type)
                            {
                                case S3RequestType.Download:
                                    
                                    // Collects a log across all attempts. It becomes
                                    // ErrorDiagnostic only if every attempt fails, and it is
                                    // dropped on success.
                                    StringBuilder diagnosticSpam = new StringBuilder();

                                    // Retry on download failure (for, e.g., connection reset by peer)
                                    diagnosticSpam.AppendFormat("{0} : Opening {1}:{2}\n", request.Key, request.Bucket, request.Key);
                                    request.State = S3RequestState.Starting;
                                    Interlocked.Increment(ref debugStarted);
                                    // Up to five attempts. Each one opens a fresh stream and a
                                    // fresh buffer, so a partial read from a failed attempt is
                                    // thrown away.
                                    for (int attempts = 0; attempts < 5; attempts++)
                                    {
                                        try
                                        {
                                            using (Stream inputStream = transferUtility.OpenStream(request.Bucket, request.Key))
                                            {
                                                diagnosticSpam.AppendFormat("{0} : Opened stream, downloading...\n", request.Key);
                                                request.State = S3RequestState.Started;

                                                using (MemoryStream bufferStream = new MemoryStream())
                                                {
                                                    byte[] copyByteBuffer = new byte[8 * 1024];
                                                    int totalBytesRead = 0;
                                                    int prevProgress = 0;
                                                    while (true)
                                                    {
                                                        // A zero-byte read marks the end of the object.
                                                        int bytesRead = inputStream.Read(copyByteBuffer, 0, copyByteBuffer.Length);
                                                        if (bytesRead == 0)
                                                        {
                                                            diagnosticSpam.AppendFormat("{0} : Read data, total {1} bytes\n", request.Key, totalBytesRead);
                                                            break;
                                                        }

                                                        totalBytesRead += bytesRead;
                                                        bufferStream.Write(copyByteBuffer, 0, bytesRead);
                                                        // Logs once each time a megabyte boundary is
                                                        // crossed. With 1 << 20 = 1,048,576, going from
                                                        // 1,044,480 to 1,052,672 bytes changes the
                                                        // whole-megabyte count from 0 to 1 and writes one
                                                        // progress line.
                                                        int prevMegabytes = prevProgress / (1 << 20);
                                                        int totalMegabytes = totalBytesRead / (1 << 20);
                                                        if (prevMegabytes != totalMegabytes)
                                                        {
                                                            diagnosticSpam.AppendFormat("{0} : Download progress, {1} bytes\n", request.Key, totalBytesRead);
                                                        }

                                                        prevProgress = totalBytesRead;
                                                    }

                                                    // Yeah, this really does copy the entire buffer.
                                                    request.Data = bufferStream.ToArray();
                                                }

                                                // Completes the request and breaks out of the retry
                                                // loop, which also skips the final-attempt check
                                                // below.
                                                request.SetSuccess();
                                                break;
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            diagnosticSpam.AppendFormat("{0} : Download failed, exception caught: {1} bytes\n", request.Key, e);
                                        }

                                        // Reached only after a failed attempt; on the fifth
                                        // failure (attempts == 4) the collected log is handed to
                                        // the caller.
                                        if (attempts == 4)
                                        {
                                            request.SetFailed(diagnosticSpam.ToString());
                                        }
                                        // Retry
                                    }
                                    break;
                                case S3RequestType.Upload:
                                    try
                                    {
                                        // Check if an upload is necessary by checking content length on the remote object
                                        GetObjectMetadataRequest metadataRequest = new GetObjectMetadataRequest();
                                        metadataRequest.BucketName = request.Bucket;
                                        metadataRequest.Key = request.Key;
                                        bool remoteHasSameLength = false;
                                        try
                                        {
                                            // Blocks on the asynchronous call, since the worker
                                            // handles one request at a time anyway.
                                            GetObjectMetadataResponse metadataResponse = s3Client.GetObjectMetadataAsync(metadataRequest).GetAwaiter().GetResult();
                                            // Throws AmazonS3Exception if object does not exist, which is fine.
                                            if (metadataResponse.ContentLength == request.Data.Length)
                                            {
                                                remoteHasSameLength = true;
                                            }
                                        }
                                        catch (AmazonS3Exception)
                                        {
                                        }

                                        // Uploads when the remote object is missing, its length
                                        // differs, or overwriting is allowed. Otherwise a
                                        // same-length remote object is left as is, even if its
                                        // bytes differ.
                                        if (!remoteHasSameLength || request.AllowOverwrite)
                                        {
                                            transferUtility.Upload(new MemoryStream(request.Data), request.Bucket, request.Key);
                                        }
                                        request.SetSuccess();
                                    }
                                    catch (Exception e)
                                    {
                                        // Any failure from the upload, or from the metadata check
                                        // other than AmazonS3Exception, ends up here and completes
                                        // the request as failed.
                                        request.SetFailed(string.Format("Exception caught: {0}", e));
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Blocks until the worker has fetched the feed_list object, then returns one entry per
        /// line. On failure it returns null along with the worker's diagnostic; an empty object
        /// gives an empty list.
        /// </summary>
        static public List<string> FetchFeedListV1(out string errorDiagnostic)
        {
            List<string> result = null;
            errorDiagnostic = null;
            S3Request feedListRequest = S3Request.MakeDownload("feed_list", BucketName);
            S3.SubmitS3Request(feedListRequest);
            feedListRequest.Wait();

            if (feedListRequest.Success)
            {
                using (StreamReader streamReader = new StreamReader(new MemoryStream(feedListRequest.Data)))
                {
                    result = new List<string>();
                    while (true)
                    {
                        string line = streamReader.ReadLine();
                        if (line == null)
                        {
                            break;
                        }

                        result.Add(line);
                    }
                }
            }
            
            errorDiagnostic = feedListRequest.ErrorDiagnostic;
            return result;
        }

        /// <summary>
        /// Same as FetchFeedListV1, but reads the feed_list_v2 object.
        /// </summary>
        static public List<string> FetchFeedListV2(out string errorDiagnostic)
        {
            List<string> result = null;
            errorDiagnostic = null;
            S3Request feedListRequest = S3Request.MakeDownload("feed_list_v2", BucketName);
            S3.SubmitS3Request(feedListRequest);
            feedListRequest.Wait();

            if (feedListRequest.Success)
            {
                using (StreamReader streamReader = new StreamReader(new MemoryStream(feedListRequest.Data)))
                {
                    result = new List<string>();
                    while (true)
                    {
                        string line = streamReader.ReadLine();
                        if (line == null)
                        {
                            break;
                        }

                        result.Add(line);
                    }
                }
            }

            errorDiagnostic = feedListRequest.ErrorDiagnostic;
            return result;
        }

        // Supply name of current version, or null
        static public string FetchCurrentVersionName(string feedName)
        {
            // Stays null unless the download succeeds; an empty object also gives null, because
            // ReadLine returns null at the end of the stream.
            string currentVersionName = null;
            var request = S3Request.MakeDownload(string.Format("{0}_current", feedName), BucketName);
            SubmitS3Request(request);
            request.Wait();

            if (request.Success)
            {
                // It's a file with a single line containing the version of the current build.
                using (StreamReader streamReader = new StreamReader(new MemoryStream(request.Data)))
                {
                    currentVersionName = streamReader.ReadLine();
                }
            }

            return currentVersionName;
        }

        /// <summary>
        /// Submits the list download before fetching the current name, so both requests are queued
        /// together. With a single worker taking requests in order, the list has finished
        /// downloading by the time the current name returns.
        /// </summary>
        static public VersionList FetchVersionList(string feedName)
        {
            VersionList feedVersions = new VersionList();

            var request = S3Request.MakeDownload(string.Format("{0}_versions", feedName), BucketName);
            SubmitS3Request(request);
            var currentVersionName = FetchCurrentVersionName(feedName);

            request.Wait();

            if (request.Success)
            {
                using (StreamReader streamReader = new StreamReader(new MemoryStream(request.Data)))
                {
                    while (true)
                    {
                        string line = streamReader.ReadLine();
                        if (line == null)
                        {
                            break;
                        }

                        feedVersions.Versions.Add(line);
                    }
                }

                // Current is set only when the list downloads. On failure the caller gets an empty
                // list whose Current reads as an empty string.
                feedVersions.Current = currentVersionName;
            }

            return feedVersions;
        }
    }
}
