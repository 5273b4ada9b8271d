/*
 * Builds a small folder tree in a fresh temp folder for each test and checks the manifest made
 * from it: which files it lists, how names and folders are cased and split, their hashes and
 * dates, and that serializing and reading back keeps every entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Core.Tests
{
    public class ManifestTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own random folder, removed
        /// again in Dispose.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ManifestTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "Sub", "Deeper"));
            File.WriteAllText(Path.Combine(_root, "Top.txt"), "top");
            File.WriteAllText(Path.Combine(_root, "Sub", "Deeper", "c.bin"), "deeper");
            // This file must not appear in the manifest, which is why only two entries are
            // expected.
            File.WriteAllText(Path.Combine(_root, ".manifest"), "left out");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Run with and without a trailing "/" to show the root is cut off the same way either way.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("/")]
        public void CreateFromPathListsEveryFileButTheManifest(string trailing)
        {
            Manifest manifest = Manifest.CreateFromPath(_root + trailing);

            Assert.Equal(2, manifest.Length);
            // Names are lower-cased in the manifest, so "Top.txt" on disk is found as "top.txt".
            ManifestEntry top = manifest.Single(e => e.FileName == "top.txt");
            ManifestEntry deeper = manifest.Single(e => e.FileName == "c.bin");
            // A file at the root has an empty folder name, not "." or a separator.
            Assert.Equal("", top.DirectoryName);
            // Nested folders keep the platform separator and are lower-cased: "Sub/Deeper" becomes
            // "sub" and "deeper" combined.
            Assert.Equal(Path.Combine("sub", "deeper"), deeper.DirectoryName);
            Assert.True(top.Hash == Sha1Hash.Compute(Encoding.ASCII.GetBytes("top")));
            Assert.True(deeper.Hash == Sha1Hash.Compute(Encoding.ASCII.GetBytes("deeper")));
            Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(_root, "Top.txt")), top.ModifiedDate);
        }

        [Fact]
        public void SerializedTextReadsBackTheSameEntries()
        {
            Manifest manifest = Manifest.CreateFromPath(_root);
            string text = manifest.SerializeToString();
            Manifest back = Manifest.CreateFromStream(new MemoryStream(Encoding.UTF8.GetBytes(text)));

            // The serialized text begins with a line holding "1".
            Assert.StartsWith("1" + Environment.NewLine, text);
            Assert.Equal(manifest.Length, back.Length);
            for (int i = 0; i < manifest.Length; i++)
            {
                Assert.Equal(manifest[i].DirectoryName, back[i].DirectoryName);
                Assert.Equal(manifest[i].FileName, back[i].FileName);
                Assert.True(manifest[i].Hash == back[i].Hash);
                // Dates are compared as round-trip "O" strings, so any tick lost in serialization
                // would show as a difference.
                Assert.Equal(manifest[i].CreationDate.ToString("O"), back[i].CreationDate.ToString("O"));
                Assert.Equal(manifest[i].ModifiedDate.ToString("O"), back[i].ModifiedDate.ToString("O"));
            }
        }
    }
}
