/*
 * Answers a phone terminal's provisioning lookups on the simulator's IPv6 RA local address. A
 * minimal DNS responder on UDP 53 returns that same address for the two configured host names. An
 * HTTP responder on TCP 80 then serves either the contracted and additional numbers or a version
 * reply saying no update is needed. Start binds both sockets and launches the receive loop and the
 * accept loop as fire-and-forget tasks that share one cancellation source. Stop cancels that
 * source and disposes the sockets, which also breaks the loops out of pending waits. Each HTTP
 * connection is handled on its own and closed after one response.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HikariDenwaSimulator;

public sealed class NumberInfoProvisioningSimulator : IDisposable
{
    private const int DnsPort = 53;
    private const int HttpPort = 80;

    private readonly SimulatorConfig _config;
    private Socket? _dnsSocket;
    private TcpListener? _httpListener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Parsed at Start, this address serves both as the bind address and as the AAAA answer, so DNS
    /// points terminals back at this same HTTP listener.
    /// </summary>
    private IPAddress? _responderAddress;

    private string NumberInfoHostName => _config.NumberInfoHostName;
    private string VersionInfoHostName => _config.VersionInfoHostName;

    public event Action<string>? OnLog;

    public NumberInfoProvisioningSimulator(SimulatorConfig config)
    {
        _config = config;
    }

    public void Start()
    {
        // A non-null DNS socket means the responder is already running, so repeated Start calls do
        // nothing; a failed Start clears it so that a retry is possible.
        if (_dnsSocket is not null) return;
        var cts = new CancellationTokenSource();
        try
        {
            _responderAddress = IPAddress.Parse(_config.RaLocalAddress);

            // DNSはIPv6のUDP 53番で待つ。
            var dnsSocket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
            dnsSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            dnsSocket.Bind(new IPEndPoint(_responderAddress, DnsPort));
            _dnsSocket = dnsSocket;

            // 番号情報照会とバージョン確認のHTTPは、どちらもIPv6のTCP 80番で受ける。
            var httpListener = new TcpListener(_responderAddress, HttpPort);
            httpListener.Start();
            _httpListener = httpListener;

            // The token source is published only after both sockets are up; on failure it is
            // disposed locally and never stored.
            _cts = cts;
            _ = DnsReceiveLoopAsync(cts.Token);
            _ = HttpAcceptLoopAsync(cts.Token);
            OnLog?.Invoke($"[番号情報照会] {_responderAddress}のポート{DnsPort}(DNS)・{HttpPort}(HTTP)で待受を開始しました。");
        }
        catch (Exception ex)
        {
            // A parse or bind failure is logged rather than thrown, and any DNS socket that was
            // already bound is released so it doesn't keep holding the port.
            cts.Dispose();
            _dnsSocket?.Dispose();
            _dnsSocket = null;
            _httpListener?.Stop();
            _httpListener = null;
            OnLog?.Invoke($"[番号情報照会] 待受開始に失敗しました: {ex.GetType().Name}: {ex.Message}");
        }
    }

    public void Stop()
    {
        // Cancelling first lets the loops observe cancellation; disposing the socket and stopping
        // the listener then end any pending receive or accept, which the loops treat as a signal
        // to exit.
        _cts?.Cancel();
        _dnsSocket?.Dispose();
        _dnsSocket = null;
        _httpListener?.Stop();
        _httpListener = null;
        _cts?.Dispose();
        _cts = null;
    }

    // ---- DNSサーバー（最小実装、IPv6 AAAA応答対応）----

    private async Task DnsReceiveLoopAsync(CancellationToken token)
    {
        // Only the first 512 bytes of a datagram are read into this buffer, so longer queries are
        // not seen in full.
        var buffer = new byte[512];
        while (!token.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try
            {
                var sender = new IPEndPoint(IPAddress.IPv6Any, 0);
                received = await _dnsSocket!.ReceiveFromAsync(buffer, SocketFlags.None, sender, token);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            // The handler gets a fresh slice containing only this datagram. Any exception it
            // throws is logged and the loop keeps serving, while socket errors above skip to the
            // next receive and cancellation or disposal ends the loop.
            try { HandleDnsQuery(buffer[..received.ReceivedBytes], (IPEndPoint)received.RemoteEndPoint); }
            catch (Exception ex) { OnLog?.Invoke($"[番号情報照会][DNS] 要求の処理中にエラーが発生しました: {ex.GetType().Name}: {ex.Message}"); }
        }
    }

    private void HandleDnsQuery(byte[] data, IPEndPoint sender)
    {
        // Twelve bytes is the DNS header size; shorter packets, and packets whose big-endian
        // QDCOUNT at bytes 4–5 is zero, are dropped silently. Only the first question is examined.
        if (data.Length < 12) return;
        var qdCount = (data[4] << 8) | data[5];
        if (qdCount < 1) return;
        var (qname, offset) = ParseName(data, 12);
        // The four bytes of QTYPE and QCLASS must follow the name, or the query is ignored.
        if (offset + 4 > data.Length) return;
        var qtype = (ushort)((data[offset] << 8) | data[offset + 1]);
        var qclass = (ushort)((data[offset + 2] << 8) | data[offset + 3]);
        var questionEnd = offset + 4;
        // 番号情報照会とバージョン確認は、どちらも同じSimulatorのIPv6アドレスへ着く。
        var isKnownHost = string.Equals(qname, NumberInfoHostName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(qname, VersionInfoHostName, StringComparison.OrdinalIgnoreCase);

        // 端末はAAAA（IPv6アドレス）で照会する。AAAA以外や知らない名前には答えない。
        if (qtype != 28 || !isKnownHost) return;
        OnLog?.Invoke($"[番号情報照会][DNS] {sender.Address}から{qname}のAAAA照会を受信しました。応答します。");

        var responsePayload = BuildDnsResponse(data, questionEnd, qtype, qclass);
        // The reply goes straight back to the sender's endpoint from the same socket.
        _dnsSocket!.SendTo(responsePayload, sender);
    }

    /// <summary>
    /// The response echoes the query's ID and its question section, then appends one answer whose
    /// name points back to offset 12. Its length is therefore 12 + question + 28 bytes: a 2-byte
    /// pointer, 2 bytes of type, 2 of class, 4 of TTL, 2 of length and 16 of address. Anything
    /// after questionEnd in the query is dropped, and the other section counts are zero.
    /// </summary>
    private byte[] BuildDnsResponse(byte[] query, int questionEnd, ushort qtype, ushort qclass)
    {
        var list = new List<byte>();
        // ヘッダー: ID（照会と同じ）、フラグ0x8400 = レスポンス・権威回答、QDCOUNT=1、ANCOUNT=1。
        list.Add(query[0]); list.Add(query[1]);
        list.Add(0x84); list.Add(0x00);
        list.Add(0x00); list.Add(0x01);
        list.Add(0x00); list.Add(0x01);
        list.Add(0x00); list.Add(0x00); list.Add(0x00); list.Add(0x00);

        // 照会部（ヘッダー直後の問い合わせ名・型・クラス）をそのまま写す。
        list.AddRange(query[12..questionEnd]);

        // 回答: 0xC00C = 照会部の名前への圧縮参照（オフセット12）。
        list.Add(0xc0); list.Add(0x0c);
        list.Add((byte)(qtype >> 8)); list.Add((byte)(qtype & 0xff));
        list.Add((byte)(qclass >> 8)); list.Add((byte)(qclass & 0xff));
        // TTL 300秒、データ長16バイト（IPv6アドレス）。
        list.AddRange(new byte[] { 0x00, 0x00, 0x01, 0x2c });
        // An IPv6 address yields 16 bytes here, so the length field becomes 0x00 0x10.
        var rdata = _responderAddress!.GetAddressBytes();
        list.Add((byte)(rdata.Length >> 8)); list.Add((byte)(rdata.Length & 0xff));
        list.AddRange(rdata);

        return list.ToArray();
    }

    private static (string Name, int NextOffset) ParseName(byte[] data, int offset)
    {
        var labels = new List<string>();
        while (offset < data.Length)
        {
            var len = data[offset];
            if (len == 0) { offset++; break; }
            offset++;
            if (offset + len > data.Length) break;
            labels.Add(Encoding.ASCII.GetString(data, offset, len));
            offset += len;
        }
        return (string.Join(".", labels), offset);
    }

    // ---- HTTP（番号情報照会・バージョン確認）----

    private async Task HttpAcceptLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _httpListener!.AcceptTcpClientAsync(token); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            // Each connection runs on its own task, so a slow client doesn't hold up accepting the
            // next one.
            _ = HandleHttpConnectionAsync(client);
        }
    }

    private async Task HandleHttpConnectionAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                // Headers are read one byte at a time up to the blank line, so no body byte is
                // consumed before Content-Length decides how much to read.
                var headerText = await ReadHttpHeadersAsync(stream);
                var contentLength = 0;
                foreach (var line in headerText.Split("\r\n"))
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        _ = int.TryParse(line["Content-Length:".Length..].Trim(), out contentLength);
                }
                var isVersionCheck = false;
                // A request with no body counts as a number lookup. For example, the body
                // format_id=101&x=1 with Content-Length 17 makes it a version check.
                if (contentLength > 0)
                    isVersionCheck = await BodyContainsAsync(stream, contentLength, "format_id=101");

                // 端末は「番号情報照会」と「ファームウェアバージョン確認」を、同じ宛先への別々のPOSTで行う。
                // 本文にformat_id=101を含むものをバージョン確認として扱う。
                // バージョン確認には「更新不要」で答える。
                string responseBody;
                if (isVersionCheck)
                {
                    OnLog?.Invoke("[バージョン確認][HTTP] ファームウェアバージョン確認のPOSTを受信しました。更新不要を返します。");
                    responseBody = "format_id=101\r\nresult_code=0000\r\nver_up=unnecessary\r\n";
                }
                else
                {
                    OnLog?.Invoke("[番号情報照会][HTTP] 番号情報照会のPOSTを受信しました。契約番号・追加番号を返します。");
                    // sub_tel_count is the array length and sub_tel_num holds the comma-joined
                    // values: two numbers A and B give count 2 and A,B, while none gives count 0
                    // and an empty value.
                    var subTelNums = string.Join(",", _config.DhcpAdditionalNumbers);
                    responseBody = $"result_code=0000\r\nmain_tel_num={_config.DhcpContractedNumber}\r\nsub_tel_count={_config.DhcpAdditionalNumbers.Length}\r\nsub_tel_num={subTelNums}\r\n";
                }
                // With ASCII encoding each character is one byte, so the Content-Length written
                // below matches the body's character count.
                var responseBodyBytes = Encoding.ASCII.GetBytes(responseBody);
                var responseHeader = "HTTP/1.1 200 OK\r\n" +
                    $"Content-Length: {responseBodyBytes.Length}\r\n" +
                    "Content-Type: text/plain\r\nConnection: close\r\n\r\n";
                var responseBytes = Encoding.ASCII.GetBytes(responseHeader).Concat(responseBodyBytes).ToArray();
                await stream.WriteAsync(responseBytes);
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"[番号情報照会][HTTP] 要求の処理中にエラーが発生しました: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    // 本文を一定の大きさずつ読み切り、指定の文字列を含むかどうかだけを返す。
    private static async Task<bool> BodyContainsAsync(NetworkStream stream, int length, string marker)
    {
        // The chunk is at most 4096 bytes, and the whole body is always drained, even after a
        // match.
        var chunk = new byte[Math.Min(length, 4096)];
        var tail = string.Empty;
        var found = false;
        var remaining = length;
        while (remaining > 0)
        {
            var n = await stream.ReadAsync(chunk.AsMemory(0, Math.Min(remaining, chunk.Length)));
            // If the connection closes before Content-Length bytes arrive, an EndOfStreamException
            // is raised, and the connection handler logs it.
            if (n == 0) throw new EndOfStreamException();
            remaining -= n;
            if (found) continue;
            var text = tail + Encoding.ASCII.GetString(chunk, 0, n);
            if (text.Contains(marker, StringComparison.Ordinal)) { found = true; continue; }
            // The last marker.Length − 1 characters are carried over, so a marker split across two
            // reads is still found; for the 13-character format_id=101 that is 12 characters.
            tail = text.Length < marker.Length ? text : text[^(marker.Length - 1)..];
        }
        return found;
    }

    private static async Task<string> ReadHttpHeadersAsync(NetworkStream stream)
    {
        var buffer = new List<byte>();
        var readBuf = new byte[1];
        while (true)
        {
            var n = await stream.ReadAsync(readBuf);
            // At end of stream, whatever has arrived is returned, possibly without the terminating
            // blank line.
            if (n == 0) break;
            buffer.Add(readBuf[0]);
            if (buffer.Count >= 4 &&
                buffer[^4] == 13 && buffer[^3] == 10 && buffer[^2] == 13 && buffer[^1] == 10) break;
        }
        return Encoding.ASCII.GetString(buffer.ToArray());
    }

    public void Dispose() => Stop();
}
