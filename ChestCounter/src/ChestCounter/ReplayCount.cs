/*
 * Declares an immutable per-replay result record and a parameterless exception type, neither of
 * which holds any logic.
 */
namespace ChestCounter;

public sealed record ReplayCount(
    string? GameSessionId,
    string? EpicId,
    string? PlayerName,
    int? TeamIndex,
    string? Playlist,
    DateTime PlayedAt,
    int DurationSeconds,
    int Opens,
    bool Gaps,
    bool IsCustom,
    string? Map);

public sealed class IncompleteReplayException : Exception
{
    public IncompleteReplayException() { }
}
