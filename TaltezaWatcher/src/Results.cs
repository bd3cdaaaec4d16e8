/*
 * Immutable records for upload and scan outcomes, nesting per-match totals and players.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talteza.Watcher;

public sealed record MatchPlayer(string Name, int Opens, bool Gaps);
public sealed record MatchTotal(int Total, int Size, MatchPlayer[] Players, bool Ungrouped);
public sealed record UploadResult(bool Unchanged, MatchTotal Match);
/// <summary>
/// Latest, LatestMatch and Error are nullable, so a scan can carry counts alone.
/// </summary>
public sealed record ScanResult(int Queued, int Synced, int Pending, int Skipped, Report? Latest, MatchTotal? LatestMatch, string? Error);
