using System;

namespace NProtocol
{
    /// <summary>
    /// Encodes and decodes the implementing structure
    /// </summary>
    public interface ICodable
    {
        /// <summary>
        /// Decodes a byte array into the object
        /// </summary>
        /// <param name="bytes">Byte array to decode</param>
        /// <param name="startIndex">Start index in <c>bytes</c> array</param>
        /// <returns>Number of consumed bytes</returns>
        int Decode(byte[] bytes, int startIndex);

        /// <summary>
        /// Encodes the object into a byte array
        /// </summary>
        /// <returns>Encoded byte array</returns>
        byte[] Encode();
    }
}
