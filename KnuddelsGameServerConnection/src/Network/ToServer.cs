/*
 * Encodes a frame length in the form FromServer.ReadLength expects.
 */
namespace KnuddelsGameServerConnection.Network
{
    static class ToServer
    {
        public static byte[] WriteLength(int pLength)
        {
            byte[] lengthBytes = null;

            // Zero gives null. For 200, 199 is stored: one extra byte, so 167 then 199>>5, which
            // is 6.
            if ((pLength = pLength - 1) >= 0)
            {
                if (pLength < 128)
                    return new byte[] { (byte)pLength };
                int value = 0;
                for (; (32 << ((value + 1) * 8)) <= pLength; value++);                    
                lengthBytes = new byte[value + 2];
                value++;
                lengthBytes[0] = (byte)((value << 5) | 128 | (pLength & 31));
                for (int i = 1; i < lengthBytes.Length; i++)
                    lengthBytes[i] = (byte)(pLength >> ((i - 1) * 8 + 5));
            }
            return lengthBytes;
        }
    }
}
