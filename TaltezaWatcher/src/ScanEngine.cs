/*
 * Scans one connection's replay folder, decodes each replay through the injected decode delegate,
 * queues ready reports as deliveries for that connection, then uploads them through the send
 * delegate. A State object, loaded from statePath when the engine is built and saved at the end of
 * each scan, remembers each file's decode result, the pending deliveries and the keys already
 * sent, so later scans skip finished work. ScanAsync lets one scan run at a time, and
 * ScanCoreAsync first walks the files, then sends this connection's pending deliveries in order of
 * played time. The mode decides which files are read, in what order, and what is pruned before
 * sending.
 */
using System.Text.Json;

namespace Talteza.Watcher;

public enum ScanMode { Watch, Backfill, Latest }

public sealed class ScanEngine(string statePath, Func<string, CancellationToken, Task<DecodeResult>> decode,
    Func<Connection, Report, CancellationToken, Task<UploadResult>> send)
{
    private readonly State _state = JsonFiles.Load<State>(statePath);
    /// <summary>
    /// One slot, so concurrent ScanAsync calls share _state one after another; its Dictionary and
    /// HashSet are not safe for concurrent writes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// GetFiles drops any file whose played time is more than ten minutes before this cutoff.
    /// </summary>
    private static readonly DateTime Earliest = new(2026, 11, 1, 14, 0, 0, DateTimeKind.Utc);

    public async Task<ScanResult> ScanAsync(Connection connection, ScanMode mode,
        Action<string>? status, CancellationToken cancel)
    {
        await _gate.WaitAsync(cancel);
        try { return await ScanCoreAsync(connection, mode, status, cancel); }
        finally { _gate.Release(); }
    }

    private async Task<ScanResult> ScanCoreAsync(Connection connection, ScanMode mode,
        Action<string>? status, CancellationToken cancel)
    {
        var counts = new Counts();
        MatchTotal? latestMatch = null;
        string? error = null;
        // Counts the pending deliveries when called, so the returned figure reflects sends and
        // removals made earlier in the scan.
        ScanResult Result() => new(counts.Queued, counts.Sent,
            _state.Pending.Count(x => x.Value.Destination == connection.Id), counts.Failed, counts.Latest, latestMatch, error);
        foreach (var folder in new[] { connection.ReplayFolder })
        {
            var files = GetFiles(folder, mode, connection.WatchSince.UtcDateTime);
            foreach (var file in files)
            {
                cancel.ThrowIfCancellationRequested();
                counts.Scanned++;
                // Length and write time are part of the key, so a rewritten file is decoded fresh
                // under a new entry while its old entry stays.
                var key = file.FullName + ":" + file.Length + ":" + file.LastWriteTimeUtc;
                var cached = _state.Files.GetValueOrDefault(key);
                DecodeResult result;
                // In Backfill and Latest, a file marked cannot-fetch after the server reported it
                // unchanged counts as failed and is not decoded. Here cached is non-null, since
                // the Equals check only passes on a real status.
                if (mode != ScanMode.Watch
                    && string.Equals(cached?.Status, "cannot-fetch", StringComparison.Ordinal)
                    && cached.LastWrite == file.LastWriteTimeUtc.Ticks)
                {
                    counts.Failed++;
                    continue;
                }
                // Backfill reuses a stored ignored result for an unchanged file instead of
                // decoding it again.
                if (mode == ScanMode.Backfill && cached is not null
                    && cached.Length == file.Length && cached.LastWrite == file.LastWriteTimeUtc.Ticks
                    && cached.Status is "ignored" or "cannot-fetch")
                {
                    result = new DecodeResult(cached.Status, null, null);
                }
                else
                {
                    result = await decode(file.FullName, cancel);
                }
                // A waiting result is never cached, so the next scan decodes the file again.
                if (result.Status == "waiting")
                {
                    counts.Failed++;
                    continue;
                }
                _state.Files[key] = new FileResult(file.Length, file.LastWriteTimeUtc.Ticks, result.Status, result.Report);
                if (result.Status == "ready")
                {
                    counts.Decoded++;
                    var report = result.Report!;
                    // The file with the newest write time supplies Latest. If files are written at
                    // 10:00 and then 09:00, Latest stays the 10:00 report. On equal times, the
                    // later file in the loop wins.
                    counts.Newest = file.LastWriteTimeUtc > counts.Newest ? file.LastWriteTimeUtc : counts.Newest;
                    if (counts.Newest == file.LastWriteTimeUtc) counts.Latest = report;
                    // A delivery already sent is not queued again.
                    if (!_state.Sent.Contains(Key(connection.Id, report)))
                    {
                        _state.Pending[Key(connection.Id, report)] = new Delivery(connection.Id, report);
                        counts.Queued++;
                    }
                    status?.Invoke($"decoded {file.Name}");
                }
                else if (result.Status == "ignored")
                {
                    counts.Skipped++;
                    status?.Invoke($"skipped {file.Name}");
                }
                else
                {
                    counts.Failed++;
                    status?.Invoke($"waiting {file.Name}");
                }
            }
        }
        if (mode == ScanMode.Latest)
        {
            // Latest mode keeps only this connection's most recently played pending report. It
            // also removes every delivery pending for other destinations from the saved state.
            var latest = _state.Pending.Values.Where(x => x.Destination == connection.Id)
                .OrderByDescending(x => x.Report.PlayedAt).FirstOrDefault()?.Report;
            foreach (var key in _state.Pending.Where(x => x.Value.Destination != connection.Id).Select(x => x.Key).ToArray())
            {
                _state.Pending.Remove(key);
            }
            foreach (var key in _state.Pending.Where(x => x.Value.Destination == connection.Id && (x.Value.Report.ReplayKey != latest?.ReplayKey || mode != ScanMode.Latest)).Select(x => x.Key).ToArray())
            {
                _state.Pending.Remove(key);
            }
        }
        // Latest mode with nothing left to send still persists the new file results before
        // returning.
        if (mode == ScanMode.Latest && _state.Pending.Count == 0)
        {
            Save();
            return Result();
        }
        try
        {
            // ToArray takes a snapshot, so removing entries from Pending inside the loop is
            // allowed. Oldest played is sent first.
            var pending = _state.Pending.Where(x => x.Value.Destination == connection.Id).OrderBy(x => x.Value.Report.PlayedAt).ToArray();
            foreach (var pair in pending)
            {
                try
                {
                    var result = await send(connection, pair.Value.Report, cancel);
                    // Moving the key into Sent keeps the queueing check from adding this delivery
                    // again on later scans.
                    _state.Pending.Remove(pair.Key);
                    _state.Sent.Add(pair.Key);
                    if (pair.Value.Report.ReplayKey == counts.Latest?.ReplayKey) latestMatch = result.Match;
                    if (result.Unchanged)
                    {
                        // FirstOrDefault on a dictionary returns a default pair with a null Key
                        // when no file holds this replay.
                        var current = _state.Files.FirstOrDefault(x => x.Value.Report?.ReplayKey == pair.Value.Report.ReplayKey);
                        if (current.Key is not null)
                        {
                            _state.Files[current.Key] = current.Value with { Status = "cannot-fetch" };
                        }
                        counts.Skipped++;
                    }
                    else
                    {
                        counts.Sent++;
                    }
                    status?.Invoke($"{(result.Unchanged ? "Already recorded" : "Sent")} {pair.Value.Report.Player}");
                }
                // A failed upload stops sending and leaves the rest pending; the caller's own
                // cancellation still throws.
                catch (Exception failure) when (failure is HttpRequestException or JsonException or NotSupportedException
                    || failure is OperationCanceledException && !cancel.IsCancellationRequested)
                {
                    error = failure.Message;
                    break;
                }
            }
        }
        finally
        {
            // Runs even when the caller cancels or an unhandled exception escapes, so deliveries
            // already sent stay recorded.
            Save();
        }
        return Result();
    }

    private static FileInfo[] GetFiles(string folder, ScanMode mode, DateTime watchSince)
    {
        if (!Directory.Exists(folder))
        {
            return Array.Empty<FileInfo>();
        }
        // Watch only takes files written at or after watching was set up. When no recorded time can be
        // read, the write time stands in for it.
        var files = new DirectoryInfo(folder).EnumerateFiles("*.replay").Where(file => file.Exists
            && (mode != ScanMode.Watch || file.LastWriteTimeUtc >= watchSince))
            .Select(file => (file, played: DecoderProcess.RecordedUtc(file.FullName) ?? file.LastWriteTimeUtc))
            .Where(info => info.played >= Earliest.AddMinutes(-10));
        // Latest returns the newest played file first and the other modes the oldest first. The
        // played time comes from the decoder when it can be read, otherwise from the write time.
        return (mode == ScanMode.Latest ? files.OrderByDescending(item => item.played) : files.OrderBy(item => item.played))
            .Select(item => item.file).ToArray();
    }

    /// <summary>
    /// The destination is part of the key, so the same player and replay pending for two
    /// connections are separate deliveries.
    /// </summary>
    private static string Key(string destination, Report report) => destination + ":" + report.PlayerKey + ":" + report.ReplayKey;
    private void Save() => JsonFiles.Save(statePath, _state);

    private sealed class Counts
    {
        public int Scanned, Decoded, Queued, Sent, Skipped, Failed;
        public DateTime Newest;
        public Report? Latest;
    }

    private sealed record FileResult(long Length, long LastWrite, string Status, Report? Report);
    private sealed record Delivery(string Destination, Report Report);

    private sealed class State
    {
        /// <summary>
        /// File keys start with the full path and compare without regard to case. Pending and Sent
        /// keys compare exactly.
        /// </summary>
        public Dictionary<string, FileResult> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Delivery> Pending { get; set; } = new();
        public HashSet<string> Sent { get; set; } = [];
    }
}
