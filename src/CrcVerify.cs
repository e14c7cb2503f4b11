/*
 * Computes a reflected CRC-16 (polynomial 0xA001, seed 0xFFFF) over a byte range, returning two
 * bytes or null for an invalid range.
 */
using System;

namespace DriverManager
{
    public class CrcVerify
    {
        const ushort polynomial = 0xA001;
        public static byte[] CRC(byte[] buffer, int start = 0, int len = 0)
        {
            ushort crc = 0xFFFF;
            byte[] results = null;

            if (buffer == null || buffer.Length == 0)
                return results;

            if (start < 0)
                return results;

            // Zero length runs to the buffer's end: start 2 on 10 bytes covers 8.
            if (len == 0)
                len = buffer.Length - start;

            int end = start + len;

            if (end > buffer.Length)
                return results;

            for (int i = start; i < end; i++)
            {
                crc ^= buffer[i];

                for (int j = 0; j < 8; j++)
                {
                    // A set low bit is shifted out and the polynomial folded in.
                    if ((crc & 1) > 0)
                        crc = (ushort)((crc >> 1) ^ polynomial);
                    else
                        crc >>= 1;
                }
            }

            results = BitConverter.GetBytes(crc);
            // On little-endian machines this puts the high byte first.
            Array.Reverse(results);

            return results;
        }
    }
}
