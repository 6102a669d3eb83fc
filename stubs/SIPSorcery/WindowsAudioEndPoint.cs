// Stand-in for SIPSorcery (SIPSorceryMedia.Windows): written from its callers in this repository,
// not from SIPSorcery's own code. The sound card is a device; this plain stand-in sends encoded
// silence every 20 ms while started (unless disableSource) and plays nothing it is given.
using System.Net;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Windows;

public class WindowsAudioEndPoint : AudioExtrasSource, IAudioSink
{
    public WindowsAudioEndPoint(AudioEncoder encoder, int audioOutDeviceIndex = -1, int audioInDeviceIndex = -1, bool disableSource = false, bool disableSink = false)
        : base(encoder, new AudioSourceOptions { AudioSource = disableSource ? AudioSourcesEnum.None : AudioSourcesEnum.Silence })
    {
    }

    public event SourceErrorDelegate? OnAudioSinkError { add { } remove { } }

    public MediaEndPoints ToMediaEndPoints() => new() { AudioSource = this, AudioSink = this };

    public List<AudioFormat> GetAudioSinkFormats() => GetAudioSourceFormats();
    public void SetAudioSinkFormat(AudioFormat audioFormat) { }
    public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload) { }
    public void GotEncodedMediaFrame(EncodedAudioFrame frame) { }
    public Task StartAudioSink() => Task.CompletedTask;
    public Task CloseAudioSink() => Task.CompletedTask;
    public Task PauseAudioSink() => Task.CompletedTask;
    public Task ResumeAudioSink() => Task.CompletedTask;
}
