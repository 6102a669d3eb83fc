// Stand-in for SIPSorcery (SIPSorcery.Net SDP): written from its callers in this repository, not
// from SIPSorcery's own code. Audio m-lines with payload types, rtpmap, fmtp and direction.
using System.Text;

namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum { audio }

/// <summary>One audio m-line.</summary>
public class SDPMediaAnnouncement
{
    public SDPMediaTypesEnum Media { get; set; }
    public int Port { get; set; }
    internal List<int> Formats = new();
    internal Dictionary<int, string> Rtpmap = new();
    internal Dictionary<int, string> Fmtp = new();
    internal string Direction = "sendrecv";

    /// <summary>The rtpmap encoding of a payload type, with the static PCMU type when none is given.</summary>
    internal string Encoding(int pt) => Rtpmap.TryGetValue(pt, out var name) ? name : pt == 0 ? "PCMU/8000" : "";
}

/// <summary>A session description (RFC 4566); only the audio m-lines are kept.</summary>
public class SDP
{
    internal string ConnectionAddress = "0.0.0.0";
    internal long SessionId;
    internal int Version;
    public List<SDPMediaAnnouncement> Media { get; set; } = new();

    public static SDP ParseSDPDescription(string text)
    {
        var sdp = new SDP();
        SDPMediaAnnouncement? media = null;
        var skip = false;
        var direction = "sendrecv";
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                var parts = line[2..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                skip = parts[0] != "audio";
                if (skip) continue;
                media = new SDPMediaAnnouncement { Port = int.Parse(parts[1]), Direction = direction };
                media.Formats.AddRange(parts.Skip(3).Select(int.Parse));
                sdp.Media.Add(media);
            }
            else if (skip) continue;
            else if (line.StartsWith("c=", StringComparison.Ordinal)) sdp.ConnectionAddress = line.Split(' ')[^1];
            else if (line.StartsWith("a=rtpmap:", StringComparison.Ordinal) && media is not null)
            {
                var parts = line[9..].Split(' ', 2);
                media.Rtpmap[int.Parse(parts[0])] = parts[1].Trim();
            }
            else if (line.StartsWith("a=fmtp:", StringComparison.Ordinal) && media is not null)
            {
                var parts = line[7..].Split(' ', 2);
                media.Fmtp[int.Parse(parts[0])] = parts[1].Trim();
            }
            else if (line is "a=sendrecv" or "a=sendonly" or "a=recvonly" or "a=inactive")
            {
                if (media is null) direction = line[2..];
                else media.Direction = line[2..];
            }
        }
        return sdp;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("v=0\r\n");
        sb.Append($"o=- {SessionId} {Version} IN IP4 {ConnectionAddress}\r\n");
        sb.Append("s=-\r\n");
        sb.Append($"c=IN IP4 {ConnectionAddress}\r\n");
        sb.Append("t=0 0\r\n");
        foreach (var m in Media)
        {
            sb.Append($"m=audio {m.Port} RTP/AVP {string.Join(' ', m.Formats)}\r\n");
            foreach (var pt in m.Formats)
            {
                sb.Append($"a=rtpmap:{pt} {m.Encoding(pt)}\r\n");
                if (m.Fmtp.TryGetValue(pt, out var fmtp)) sb.Append($"a=fmtp:{pt} {fmtp}\r\n");
            }
            sb.Append($"a={m.Direction}\r\n");
        }
        return sb.ToString();
    }
}

/// <summary>The RTCP side of a media session; only its inactivity setting is used.</summary>
public class RTCPSession
{
    public int NoActivityTimeoutMilliseconds { get; set; }
}
