/*
 * Runs uploads and downloads against the shared local S3 server and checks the library's request
 * results. The tests cover byte round trips in both buckets, the rule for skipping an upload onto
 * an existing key, the error text for a missing key, and how the feed lists and version lists are
 * parsed from their newline-separated text.
 */
using System.Text;
using Xunit;

namespace Core.Tests
{
    [Collection("S3")]
    public class S3Tests
    {
        /// <summary>
        /// Unlike the example's Run, failures are not printed; each test asserts on Success itself.
        /// </summary>
        static S3.S3Request Run(S3.S3Request request)
        {
            S3.SubmitS3Request(request);
            request.Wait();
            return request;
        }

        static void Upload(string key, string text, bool allowOverwrite = true)
        {
            Assert.True(Run(S3.S3Request.MakeUpload(key, Encoding.UTF8.GetBytes(text), S3.BucketName, allowOverwrite)).Success);
        }

        static string Download(string key)
        {
            return Encoding.UTF8.GetString(Run(S3.S3Request.MakeDownload(key, S3.BucketName)).Data);
        }

        [Theory]
        [InlineData(S3.BucketName)]
        [InlineData(S3.CrashBucketName)]
        public void DownloadGivesTheUploadedBytes(string bucket)
        {
            byte[] data = Encoding.UTF8.GetBytes("patch data");
            // Uploaded without overwrite, yet the theory still passes if an earlier run left the
            // same bytes, since same length means skip.
            Assert.True(Run(S3.S3Request.MakeUpload("round_trip", data, bucket, false)).Success);

            S3.S3Request download = Run(S3.S3Request.MakeDownload("round_trip", bucket));

            Assert.True(download.Success);
            Assert.Equal(data, download.Data);
        }

        [Fact]
        public void UploadOverSameLengthIsSkippedUnlessOverwriteIsAllowed()
        {
            // Worked case: "bbbb" is the same length 4 as "aaaa" and overwrite is off, so "aaaa"
            // stays.
            Upload("overwrite", "aaaa", false);
            Upload("overwrite", "bbbb", false);
            Assert.Equal("aaaa", Download("overwrite"));

            Upload("overwrite", "cccc", true);
            Assert.Equal("cccc", Download("overwrite"));

            // "dd" has length 2, not 4, so it replaces "cccc" even with overwrite off.
            Upload("overwrite", "dd", false);
            Assert.Equal("dd", Download("overwrite"));
        }

        [Fact]
        public void DownloadOfMissingKeyFailsNamingTheKey()
        {
            S3.S3Request download = Run(S3.S3Request.MakeDownload("no_such_key", S3.BucketName));

            Assert.False(download.Success);
            Assert.Contains("no_such_key", download.ErrorDiagnostic);
        }

        [Fact]
        public void FeedListsGiveTheirLines()
        {
            string errorDiagnostic;
            // Before any upload the lists are missing: the fetch gives null and the diagnostic
            // names the missing key.
            Assert.Null(S3.FetchFeedListV1(out errorDiagnostic));
            Assert.Contains("feed_list", errorDiagnostic);
            Assert.Null(S3.FetchFeedListV2(out errorDiagnostic));
            Assert.Contains("feed_list_v2", errorDiagnostic);

            Upload("feed_list", "live\ntest\n");
            Upload("feed_list_v2", "live\n");

            // Lines are split on newlines, and the trailing newline adds no empty entry.
            Assert.Equal(new[] { "live", "test" }, S3.FetchFeedListV1(out errorDiagnostic));
            // A successful fetch sets the diagnostic to null.
            Assert.Null(errorDiagnostic);
            Assert.Equal(new[] { "live" }, S3.FetchFeedListV2(out errorDiagnostic));
        }

        [Fact]
        public void VersionListGivesVersionsAndCurrent()
        {
            Upload("game_versions", "1.0\n1.1\n");
            Upload("game_current", "1.1\n");

            VersionList versions = S3.FetchVersionList("game");
            Assert.Equal(new[] { "1.0", "1.1" }, versions.Versions);
            Assert.Equal("1.1", versions.Current);
            Assert.Equal("1.1", S3.FetchCurrentVersionName("game"));

            // An unknown feed still gives a list object, with no versions and an empty Current,
            // while FetchCurrentVersionName gives null.
            VersionList unknown = S3.FetchVersionList("unknown");
            Assert.Empty(unknown.Versions);
            Assert.Equal("", unknown.Current);
            Assert.Null(S3.FetchCurrentVersionName("unknown"));
        }
    }
}
