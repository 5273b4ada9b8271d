/*
 * Reads exactly Length bytes from a stream into a new array, looping because a single Read may
 * return fewer bytes than asked.
 */
using System;
using System.IO;

namespace Core
{
    public class Util
    {
        // Allocates a byte array containing the entire stream.
        public static byte[] ReadStreamToByteArray(System.IO.Stream stream)
        {
            // We can read the stream length - good
            long fileLength = stream.Length;
            byte[] data = new byte[fileLength];

            int remainingByteCount = data.Length;
            int readOffset = 0;
            while (remainingByteCount > 0)
            {
                int bytesRead = stream.Read(data, readOffset, remainingByteCount);
                // An early end of the stream throws instead of returning a short array.
                if (bytesRead <= 0)
                {
                    throw new System.InvalidOperationException();
                }
                remainingByteCount -= bytesRead;
                readOffset += bytesRead;
            }
            return data;
        }
    }
}
