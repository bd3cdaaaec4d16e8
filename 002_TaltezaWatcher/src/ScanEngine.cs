using System.Text.Json;

namespace Talteza.Watcher;

public enum ScanMode { Watch, Backfill, Latest }

public sealed class ScanEngine(string statePath, Func<string, CancellationToken, Task<DecodeResult>> decode,
    Func<Connection, Report, CancellationToken, Task<UploadResult>> send)
{
    private readonly State _state = JsonFiles.Load<State>(statePath);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private static readonly DateTime Earliest = new(2026, 11, 1, 14, 0, 0, DateTimeKind.Utc);

    public async Task<ScanResult> ScanAsync(Connection connection, ScanMode mode,
        Action<string>? status, CancellationToken cancel)
    {
        // One scan runs at a time per engine, because the state dictionaries have no other guard.
        // A cancel while waiting throws before any state is touched.
        await _gate.WaitAsync(cancel);
        try { return await ScanCoreAsync(connection, mode, status, cancel); }
        finally { _gate.Release(); }
    }

    private async Task<ScanResult> ScanCoreAsync(Connection connection, ScanMode mode,
        Action<string>? status, CancellationToken cancel)
    {
        var counts = new Counts();
        bool sent = false;
        foreach (var folder in connection.ReplayFolders)
        {
            var files = GetFiles(folder, mode, connection.LastScanUtc);
            foreach (var file in files)
            {
                cancel.ThrowIfCancellationRequested();
                counts.Scanned++;
                // Path, length and write time form the key, so a rewritten file gets a new entry
                // and is decoded again.
                var key = file.FullName + ":" + file.Length + ":" + file.LastWriteTimeUtc;
                var cached = _state.Files.GetValueOrDefault(key);
                DecodeResult result;
                // Outside Watch mode, a file already marked cannot-fetch at the same write time
                // counts as failed and is not decoded.
                if (mode != ScanMode.Watch
                    && string.Equals(cached?.Status, "cannot-fetch", StringComparison.Ordinal)
                    && cached.LastWrite == file.LastWriteTimeUtc.Ticks)
                {
                    counts.Failed++;
                    continue;
                }
                // Backfill reuses cached final statuses when length and write time still match, to
                // avoid decoding again.
                if (mode == ScanMode.Backfill && cached is not null
                    && cached.Length == file.Length && cached.LastWrite == file.LastWriteTimeUtc.Ticks
                    && cached.Status is "reset" or "not-watchlist" or "cannot-fetch")
                {
                    result = new DecodeResult(cached.Status, null, null);
                }
                else
                {
                    result = await decode(file.FullName, cancel);
                }
                // A retry result is never cached, so the next scan decodes the file again.
                if (result.Status == "retry")
                {
                    counts.Failed++;
                    continue;
                }
                _state.Files[key] = new FileResult(file.Length, file.LastWriteTimeUtc.Ticks, result.Status, result.Report);
                if (result.Status == "ok")
                {
                    counts.Decoded++;
                    var report = result.Report!;
                    counts.Newest = file.LastWriteTimeUtc > counts.Newest ? file.LastWriteTimeUtc : counts.Newest;
                    // Backfill records what it decodes but queues nothing for upload.
                    if (mode != ScanMode.Backfill)
                    {
                        // The key is destination, player and replay, so decoding the same replay
                        // again replaces its queued delivery rather than adding another.
                        _state.Pending[Key(connection.Destination, report)] = new Delivery(connection.Destination, report);
                    }
                    status?.Invoke($"decoded {file.Name}");
                }
                else if (result.Status is "reset" or "not-watchlist")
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
            // Latest keeps only the pending reports for this destination whose replay matches the
            // newest PlayedAt. Every player's report from that replay stays, and pending
            // deliveries for other destinations are dropped.
            var latest = _state.Pending.Values.Where(x => x.Destination == connection.Destination)
                .OrderByDescending(x => x.Report.PlayedAt).FirstOrDefault()?.Report;
            foreach (var key in _state.Pending.Where(x => x.Value.Destination != connection.Destination).Select(x => x.Key).ToArray())
            {
                _state.Pending.Remove(key);
            }
            foreach (var key in _state.Pending.Where(x => x.Value.Destination == connection.Destination && (x.Value.Report.ReplayKey != latest?.ReplayKey || mode != ScanMode.Latest)).Select(x => x.Key).ToArray())
            {
                _state.Pending.Remove(key);
            }
        }
        // In Latest mode with nothing left to send, the state is saved and sending is skipped.
        if (mode == ScanMode.Latest && _state.Pending.Count == 0)
        {
            Save();
            return new ScanResult(counts, sent);
        }
        try
        {
            // Sends oldest first. ToArray takes a snapshot so entries can be removed inside the
            // loop.
            var pending = _state.Pending.Where(x => x.Value.Destination == connection.Destination).OrderBy(x => x.Value.Report.PlayedAt).ToArray();
            foreach (var pair in pending)
            {
                var result = await send(connection, pair.Value.Report, cancel);
                if (result.Kind is UploadKind.Sent or UploadKind.AlreadyRecorded)
                {
                    _state.Pending.Remove(pair.Key);
                    _state.Sent.Add(pair.Key);
                    if (result.Kind == UploadKind.AlreadyRecorded)
                    {
                        // Only the first cached file carrying this replay key is marked
                        // cannot-fetch, so later Latest and Backfill scans skip it.
                        var current = _state.Files.FirstOrDefault(x => x.Value.Report?.ReplayKey == pair.Value.Report.ReplayKey);
                        if (current.Key is not null)
                        {
                            _state.Files[current.Key] = current.Value with { Status = "cannot-fetch" };
                        }
                    }
                    if (result.Kind == UploadKind.Sent)
                    {
                        counts.Sent++;
                        sent = true;
                    }
                    else
                    {
                        counts.Skipped++;
                    }
                    var report = result.Kind == UploadKind.Sent ? $"Sent {result.Sequence}" : "Already recorded";
                    status?.Invoke($"{report} {result.Summary.BattleTag}");
                }
                else if (result.Kind is UploadKind.Race or UploadKind.ReplayConflict)
                {
                    var current = _state.Files.FirstOrDefault(x => x.Value.Report?.ReplayKey == pair.Value.Report.ReplayKey);
                    if (current.Key is not null)
                    {
                        _state.Files[current.Key] = current.Value with { Status = "cannot-fetch" };
                    }
                    _state.Pending.Remove(pair.Key);
                    counts.Skipped++;
                    status?.Invoke($"skipped-{(result.Kind == UploadKind.Race ? "race" : "conflict")} {pair.Value.Report.Player.BattleTag}");
                }
                else if (result.Kind is UploadKind.Temporary or UploadKind.MatchLocked)
                {
                    if (result.Kind == UploadKind.Temporary)
                    {
                        var current = _state.Files.FirstOrDefault(x => x.Value.Report?.ReplayKey == pair.Value.Report.ReplayKey);
                        if (current.Key is not null)
                        {
                            _state.Files[current.Key] = current.Value with { Status = "cannot-fetch" };
                        }
                        _state.Pending.Remove(pair.Key);
                        counts.Skipped++;
                        status?.Invoke($"{result.Message} stored text for {result.Summary.BattleTag}");
                    }
                    else
                    {
                        counts.Skipped++;
                        status?.Invoke($"{result.Message} {result.Summary.BattleTag}");
                    }
                }
                else
                {
                    counts.Failed++;
                    status?.Invoke($"waiting {result.Message}");
                }
            }
        }
        finally
        {
            // Runs even when a send throws or is cancelled, so removals that were already made are
            // kept.
            Save();
        }
        return new ScanResult(counts, sent);
    }

    private static FileInfo[] GetFiles(string folder, ScanMode mode, DateTime watchSince)
    {
        if (!Directory.Exists(folder))
        {
            // A missing folder yields no files rather than an error.
            return Array.Empty<FileInfo>();
        }
        // Watch only takes files written at or after the last scan. When no recorded time can be
        // read, the write time stands in for it.
        var files = new DirectoryInfo(folder).EnumerateFiles("*.replay").Where(file => file.Exists
            && (mode != ScanMode.Watch || file.LastWriteTimeUtc >= watchSince))
            .Select(file => (file, played: DecoderProcess.RecordedUtc(file.FullName) ?? file.LastWriteTimeUtc))
            .Where(info => info.played >= Earliest.AddMinutes(-10));
        // Latest orders newest first and the other modes oldest first.
        return (mode == ScanMode.Latest ? files.OrderByDescending(item => item.played) : files.OrderBy(item => item.played))
            .Select(item => item.file).ToArray();
    }

    private static string Key(string destination, Report report) => destination + ":" + report.PlayerKey + ":" + report.ReplayKey;
    private void Save() => JsonFiles.Save(statePath, _state);

    private sealed record FileResult(long Length, long LastWrite, string Status, Report? Report);
    private sealed record Delivery(string Destination, Report Report);

    private sealed class State
    {
        /// <summary>
        /// File keys compare case-insensitively, so paths that differ only in case share one entry.
        /// </summary>
        public Dictionary<string, FileResult> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Delivery> Pending { get; set; } = new();
        public HashSet<string> Sent { get; set; } = [];
    }
}
