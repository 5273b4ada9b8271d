/*
 * Checks that Sha1Hash formats as grouped hex, parses back to an equal value, gives the same hash
 * from bytes or a stream, compares unequal for other input and rejects arrays not 20 bytes long.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Core.Tests
{
    public class Sha1HashTests
    {
        [Fact]
        public void ComputeGivesGroupedTextThatParsesBack()
        {
            byte[] abc = Encoding.ASCII.GetBytes("abc");
            Sha1Hash hash = Sha1Hash.Compute(abc);

            // The 40 hex digits are split into five groups of eight joined by underscores.
            Assert.Equal("a9993e36_4706816a_ba3e2571_7850c26c_9cd0d89d", hash.ToString());
            Assert.True(Sha1Hash.Parse(hash.ToString()) == hash);
            Assert.True(Sha1Hash.Compute(new MemoryStream(abc)) == hash);
            // Equal hashes must give equal hash codes so they work as dictionary keys.
            Assert.Equal(hash.GetHashCode(), Sha1Hash.Parse(hash.ToString()).GetHashCode());
        }

        [Fact]
        public void OtherInputGivesUnequalHash()
        {
            Sha1Hash abc = Sha1Hash.Compute(Encoding.ASCII.GetBytes("abc"));
            Sha1Hash abd = Sha1Hash.Compute(Encoding.ASCII.GetBytes("abd"));

            Assert.True(abc != abd);
            Assert.False(abc.Equals(abd));
        }

        [Fact]
        public void ArrayNotTwentyLongIsRefused()
        {
            // 19 bytes is one short of a SHA-1 digest, so construction throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => new Sha1Hash(new byte[19]));
        }
    }
}
