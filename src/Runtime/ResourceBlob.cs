/*
 * Reads the numbers that BWThrottle works with from ResourceBlob.bin, a binary blob embedded in
 * this assembly. The blob is loaded once; each read returns the little-endian value that starts at
 * the given byte offset.
 */
using System;
using System.IO;

namespace Runtime
{
    internal static class ResourceBlob
    {
        private static readonly byte[] blob_ = Load_();

        private static byte[] Load_()
        {
            using (Stream stream = typeof(ResourceBlob).Assembly.GetManifestResourceStream("CommonServices.Runtime.ResourceBlob.bin"))
            using (MemoryStream buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        public static double ReadDouble(int offset)
        {
            return BitConverter.ToDouble(blob_, offset);
        }

        public static int ReadInt32(int offset)
        {
            return BitConverter.ToInt32(blob_, offset);
        }
    }
}
