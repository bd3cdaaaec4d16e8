/*
 * Parses one replay stream in two passes over its data. First it checks a magic number and reads a
 * file header whose fields depend on the file version, keeping the length, the play time and the
 * compression and encryption flags. Then it walks typed chunks: the header chunk supplies the map,
 * and each data chunk's payload goes through ReplayDataReader.Read into three tables, which hold
 * actor class paths, the last value of each actor property, and container–searcher pairs. Finally
 * it finds the game-state actor and the recording player's actor in those tables and builds a
 * ReplayCount from their values.
 */
using System.Text;

namespace ChestCounter;

/// <summary>
/// Reads one local replay file: its header, the header chunk and every replay-data chunk, and
/// counts the chests that the player who recorded it searched.
/// </summary>
public sealed class ReplayAnalyzer
{
    public ReplayCount Analyze(Stream input)
    {
        // leaveOpen keeps the caller's stream usable after this reader is disposed; text fields
        // are decoded by ReadString, not by the reader's encoding.
        using var reader = new BinaryReader(input, Encoding.UTF8, leaveOpen: true);
        if (reader.ReadUInt32() != 0x1CA2E27F)
            throw new InvalidDataException("Unrecognized replay header.");
        var fileVersion = reader.ReadUInt32();
        // Version 7 and later store a count of 20-byte entries here, and all of them are skipped;
        // Skip throws if the count runs past the end of the stream.
        if (fileVersion >= 7)
            Skip(input, reader.ReadInt32() * 20L);
        var lengthMs = reader.ReadUInt32();
        // Network version, changelist, friendly name and live flag.
        reader.ReadUInt32();
        reader.ReadUInt32();
        ReadString(reader);
        reader.ReadUInt32();
        // The stored value is read as UTC ticks; versions below 3 have no such field and report
        // DateTime.MinValue.
        var playedAt = fileVersion >= 3 ? new DateTime(reader.ReadInt64(), DateTimeKind.Utc) : DateTime.MinValue;
        // Each flag exists only from its version on, and the reads must keep this order because
        // every read advances the stream.
        var compressed = fileVersion >= 2 && reader.ReadUInt32() != 0;
        var encrypted = fileVersion >= 6 && reader.ReadUInt32() != 0;
        // A length-prefixed block present from version 6 is skipped unread.
        if (fileVersion >= 6)
            Skip(input, reader.ReadInt32());
        // The flags are checked only after the whole header is consumed, so a version mismatch
        // surfaces as a read error first.
        if (compressed || encrypted)
            throw new NotSupportedException("Compressed or encrypted replays can't be read.");

        string? map = null;
        bool header = false, data = false, gaps = false;
        uint ended = 0;
        var classes = new Dictionary<uint, string>();
        var values = new Dictionary<(uint Actor, string Property), string>();
        var searched = new HashSet<(uint Container, string By)>();
        // The loop needs a seekable stream, because it compares Position with Length before every
        // chunk.
        while (input.Position < input.Length)
        {
            // A chunk starts with an 8-byte type and size, so fewer bytes left means the file was
            // cut off mid-write.
            if (input.Length - input.Position < 8) throw new IncompleteReplayException();
            var type = reader.ReadUInt32();
            var size = reader.ReadInt32();
            // The size is checked before ReadBytes allocates, so a corrupt size can't request more
            // than the file holds.
            if (size < 0 || size > input.Length - input.Position) throw new IncompleteReplayException();
            // Buffering the whole chunk skips unknown chunk types by reading them, and it keeps
            // reads inside a chunk from running into the next one.
            using var chunk = new BinaryReader(new MemoryStream(reader.ReadBytes(size)));
            if (type == 0)
            {
                if (chunk.ReadUInt32() != 0x2CF5A13D)
                    throw new InvalidDataException("Unrecognized replay header chunk.");
                // Network, checksum, engine and game network versions, GUID, engine version.
                chunk.ReadBytes(16 + 16 + 6 + 4);
                ReadString(chunk);
                // The map string is present only when the preceding count is positive.
                map = chunk.ReadInt32() > 0 ? ReadString(chunk) : null;
                header = true;
            }
            else if (type == 1)
            {
                var start = chunk.ReadUInt32();
                // A chunk that starts after the previous one ended marks a gap. For example, after
                // a chunk ending at 3000, one starting at 4000 sets gaps; the first chunk counts
                // too if it starts above 0.
                gaps |= start > ended;
                ended = chunk.ReadUInt32();
                var length = chunk.ReadInt32();
                chunk.ReadInt32();
                foreach (var update in ReplayDataReader.Read(chunk.ReadBytes(length)))
                {
                    // Every update stores its actor's class path before the search check, so every
                    // searched container has an entry in classes later.
                    classes[update.ActorId] = update.ClassPath;
                    // Searches go into a set, so repeated searches of the same container by the
                    // same searcher collapse; every other property keeps its last value.
                    if (update.Property == ReplayDataReader.SearchedBy) searched.Add((update.ActorId, update.Value));
                    else values[(update.ActorId, update.Property)] = update.Value;
                }
                data = true;
            }
        }
        if (!header || !data) throw new IncompleteReplayException();

        string? Value(uint? actor, string property) =>
            actor is { } id && values.TryGetValue((id, property), out var value) ? value : null;
        // Returns the first actor, in dictionary order, whose class path contains kind and passes
        // accept, or null when none does.
        uint? Find(string kind, Func<uint, bool> accept) => classes
            .Where(actor => actor.Value.Contains(kind) && accept(actor.Key)).Select(actor => (uint?)actor.Key).FirstOrDefault();
        var game = Find("GameState", _ => true);
        // The player is a PlayerState actor whose recording flag parses as true; any other text,
        // or no value, rejects it.
        var player = Find("PlayerState", actor => bool.TryParse(Value(actor, ReplayDataReader.IsRecordingPlayer), out var yes) && yes);
        // A search counts only when its By text equals the player's actor id as text, its
        // container classifies as a chest, and the container has not already been counted.
        var opens = searched.Where(search => search.By == player?.ToString()
                && ChestKinds.IsChest(ChestKinds.Classify(classes[search.Container])))
            .Select(search => search.Container).Distinct().Count();
        return new ReplayCount(
            Value(game, ReplayDataReader.GameSessionId),
            Value(player, ReplayDataReader.AccountId),
            Value(player, ReplayDataReader.PlayerName),
            int.TryParse(Value(player, ReplayDataReader.TeamIndex), out var team) ? team : null,
            Value(game, ReplayDataReader.PlaylistName),
            playedAt,
            (int)(lengthMs / 1000),
            opens,
            gaps,
            bool.TryParse(Value(game, ReplayDataReader.IsCustomMatch), out var custom) && custom,
            map);
    }

    /// <summary>
    /// An engine string: a positive length counts UTF-8 bytes, a negative one UTF-16 characters,
    /// both with the terminating zero.
    /// </summary>
    public static string ReadString(BinaryReader reader)
    {
        var length = reader.ReadInt32();
        // The length is bounded to ±65536 before any bytes are read. A length of 0 gives an empty
        // string.
        if (length is < -65_536 or > 65_536) throw new InvalidDataException("Invalid replay string.");
        // A negative length counts two-byte units, so -3 reads 6 bytes.
        var text = length < 0
            ? Encoding.Unicode.GetString(reader.ReadBytes(-2 * length))
            : Encoding.UTF8.GetString(reader.ReadBytes(length));
        // The stored terminating zero is removed from the result.
        return text.TrimEnd('\0');
    }

    static void Skip(Stream input, long count)
    {
        // Negative counts and counts past the end of the stream are both rejected as a bad header.
        if (count < 0 || count > input.Length - input.Position) throw new InvalidDataException("Invalid replay header.");
        input.Seek(count, SeekOrigin.Current);
    }
}
