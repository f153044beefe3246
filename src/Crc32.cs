/*
 * Computes a table-driven, bit-reflected CRC-32: the constructor builds a 256-entry lookup table
 * from the polynomial, and ComputeChecksum starts from all ones, folds each byte through the table
 * and inverts the result.
 */
using System;

public class Crc32
{
   private UInt32[] table;
   public UInt32 ComputeChecksum(byte[] bytes)
    {
        UInt32 crc = 0xffffffff;
        for (int i = 0; i < bytes.Length; ++i)
        {
            byte index = (byte)((crc & 0xff) ^ bytes[i]);
            crc = (crc >> 8) ^ table[index];
        }
        return ~crc;
    }

    public byte[] ComputeChecksumBytes(byte[] bytes)
    {
        // BitConverter follows the machine's byte order, so on little-endian hosts the low byte
        // comes first.
        return BitConverter.GetBytes(ComputeChecksum(bytes));
    }

    public Crc32()
    {
        UInt32 polynomial = 0xedb88320;
        table = new UInt32[256];
        UInt32 temp = 0;
        for (UInt32 i = 0; i < table.Length; ++i)
        {
            temp = i;
            for (int j = 8; j > 0; --j)
            {
                if ((temp & 1) == 1)
                {
                    temp = (temp >> 1) ^ polynomial;
                }
                else
                {
                    temp >>= 1;
                }
            }
            table[i] = temp;
        }
    }
}
