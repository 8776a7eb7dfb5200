/*
 * RTP payload type numbers for mu-law and a-law PCM.
 */
namespace NProtocol.Rtp
{
    public enum RtpPayloadType
    {
        Pcmu = 0,
        Pcma = 8
    }
}
