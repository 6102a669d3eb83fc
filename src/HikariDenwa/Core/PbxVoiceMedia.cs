using SIPSorceryMedia.Abstractions;

namespace HikariDenwa.Core;

/// <summary>
/// The voice media shared by the PBX-facing calls.
/// </summary>
public static class PbxVoiceMedia
{
    /// <summary>G.711 μ-law (PCMU), the codec every media class of the simulator uses.</summary>
    public const AudioCodecsEnum VoiceCodec = AudioCodecsEnum.PCMU;
}
