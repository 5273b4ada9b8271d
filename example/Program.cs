/*
 * Publishes a source folder to S3 as one version of a feed, then rebuilds a target folder from
 * whatever version the feed now marks current. Every transfer goes through Run, which queues a
 * request for the worker thread started in Main and blocks on it. Publishing uploads each file
 * under a key made from its SHA-1 hash, then the version's manifest, then the plain-text feed
 * lists, version list and current-version keys. Patching reads those keys back and downloads only
 * the files whose name or hash differ from the target's own manifest.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Amazon.Runtime;
using Core;

namespace Example
{
    // Publishes a folder as a version of a feed, then patches another folder to the feed's current version.
    // Usage: dotnet run --project example -- <feed> <version> <source folder> <target folder>
    class Program
    {
        /// <summary>
        /// Returns the request even when it failed, so callers get its Data or Success either way;
        /// failures are only printed.
        /// </summary>
        static S3.S3Request Run(S3.S3Request request)
        {
            S3.SubmitS3Request(request);
            request.Wait();
            if (!request.Success)
            {
                Console.WriteLine("{0} failed: {1}", request.Key, request.ErrorDiagnostic);
            }
            return request;
        }

        /// <summary>
        /// With allowOverwrite false, an object of the same length already under the key is kept,
        /// as S3Tests shows, so content and manifests already published are not sent again.
        /// </summary>
        static void Upload(string key, byte[] data, bool allowOverwrite)
        {
            Run(S3.S3Request.MakeUpload(key, data, S3.BucketName, allowOverwrite));
        }

        static void Upload(string key, string text)
        {
            Upload(key, Encoding.UTF8.GetBytes(text), true);
        }

        static void Main(string[] args)
        {
            // Expects exactly these four arguments in order; fewer throws before any upload.
            string feed = args[0], version = args[1], source = args[2], target = args[3];
            S3.Credentials = new BasicAWSCredentials(Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID"),
                Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY"));
            Thread worker = new Thread(S3.S3WorkerThread);
            worker.Start();

            // Publish: each file's bytes under its hash, the manifest, and the feed's lists.
            foreach (string path in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] data = Util.ReadStreamToByteArray(stream);
                    Upload(S3.CreateContentKey(Sha1Hash.Compute(data)), data, false);
                }
            }
            // The manifest key joins feed and version; "live" and "1.2" give "manifest_live_1.2".
            Upload(S3.ManifestKey.Create(feed, version).ToString(), Encoding.UTF8.GetBytes(Manifest.CreateFromPath(source).SerializeToString()), false);
            // Versions are added only when absent, so republishing a version leaves the list
            // unchanged.
            VersionList published = S3.FetchVersionList(feed);
            if (!published.Versions.Contains(version))
            {
                published.Versions.Add(version);
            }
            // Add the feed to both feed lists, keeping the feeds already listed.
            string errorDiagnostic;
            // A missing list comes back null and is treated as empty; Union drops a feed already
            // listed, so reruns add no duplicates.
            Upload("feed_list", string.Join("\n", (S3.FetchFeedListV1(out errorDiagnostic) ?? Enumerable.Empty<string>()).Union(new[] { feed })) + "\n");
            Upload("feed_list_v2", string.Join("\n", (S3.FetchFeedListV2(out errorDiagnostic) ?? Enumerable.Empty<string>()).Union(new[] { feed })) + "\n");
            // These keys follow the "<feed>_versions" and "<feed>_current" pattern that
            // FetchVersionList reads back.
            Upload(string.Format("{0}_versions", feed), string.Join("\n", published.Versions) + "\n");
            Upload(string.Format("{0}_current", feed), version + "\n");

            // Patch: fetch the current version's manifest, then each file that the target lacks or holds otherwise.
            Console.WriteLine("Feeds: {0}", string.Join(", ", S3.FetchFeedListV2(out errorDiagnostic)));
            // Fetched again after publishing, so Current is now the version just uploaded.
            VersionList versions = S3.FetchVersionList(feed);
            Console.WriteLine("Versions: {0}; current: {1}", string.Join(", ", versions.Versions), versions.Current);
            S3.S3Request manifestRequest = Run(S3.S3Request.MakeDownload(S3.ManifestKey.Create(feed, versions.Current).ToString(), S3.BucketName));
            Manifest current = Manifest.CreateFromStream(new MemoryStream(manifestRequest.Data));
            // Created first so CreateFromPath has a folder to scan when the target is new.
            Directory.CreateDirectory(target);
            Manifest local = Manifest.CreateFromPath(target);
            foreach (ManifestEntry entry in current)
            {
                // A file is skipped only when both its path and hash match; a same-named file with
                // other content is downloaded over.
                if (local.Any(e => e.FullFileName == entry.FullFileName && e.Hash == entry.Hash))
                {
                    continue;
                }
                string path = Path.Combine(target, entry.FullFileName);
                // Entry paths may hold subfolders, which must exist before the write.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, Run(S3.S3Request.MakeDownload(S3.CreateContentKey(entry.Hash), S3.BucketName)).Data);
                Console.WriteLine("Wrote {0}", path);
            }

            // Signalled before Join, in the same order as the test fixture's teardown.
            S3.SignalS3RequestsComplete();
            worker.Join();
        }
    }
}
