using System;

namespace NProtocol.Converter
{
    /// <summary>
    /// Every conversion here is big-endian whatever the host's byte order; no method checks bounds,
    /// so a short array throws IndexOutOfRangeException.
    /// </summary>
    public class ByteConverter
    {
        /// <summary>
        /// Converts a nework-byte-ordered byte array to an ushort
        /// </summary>
        /// <param name="startIndex">Starting index in bytes array</param>
        /// <param name="value">Byte value to be converted</param>
        /// <returns>Converted ushort</returns>
        public static ushort ToUInt16(byte[] value, int startIndex)
        {
            // For example, bytes 0x12 0x34 give 0x1234 (4660).
            return (ushort)((value[startIndex] << 8) | value[startIndex + 1]);
        }

        /// <summary>
        /// Converts a nework-byte-ordered byte array to an uint
        /// </summary>
        /// <param name="value">Byte value to be converted</param>
        /// <param name="startIndex">Starting index in bytes array</param>
        /// <returns>Converted uint</returns>
        public static uint ToUInt32(byte[] value, int startIndex)
        {
            // Each byte is cast to uint before shifting, so the top byte cannot sign-extend; 0x80
            // 0 0 1 gives 0x80000001.
            return ((uint)value[startIndex] << 24) | ((uint)value[startIndex + 1] << 16) | ((uint)value[startIndex + 2] << 8) | (value[startIndex + 3]);
        }

        /// <summary>
        /// Gets the network-byte-ordered byte array representation of an ushort
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <returns>Converted byte array</returns>
        public static byte[] GetBytes(ushort value)
        {
            // For example, 4660 gives 0x12 0x34.
            return new byte[] { (byte)(value >> 8), (byte)(value & 0xFF) };
        }

        /// <summary>
        /// Gets the network-byte-ordered byte array representation of an uint
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <returns>Converted byte array</returns>
        public static byte[] GetBytes(uint value)
        {
            // The casts to byte keep only the low 8 bits of each shifted value.
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)(value & 0xFF) };
        }

        /// <summary>
        /// Writes an ushort as byte array to a byte array at a specific position
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <param name="bytes">Bytes where converted ushort should be written</param>
        /// <param name="offset">Position where should be written</param>
        public static void WriteBytes(ushort value, byte[] bytes, int offset)
        {
            byte[] converted = GetBytes(value);
            // The target must have two bytes free from offset on, or BlockCopy throws
            // ArgumentException.
            Buffer.BlockCopy(converted, 0, bytes, offset, 2);
        }

        /// <summary>
        /// Writes an uint as byte array to a byte array at a specific position
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <param name="bytes">Bytes where converted ushort should be written</param>
        /// <param name="offset">Position where should be written</param>
        public static void WriteBytes(uint value, byte[] bytes, int offset)
        {
            byte[] converted = GetBytes(value);
            // The target must have four bytes free from offset on.
            Buffer.BlockCopy(converted, 0, bytes, offset, 4);
        }
    }
}
