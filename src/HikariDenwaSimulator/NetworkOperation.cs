/*
 * Serializes the starting and stopping of a network operation behind a single-slot gate, and runs
 * each blocking delegate on the thread pool so callers can await it. A JSON report record with
 * fixed wire names sits alongside it.
 */
using System.Text.Json.Serialization;

namespace HikariDenwaSimulator;

/// <summary>
/// The wire names differ from the property names: CaseName is written as case_id, CreatedAt as
/// timestamp and ReportFile as detail_file.
/// </summary>
public sealed record ToolReportEnvelope(
    [property: JsonPropertyName("tool")] string Tool,
    [property: JsonPropertyName("case_id")] string CaseName,
    [property: JsonPropertyName("timestamp")] string CreatedAt,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("detail_file")] string ReportFile);

internal sealed class NetworkOperationCoordinator
{
    private readonly Func<bool, bool> _start;
    private readonly Action _stop;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public NetworkOperationCoordinator(Func<bool, bool> start, Action stop)
    {
        _start = start;
        _stop = stop;
    }

    public async Task<bool> StartAsync(bool quiet, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            token.ThrowIfCancellationRequested();
            var result = await Task.Run(() => _start(quiet));
            // If cancellation arrives while the start delegate runs, stop is run inside the same
            // gate, so no StopAsync can interleave, and the caller gets false instead of the start
            // result.
            if (token.IsCancellationRequested)
            {
                await Task.Run(_stop);
                return false;
            }
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try { await Task.Run(_stop); }
        finally { _gate.Release(); }
    }
}
