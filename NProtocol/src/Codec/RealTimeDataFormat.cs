namespace NProtocol.Codec
{
    /// <summary>
    /// Real-time data format
    /// </summary>
    public enum RealTimeDataFormat
    {
        /// <summary>
        /// 8kHz, 8Bit (unsigned), mono audio
        /// </summary>
        Audio_8kHz_8Bit_Mono = 0,
        /// <summary>
        /// 8kHz, 16Bit (signed), mono audio
        /// </summary>
        Audio_8kHz_16Bit_Mono = 1,
        /// <summary>
        /// 16kHz, 16Bit (signed), mono audio
        /// </summary>
        Audio_16kHz_16Bit_Mono = 2,
        /// <summary>
        /// PCM a-law audio
        /// </summary>
        Audio_Pcm_ALaw = 3,
        /// <summary>
        /// PCM mu-law audio
        /// </summary>
        Audio_Pcm_MuLaw = 4
    }
}
