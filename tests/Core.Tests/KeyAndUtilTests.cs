/*
 * Checks how content and manifest keys are formed from hashes and names, and that a stream is read
 * whole into an array.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Core.Tests
{
    public class KeyAndUtilTests
    {
        [Fact]
        public void KeysNameContentAndManifest()
        {
            Sha1Hash hash = Sha1Hash.Compute(Encoding.ASCII.GetBytes("abc"));

            // The content key is "content/", the grouped hash text and ".bin".
            Assert.Equal("content/a9993e36_4706816a_ba3e2571_7850c26c_9cd0d89d.bin", S3.CreateContentKey(hash));
            Assert.Equal("manifest_live_1.2", S3.ManifestKey.Create("live", "1.2").ToString());
        }

        [Fact]
        public void ReadStreamToByteArrayReadsAllBytes()
        {
            byte[] data = new byte[100000];
            // A fixed seed makes the 100000 random bytes the same on every run.
            new System.Random(1).NextBytes(data);

            Assert.Equal(data, Util.ReadStreamToByteArray(new MemoryStream(data)));
        }
    }
}
