/*
 * Immutable records for a decoded replay and its decode outcome.
 */
using System.Text.Json;

namespace Talteza.Watcher;

public sealed record Report(
    string ReplayKey,
    string? MatchId,
    string? PlayerKey,
    string? Player,
    int? TeamIndex,
    string Playlist,
    string? PlayedAt,
    int DurationSeconds,
    int Opens,
    bool Gaps,
    int DecoderVersion);

/// <summary>
/// Report defaults to null, so a result may carry only a status and message.
/// </summary>
public sealed record DecodeResult(string Status, string Message, Report? Report = null);
