/*
 * Type codes carried in the first byte of each SDES item within a chunk.
 */
namespace NProtocol.Rtp.Rtcp
{
    public enum SdesItemType
    {
        CName = 0x01,
        Name = 0x02,
        Email = 0x03,
        Phone = 0x04,
        Loc = 0x05,
        Tool = 0x06,
        Note = 0x07,
        Priv = 0x08
    }
}
