// Stand-in for SIPSorcery (SIPSorcery.SIP messages): written from its callers in this repository,
// not from SIPSorcery's own code. RFC 3261 requests and responses as text, parsed and written.
using System.Net;
using System.Text;

namespace SIPSorcery.SIP;

public enum SIPMethodsEnum { UNKNOWN, REGISTER, INVITE, ACK, BYE, CANCEL, OPTIONS, INFO, UPDATE }
public enum SIPSchemesEnum { sip, sips, tel }
public enum SIPResponseStatusCodesEnum
{
    Trying = 100, Ringing = 180, Ok = 200, Unauthorised = 401, CallLegTransactionDoesNotExist = 481,
    BusyHere = 486, RequestTerminated = 487, InternalServerError = 500, ServiceUnavailable = 503,
}

/// <summary>A local or remote transport address, as the trace events pass it.</summary>
public class SIPEndPoint
{
    public SIPEndPoint(IPEndPoint endPoint) => EndPoint = endPoint;
    public IPEndPoint EndPoint { get; }
    /// <summary>
    /// The protocol is always written as udp, where SIPSorcery's SIPEndPoint writes its own
    /// protocol, such as tcp or tls.
    /// </summary>
    public override string ToString() => "udp:" + EndPoint;
}

/// <summary>The dialog a hangup ended.</summary>
public class SIPDialogue
{
    public string? CallId { get; init; }
}

/// <summary>A sip:, sips: or tel: URI. Host keeps any port ("host:5060"), and a tel: number; Params keeps ";..." as written.</summary>
public class SIPURI
{
    public SIPSchemesEnum Scheme { get; set; }
    public string? User { get; set; }
    public string Host { get; set; } = "";
    internal string Params { get; set; } = "";

    internal static SIPURI Parse(string text)
    {
        text = text.Trim();
        if (text == "*") return new SIPURI { Host = "*" };
        var colon = text.IndexOf(':');
        var uri = new SIPURI { Scheme = Enum.Parse<SIPSchemesEnum>(text[..colon], true) };
        var rest = text[(colon + 1)..];
        var semi = rest.IndexOf(';');
        if (semi >= 0) { uri.Params = rest[semi..]; rest = rest[..semi]; }
        var at = rest.LastIndexOf('@');
        if (at >= 0) { uri.User = rest[..at]; uri.Host = rest[(at + 1)..]; }
        else uri.Host = rest;
        return uri;
    }

    /// <summary>The host and port, 5060 when the URI has none.</summary>
    internal (string host, int port) HostAndPort()
    {
        // A missing port gives 5060 for every scheme, sips: included, where SIPSorcery uses 5061
        // for sips.
        var colon = Host.LastIndexOf(':');
        return colon > 0 && !Host.EndsWith(']')
            ? (Host[..colon].Trim('[', ']'), int.Parse(Host[(colon + 1)..]))
            : (Host.Trim('[', ']'), 5060);
    }

    /// <summary>The address and port to send to.</summary>
    internal IPEndPoint ToEndPoint()
    {
        var (host, port) = HostAndPort();
        var address = IPAddress.TryParse(host, out var ip) ? ip : Dns.GetHostAddresses(host).First();
        return new IPEndPoint(address, port);
    }

    public override string ToString() =>
        Host == "*" ? "*" : $"{Scheme}:{(User is null ? "" : User + "@")}{Host}{Params}";
}

/// <summary>A From, To or Contact value: optional display name, URI and ";name=value" parameters.</summary>
public abstract class SIPNameAddrHeader
{
    internal string? DisplayName;
    internal SIPURI? Uri;
    internal List<KeyValuePair<string, string?>> Parameters = new();

    internal string? GetParam(string name) => Parameters.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    internal void SetParam(string name, string? value)
    {
        Parameters.RemoveAll(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (value is not null) Parameters.Add(new(name, value));
    }

    internal static T Parse<T>(string text) where T : SIPNameAddrHeader, new()
    {
        var header = new T();
        text = text.Trim();
        string paramText;
        var lt = text.IndexOf('<');
        if (lt >= 0)
        {
            var gt = text.IndexOf('>', lt);
            var display = text[..lt].Trim().Trim('"');
            header.DisplayName = display.Length > 0 ? display : null;
            header.Uri = SIPURI.Parse(text[(lt + 1)..gt]);
            paramText = text[(gt + 1)..];
        }
        else
        {
            // Without angle brackets the parameters after the URI belong to the header (RFC 3261 20.10).
            var semi = text.IndexOf(';');
            header.Uri = SIPURI.Parse(semi >= 0 ? text[..semi] : text);
            paramText = semi >= 0 ? text[semi..] : "";
        }
        foreach (var p in paramText.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = p.IndexOf('=');
            header.Parameters.Add(eq >= 0 ? new(p[..eq], p[(eq + 1)..]) : new(p, null));
        }
        return header;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        if (DisplayName is not null) sb.Append('"').Append(DisplayName).Append("\" ");
        sb.Append(Uri?.ToString() == "*" ? "*" : $"<{Uri}>");
        foreach (var p in Parameters) sb.Append(';').Append(p.Key).Append(p.Value is null ? "" : "=" + p.Value);
        return sb.ToString();
    }
}

public class SIPFromHeader : SIPNameAddrHeader
{
    public SIPURI? FromURI => Uri;
    public string? FromTag { get => GetParam("tag"); set => SetParam("tag", value); }
}

public class SIPToHeader : SIPNameAddrHeader
{
    public SIPURI? ToURI => Uri;
    public string? ToTag { get => GetParam("tag"); set => SetParam("tag", value); }
}

public class SIPContactHeader : SIPNameAddrHeader
{
    public SIPURI? ContactURI => Uri;
    /// <summary>The expires parameter, -1 when absent.</summary>
    public long Expires => long.TryParse(GetParam("expires"), out var e) ? e : -1;
}

/// <summary>The header lines of a message. Headers without a property of their own stay in UnknownHeaders as "Name: value".</summary>
public class SIPHeader
{
    public SIPFromHeader? From { get; set; }
    public SIPToHeader? To { get; set; }
    public List<SIPContactHeader> Contact { get; set; } = new();
    /// <summary>The Expires header, -1 when absent.</summary>
    public long Expires { get; set; } = -1;
    public string? CallId { get; set; }
    public List<string> UnknownHeaders { get; set; } = new();
    /// <summary>Set from the body when the message is written.</summary>
    public int ContentLength { get; set; }
    public string? ContentType { get; set; }
    public string? Allow { get; set; }
    internal List<string> Vias = new();
    internal int CSeq;
    internal SIPMethodsEnum CSeqMethod;

    /// <summary>The branch of the top Via, which names the transaction.</summary>
    internal string Branch
    {
        get
        {
            var via = Vias.FirstOrDefault() ?? "";
            var i = via.IndexOf("branch=", StringComparison.OrdinalIgnoreCase);
            return i < 0 ? via : via[(i + 7)..].Split(';', ',')[0].Trim();
        }
    }

    internal void Write(StringBuilder sb, bool request)
    {
        foreach (var via in Vias) sb.Append("Via: ").Append(via).Append("\r\n");
        sb.Append("From: ").Append(From).Append("\r\n");
        sb.Append("To: ").Append(To).Append("\r\n");
        sb.Append("Call-ID: ").Append(CallId).Append("\r\n");
        sb.Append("CSeq: ").Append(CSeq).Append(' ').Append(CSeqMethod).Append("\r\n");
        foreach (var contact in Contact) sb.Append("Contact: ").Append(contact).Append("\r\n");
        if (request) sb.Append("Max-Forwards: 70\r\n");
        if (Expires >= 0) sb.Append("Expires: ").Append(Expires).Append("\r\n");
        if (Allow is not null) sb.Append("Allow: ").Append(Allow).Append("\r\n");
        if (ContentType is not null) sb.Append("Content-Type: ").Append(ContentType).Append("\r\n");
        foreach (var line in UnknownHeaders) sb.Append(line).Append("\r\n");
        sb.Append("Content-Length: ").Append(ContentLength).Append("\r\n\r\n");
    }

    /// <summary>Splits a header value at the commas outside quotes and angle brackets.</summary>
    private static IEnumerable<string> SplitList(string value)
    {
        int depth = 0, start = 0;
        var quoted = false;
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (c == '"') quoted = !quoted;
            else if (!quoted && c == '<') depth++;
            else if (!quoted && c == '>') depth--;
            else if (!quoted && depth == 0 && c == ',') { yield return value[start..i]; start = i + 1; }
        }
        yield return value[start..];
    }

    internal void Parse(string name, string value)
    {
        switch (name.ToLowerInvariant())
        {
            case "via" or "v": Vias.AddRange(SplitList(value).Select(v => v.Trim())); break;
            case "from" or "f": From = SIPNameAddrHeader.Parse<SIPFromHeader>(value); break;
            case "to" or "t": To = SIPNameAddrHeader.Parse<SIPToHeader>(value); break;
            case "call-id" or "i": CallId = value; break;
            case "cseq":
                var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                CSeq = int.Parse(parts[0]);
                CSeqMethod = Enum.TryParse<SIPMethodsEnum>(parts[1], out var m) ? m : SIPMethodsEnum.UNKNOWN;
                break;
            case "contact" or "m": Contact.AddRange(SplitList(value).Select(SIPNameAddrHeader.Parse<SIPContactHeader>)); break;
            case "expires": Expires = long.Parse(value); break;
            case "content-length" or "l": ContentLength = int.Parse(value); break;
            case "content-type" or "c": ContentType = value; break;
            case "allow": Allow = value; break;
            // Max-Forwards is dropped when parsed and each written request gets 70, where
            // SIPSorcery keeps the received value in MaxForwards.
            case "max-forwards": break;
            // Headers that SIPSorcery parses into their own properties, such as Route,
            // Record-Route, WWW-Authenticate and User-Agent, stay here as raw lines in this stub.
            default: UnknownHeaders.Add(name + ": " + value); break;
        }
    }
}

/// <summary>Common parts of requests and responses.</summary>
public abstract class SIPMessage
{
    public SIPHeader Header { get; set; } = new();
    public string? Body { get; set; }
    /// <summary>Where the message came from (received) or goes to (sent).</summary>
    internal IPEndPoint? RemoteEndPoint;

    protected abstract string FirstLine { get; }

    /// <summary>The message as written on the wire; Content-Length is counted from the body.</summary>
    internal byte[] ToBytes()
    {
        var body = Encoding.UTF8.GetBytes(Body ?? "");
        Header.ContentLength = body.Length;
        var sb = new StringBuilder(FirstLine).Append("\r\n");
        Header.Write(sb, this is SIPRequest);
        return [.. Encoding.UTF8.GetBytes(sb.ToString()), .. body];
    }

    public override string ToString() => Encoding.UTF8.GetString(ToBytes());

    /// <summary>Parses one datagram; null when it is not a SIP message.</summary>
    internal static SIPMessage? Parse(byte[] data)
    {
        var text = Encoding.UTF8.GetString(data);
        var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (end < 0) return null;
        var lines = text[..end].Replace("\r\n ", " ").Replace("\r\n\t", " ").Split("\r\n");
        var first = lines[0].Split(' ', 3);
        SIPMessage message;
        if (first[0].StartsWith("SIP/", StringComparison.Ordinal))
        {
            var code = int.Parse(first[1]);
            message = new SIPResponse { StatusCode = code, Status = (SIPResponseStatusCodesEnum)code, ReasonPhrase = first.Length > 2 ? first[2] : "" };
        }
        else
        {
            // Methods this stub's enum lacks, such as REFER, MESSAGE, SUBSCRIBE and NOTIFY, parse
            // as UNKNOWN, where SIPSorcery's enum names them.
            message = new SIPRequest
            {
                Method = Enum.TryParse<SIPMethodsEnum>(first[0], out var m) ? m : SIPMethodsEnum.UNKNOWN,
                URI = SIPURI.Parse(first[1]),
            };
        }
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0) message.Header.Parse(line[..colon].Trim(), line[(colon + 1)..].Trim());
        }
        var bodyBytes = Encoding.UTF8.GetByteCount(text[..(end + 4)]);
        var length = Math.Min(message.Header.ContentLength, data.Length - bodyBytes);
        message.Body = length > 0 ? Encoding.UTF8.GetString(data, bodyBytes, length) : null;
        return message;
    }
}

public class SIPRequest : SIPMessage
{
    public SIPMethodsEnum Method { get; set; }
    public SIPURI? URI { get; set; }
    protected override string FirstLine => $"{Method} {URI} SIP/2.0";
}

public class SIPResponse : SIPMessage
{
    public SIPResponseStatusCodesEnum Status { get; set; }
    public int StatusCode { get; set; }
    public string? ReasonPhrase { get; set; }
    protected override string FirstLine => $"SIP/2.0 {StatusCode} {ReasonPhrase}";

    /// <summary>A response to the request: its Via, From, To, Call-ID and CSeq, sent back where the request came from.</summary>
    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase)
    {
        var response = new SIPResponse
        {
            Status = status,
            StatusCode = (int)status,
            ReasonPhrase = reasonPhrase ?? status switch
            {
                SIPResponseStatusCodesEnum.Ok => "OK",
                SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist => "Call/Transaction Does Not Exist",
                _ => System.Text.RegularExpressions.Regex.Replace(status.ToString(), "(?<=[a-z])(?=[A-Z])", " "),
            },
            RemoteEndPoint = request.RemoteEndPoint,
        };
        var h = request.Header;
        response.Header = new SIPHeader
        {
            Vias = [.. h.Vias],
            From = h.From is null ? null : SIPNameAddrHeader.Parse<SIPFromHeader>(h.From.ToString()),
            To = h.To is null ? null : SIPNameAddrHeader.Parse<SIPToHeader>(h.To.ToString()),
            CallId = h.CallId,
            CSeq = h.CSeq,
            CSeqMethod = h.CSeqMethod,
        };
        return response;
    }
}
