/*
 * Reads the server's framing: a variable-length size prefix, then exactly that many body bytes;
 * running out of data always surfaces as EndOfStreamException.
 */
using System;
using System.IO;

namespace KnuddelsGameServerConnection.Network
{
    static class FromServer
    {
        public static int ReadLength(Stream pStream)
        {
            // A non-negative byte holds length minus one, so 0 to 127 mean 1 to 128. Otherwise
            // bits 0-4 are the low bits and bits 5-6 count extra bytes, each adding 8 bits from
            // bit 5 up: bytes 167, 6 give 7+1 plus 6<<5, which is 200.
            var firstByte = (sbyte)ReadRequiredByte(pStream);
            if (firstByte >= 0)
                return firstByte + 1;

            int length = (firstByte & 31) + 1;
            int additionalLength = ((firstByte & 0x60) >> 5) + 1;

            for (int j = 1; j < additionalLength; j++)
                length += ReadRequiredByte(pStream) << ((j - 1) << 3) + 5;
            return length;
        }

        public static byte[] ReadNodePaket(Stream pStream)
        {
            int length = ReadLength(pStream);
            // Chunks of at most 8192 bytes keep a large claimed length from allocating its full
            // size before any data arrives.
            var buffer = new byte[Math.Min(length, 8192)];
            using (var ms = new MemoryStream(buffer.Length))
            {
                int remaining = length;
                while (remaining > 0)
                {
                    int read = pStream.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                    if (read <= 0)
                        throw new EndOfStreamException();
                    ms.Write(buffer, 0, read);
                    remaining -= read;
                }
                return ms.ToArray();
            }
        }

        private static int ReadRequiredByte(Stream pStream)
        {
            int value = pStream.ReadByte();
            if (value < 0)
                throw new EndOfStreamException();
            return value;
        }
    }
}
