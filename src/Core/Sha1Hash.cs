/*
 * Holds a 20-byte SHA-1 digest inline in a value type and converts it to and from a 44-character
 * text form: 40 lowercase hex digits in five groups of eight, separated by underscores. Compute
 * hashes a byte array, or a stream read to its end, and Parse reverses ToString. Equality compares
 * all 20 bytes, so hashes can key dictionaries and be compared with == and !=.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace Core
{
    public unsafe struct Sha1Hash
    {
        /// <summary>
        /// Fixed buffer stored inside the struct, so every copy of a Sha1Hash carries all 20 bytes.
        /// </summary>
        private fixed byte data[20];

        /// <summary>
        /// Throws for any length other than 20; a null array fails at the length check.
        /// </summary>
        public Sha1Hash(byte[] rhs)
        {
            if (rhs.Length != 20)
                throw new ArgumentOutOfRangeException("rhs");
            for (int i = 0; i < 20; i++)
                data[i] = rhs[i];
        }

        public static Sha1Hash Compute(byte[] data)
        {
            Sha1Hash sha1;
            using (SHA1 sha1hash = SHA1.Create())
            {
                sha1 = new Sha1Hash(sha1hash.ComputeHash(data));
            }
            return sha1;
        }

        public static Sha1Hash Compute(Stream inputStream)
        {
            Sha1Hash sha1;
            using (SHA1 sha1hash = SHA1.Create())
            {
                sha1 = new Sha1Hash(sha1hash.ComputeHash(inputStream));
            }
            return sha1;
        }

        /// <summary>
        /// Reads the layout that ToString writes, using the same index formula, so the underscore
        /// slots at 8, 17, 26 and 35 are skipped without being checked. Digits 0-9 and lowercase
        /// a-f map to 0-15. The text must have at least 44 characters, or indexing throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static Sha1Hash Parse(string text)
        {
            byte[] b = new byte[20];
            fixed (byte* bptr = b)
            {
                for (int i = 0; i < 20; i++)
                {
                    // Every four bytes add one separator. Byte 4 has shift 1 and lands at
                    // characters 9 and 10, just past the underscore at 8; byte 19 lands at 42 and
                    // 43.
                    int shift = i / 4;
                    int index0 = 2 * i + shift;
                    int index1 = 2 * i + shift + 1;
                    char c0 = text[index0];
                    char c1 = text[index1];
                    int h0 = c0 >= '0' && c0 <= '9' ? c0 - '0' : c0 - 'a' + 10;
                    int h1 = c1 >= '0' && c1 <= '9' ? c1 - '0' : c1 - 'a' + 10;
                    // High nibble first: "3f" gives (3 << 4) | 15 = 63.
                    byte value = (byte) ((h0 << 4) | h1);
                    bptr[i] = value;
                }
            }

            return new Sha1Hash(b);
        }

        public override string ToString()
        {
            // Each byte adds two characters hexadecimal; 0-9a-f.
            // In addition our flavor has 4 underscores to split it into 5 groups,
            // plus a terminating null character.
            char* chars = stackalloc char[8 * 5 + 4 + 1];

            // Separators sit after every eight hex characters, that is, after each group of four
            // bytes; the loop below fills all the other slots from 0 to 43.
            chars[8] = '_';
            chars[17] = '_';
            chars[26] = '_';
            chars[35] = '_';            

            fixed(byte* dptr = data)
            {
                for (int i = 0; i < 20; i++)
                {
                    var b = dptr[i];
                    int high = b >> 4;
                    int low = b & 0xf;

                    var c0 = (char) (high < 10 ? '0' + high : 'a' + high - 10);
                    var c1 = (char) (low < 10 ? '0' + low : 'a' + low - 10);

                    int shift = i / 4;
                    int index0 = 2 * i + shift;
                    int index1 = 2 * i + shift + 1;
                    chars[index0] = c0;
                    chars[index1] = c1;
                }                
            }

            return new string(chars);
        }

        /// <summary>
        /// Packs the first four bytes big-endian, so bytes 12 34 56 78 hex give 0x12345678. Equal
        /// hashes share these bytes, which keeps this consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            // Our hash has good distribution so we could just take first four bytes,
            // but it won't hurt to combine them.
            fixed(byte* dptr = data)
                return *dptr << 24 | *(dptr + 1) << 16 | *(dptr + 2) << 8 | *(dptr + 3);
        }

        public static bool operator ==(Sha1Hash lhs, Sha1Hash rhs)
        {
            return lhs.Equals(rhs);
        }

        public static bool operator !=(Sha1Hash lhs, Sha1Hash rhs)
        {
            return !lhs.Equals(rhs);
        }

        /// <summary>
        /// Boxes both values and goes through the object overload below, which does the byte
        /// comparison.
        /// </summary>
        public bool Equals(Sha1Hash rhs)
        {
            return object.Equals(rhs, this);
        }

        public override bool Equals(object obj)
        {
            // Rejects null and any boxed type other than Sha1Hash before the unboxing cast.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            Sha1Hash p = (Sha1Hash)obj;

            // Unrolling loop for performance
            fixed (byte* pis = this.data)
            {
                // p is a local copy, so its buffer can be addressed without another fixed
                // statement.
                byte* pid = p.data;
                if (*pis != *pid)
                {
                    return false;
                }
                if (*(pis + 1) != *(pid + 1))
                {
                    return false;
                }
                if (*(pis + 2) != *(pid + 2))
                {
                    return false;
                }
                if (*(pis + 3) != *(pid + 3))
                {
                    return false;
                }
                if (*(pis + 4) != *(pid + 4))
                {
                    return false;
                }
                if (*(pis + 5) != *(pid + 5))
                {
                    return false;
                }
                if (*(pis + 6) != *(pid + 6))
                {
                    return false;
                }
                if (*(pis + 7) != *(pid + 7))
                {
                    return false;
                }
                if (*(pis + 8) != *(pid + 8))
                {
                    return false;
                }
                if (*(pis + 9) != *(pid + 9))
                {
                    return false;
                }

                if (*(pis + 10) != *(pid + 10))
                {
                    return false;
                }
                if (*(pis + 11) != *(pid + 11))
                {
                    return false;
                }
                if (*(pis + 12) != *(pid + 12))
                {
                    return false;
                }
                if (*(pis + 13) != *(pid + 13))
                {
                    return false;
                }
                if (*(pis + 14) != *(pid + 14))
                {
                    return false;
                }
                if (*(pis + 15) != *(pid + 15))
                {
                    return false;
                }
                if (*(pis + 16) != *(pid + 16))
                {
                    return false;
                }
                if (*(pis + 17) != *(pid + 17))
                {
                    return false;
                }
                if (*(pis + 18) != *(pid + 18))
                {
                    return false;
                }
                if (*(pis + 19) != *(pid + 19))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
