/*
 * Converts byte buffers in either direction for a chosen real-time data format.
 */
namespace NProtocol.Codec
{
    public interface ICodec
    {
        byte[] Decode(byte[] data, RealTimeDataFormat realTimeDataFormat);
        byte[] Encode(byte[] data, RealTimeDataFormat realTimeDataFormat);
    }
}
