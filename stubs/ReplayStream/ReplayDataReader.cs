// STAND-IN for the game's network-stream decoding, which can't be had here: the real replay data
// is compressed with a codec that no served package provides, and decoding it into actors and
// properties would outgrow all its callers. This reader takes the uncompressed, unencrypted data
// of one replay-data chunk as plain records, one after another to its end:
//   uint32 actor id, then three engine strings: the actor's class path, the property name, the value.
// ReplayAnalyzer does all the interpreting. The property names that it reads:
//   on the actor whose class path names the GameState: GameSessionId, PlaylistName, IsCustomMatch;
//   on actors whose class path names the PlayerState: AccountId, PlayerName, TeamIndex,
//     IsRecordingPlayer ("true" on the player who recorded the replay);
//   on any other actor: SearchedBy, the actor id of the player state that searched it.
// Values are invariant text: numbers in decimal, flags as "true" or "false".
namespace ChestCounter;

public sealed record PropertyUpdate(uint ActorId, string ClassPath, string Property, string Value);

public static class ReplayDataReader
{
    public const string GameSessionId = "GameSessionId";
    public const string PlaylistName = "PlaylistName";
    public const string IsCustomMatch = "IsCustomMatch";
    public const string AccountId = "AccountId";
    public const string PlayerName = "PlayerName";
    public const string TeamIndex = "TeamIndex";
    public const string IsRecordingPlayer = "IsRecordingPlayer";
    public const string SearchedBy = "SearchedBy";

    public static IEnumerable<PropertyUpdate> Read(byte[] data)
    {
        using var reader = new BinaryReader(new MemoryStream(data));
        while (reader.BaseStream.Position < data.Length)
            yield return new PropertyUpdate(reader.ReadUInt32(), ReplayAnalyzer.ReadString(reader),
                ReplayAnalyzer.ReadString(reader), ReplayAnalyzer.ReadString(reader));
    }
}
