/*
 * RTCP packet type codes as they appear in the second header byte, plus Undefined as zero.
 */
namespace NProtocol.Rtp.Rtcp
{
    public enum RtcpPacketType
    {
        Undefined = 0,
        SenderReportPacket = 200,
        ReceiverReportPacket = 201,
        SourceDescriptionPacket = 202,
        ByePacket = 203,
        ApplicationDefinedPacket = 204
    }
}
