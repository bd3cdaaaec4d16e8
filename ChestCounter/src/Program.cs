/*
 * Checks one replay file and prints a single JSON status line saying whether it was counted. A
 * short header read first decides whether recording has finished; only then is the whole file
 * hashed and passed to ReplayAnalyzer, with the stream rewound before each pass. The analysis
 * result is filtered by time window, custom flag, playlist pattern, map path and sanity bounds.
 * Matches that pass are reported with hashed match and player ids. Incomplete or locked files
 * report "waiting", and other errors report "failed".
 */
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ChestCounter;

var start = new DateTime(2026, 11, 1, 14, 0, 0, DateTimeKind.Utc);
var end = new DateTime(2026, 12, 5, 19, 0, 0, DateTimeKind.Utc);
// Matches names such as Playlist_DefaultDuo or Playlist_NoBuildBR_Squads in any letter case; the
// anchors reject extra text, so Playlist_DefaultSoloX fails.
var defaultPlaylist = new Regex(@"^Playlist_(?:Default(?:Solo|Duos?|Trios?|Squads?)|Trios|NoBuildBR_(?:Solo|Duos?|Trios?|Squads?))$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
if (args.Length != 1) { Write("failed", "Pass one local .replay file."); return; }
try
{
    // Sharing write and delete lets another process keep writing, renaming or deleting the file
    // while it is open here.
    using var stream = File.Open(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    var (isLive, lengthMs) = ReadHeaderFlags(stream);
    if (isLive || lengthMs == 0)
    {
        Write("waiting", "Fortnite is still recording this match.");
        return;
    }

    // The header read left the position mid-file, and HashData reads from the current position.
    stream.Position = 0;
    var fileChecksum = Convert.ToHexStringLower(SHA256.HashData(stream));
    // Rewind again because hashing consumed the stream to its end.
    stream.Position = 0;
    var report = new ReplayAnalyzer().Analyze(stream);
    // A year before 2000 is taken as an unset timestamp.
    if (report.PlayedAt.Year < 2000) { Write("failed", "The replay has no reliable match start time."); return; }
    // Half-open window: a match exactly at start counts, one exactly at end does not.
    if (report.PlayedAt < start || report.PlayedAt >= end) { Write("ignored", "Outside the Treasure Hunters season."); return; }
    // Skip custom games, non-standard playlists and matches on other maps;
    // keep standard Battle Royale and No Build modes.
    if (report.IsCustom || report.Playlist is null || !defaultPlaylist.IsMatch(report.Playlist) || (report.Map is not null && !report.Map.StartsWith("/Delilah/", StringComparison.OrdinalIgnoreCase)))
    {
        Write("ignored", "Outside the standard Treasure Hunters Battle Royale playlists.");
        return;
    }
    if (report.DurationSeconds <= 0 || report.DurationSeconds > 7_200 || report.Opens is < 0 or > 5_000)
    {
        Write("failed", "The replay contained an unexpected duration or chest count.");
        return;
    }
    // Normalize the session id; an all-zero id counts as missing.
    string? gameId = report.GameSessionId?.Trim().Replace("-", "").Replace("{", "").Replace("}", "");
    // For example, "0000-0000" becomes "00000000", trims to "", and so yields no match id.
    if (gameId?.Trim('0').Length == 0) gameId = null;
    // Account and match ids are hashed before output.
    Write("ready", "Finished replay counted.", new { replayKey = fileChecksum, MatchId = HashId("match", gameId), PlayerKey = HashId("player", report.EpicId), Player = report.PlayerName?.Trim(), TeamIndex = report.TeamIndex is >= 0 and < 256 ? report.TeamIndex : null, Playlist = report.Playlist, PlayedAt = report.PlayedAt.ToString("O"), DurationSeconds = report.DurationSeconds, Opens = report.Opens, Gaps = report.Gaps, DecoderVersion = 17 });
}
catch (IncompleteReplayException) { Write("waiting", "The replay is still being finalized."); }
catch (IOException) { Write("waiting", "The replay file is still being written or moved."); }
catch (Exception exception) { Write("failed", exception.Message); }

// Web defaults camel-case names, so MatchId prints as matchId; report is null for non-ready
// statuses.
void Write(string status, string message, object? report = null) => Console.WriteLine(JsonSerializer.Serialize(new { status, message, report }, json));
// One-way participant handle so raw account and session ids are not printed.
static string? HashId(string type, string? value) => string.IsNullOrWhiteSpace(value) ? null : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"talteza:{type}:{value.Trim().ToLowerInvariant()}")));
// Compact replay header parse. It reads only the fields needed to skip
// replays that are still being recorded before full analysis.
static (bool isLive, uint lengthMs) ReadHeaderFlags(Stream input)
{
    // leaveOpen keeps the stream usable for hashing and analysis after the reader is disposed.
    using var reader = new BinaryReader(input, Encoding.UTF8, leaveOpen: true);
    if (reader.ReadUInt32() != 0x1CA2E27F)
        throw new InvalidDataException("Unrecognized Fortnite replay header.");

    var fileVersion = reader.ReadUInt32();
    if (fileVersion >= 7)
    {
        // Version 7 and later carry a table of 20-byte entries, which is skipped.
        var entries = reader.ReadInt32();
        if (entries is < 0 or > 64)
            throw new InvalidDataException("Invalid replay version table.");
        input.Seek(entries * 20L, SeekOrigin.Current);
    }

    var lengthMs = reader.ReadUInt32();
    _ = reader.ReadUInt32();
    _ = reader.ReadUInt32();
    var nameLength = reader.ReadInt32();
    if (nameLength is < -65_536 or > 65_536)
        throw new InvalidDataException("Invalid replay header name.");
    // A negative length counts two-byte characters, so -5 skips 10 bytes while 5 skips 5.
    input.Seek(nameLength < 0 ? -2L * nameLength : nameLength, SeekOrigin.Current);
    var headerFlags = reader.ReadUInt32();
    // Any nonzero flag word is treated as a recording still in progress.
    return (headerFlags != 0, lengthMs);
}
