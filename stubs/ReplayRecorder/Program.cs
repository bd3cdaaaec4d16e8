// STAND-IN for the game that records replays, a host that isn't here: it writes one local .replay
// file in the layout that the replay decoder reads (file header, header chunk, replay-data chunks
// of plain property records as stubs/ReplayStream describes, an event chunk), from its options.
using System.Globalization;
using System.Text;

if (args.Length == 0 || args[0].StartsWith("--"))
{
    Console.Error.WriteLine("""
        Usage: ReplayRecorder.exe FILE [--played 2026-11-20T18:00:00Z] [--length SECONDS] [--live]
          [--playlist NAME] [--session ID] [--custom] [--map PATH] [--account ID] [--name NAME]
          [--team N] [--chest CLASSPATH]... [--other-chest CLASSPATH]... [--gap] [--cut]
        --chest: a container searched by the recording player; --other-chest: by another player.
        --gap: the second replay-data chunk starts later than the first ended.
        --cut: the file stops inside its last chunk.
        """);
    Environment.Exit(2);
}
var options = new Dictionary<string, List<string>>();
for (var i = 1; i < args.Length; i++)
{
    var flag = args[i] is "--live" or "--custom" or "--gap" or "--cut";
    if (!options.TryGetValue(args[i], out var list)) options[args[i]] = list = [];
    list.Add(flag ? "true" : args[++i]);
}
string Option(string name, string fallback) => options.TryGetValue(name, out var list) ? list[list.Count - 1] : fallback;
List<string> All(string name) => options.TryGetValue(name, out var list) ? list : [];

var played = DateTime.Parse(Option("--played", DateTime.UtcNow.ToString("O")), CultureInfo.InvariantCulture,
    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
var lengthMs = uint.Parse(Option("--length", "1500")) * 1000;
var middle = lengthMs / 2;

var file = new MemoryStream();
var writer = new BinaryWriter(file);
writer.Write(0x1CA2E27Fu);
writer.Write(7u);                // file version
writer.Write(0);                 // custom versions
writer.Write(lengthMs);
writer.Write(2u);                // network version
writer.Write(0u);                // changelist
Text(writer, "Unsaved Replay");
writer.Write(options.ContainsKey("--live") ? 1u : 0u);
writer.Write(played.Ticks);
writer.Write(0u);                // compressed
writer.Write(0u);                // encrypted
writer.Write(0);                 // key length

Chunk(0, header =>
{
    header.Write(0x2CF5A13Du);
    for (var i = 0; i < 4; i++) header.Write(1u);
    header.Write(Guid.NewGuid().ToByteArray());
    header.Write((ushort)5);
    header.Write((ushort)1);
    header.Write((ushort)0);
    header.Write(0u);
    Text(header, "++Release");
    header.Write(1);
    Text(header, Option("--map", "/Delilah/Maps/Island"));
    header.Write(0u);
});
// Each record is an actor number followed by a class path, a property name and a value, all
// written as plain strings; the game's replay data chunks carry bit-packed network replication
// data instead.
Chunk(1, data => Data(data, 0, middle, records =>
{
    const string game = "/Game/Modes/GameState.GameState_C", player = "/Game/Modes/PlayerState.PlayerState_C";
    Record(records, 1, game, "GameSessionId", Option("--session", Guid.NewGuid().ToString()));
    Record(records, 1, game, "PlaylistName", Option("--playlist", "Playlist_DefaultSquad"));
    Record(records, 1, game, "IsCustomMatch", Option("--custom", "false"));
    Record(records, 2, player, "AccountId", Option("--account", "0123456789abcdef0123456789abcdef"));
    Record(records, 2, player, "PlayerName", Option("--name", "Recorder"));
    Record(records, 2, player, "TeamIndex", Option("--team", "3"));
    Record(records, 2, player, "IsRecordingPlayer", "true");
    Record(records, 3, player, "AccountId", "fedcba9876543210fedcba9876543210");
    Record(records, 3, player, "PlayerName", "Another player");
    Record(records, 3, player, "TeamIndex", Option("--team", "3"));
}));
// This event chunk is just 12 zero bytes, whereas the game's event chunks carry an id, a group and
// metadata, then start and end times and a payload.
Chunk(3, data => data.Write(new byte[12]));
Chunk(1, data => Data(data, options.ContainsKey("--gap") ? middle + 30_000 : middle, lengthMs, records =>
{
    uint actor = 100;
    foreach (var chest in All("--chest")) Record(records, actor++, chest, "SearchedBy", "2");
    foreach (var chest in All("--other-chest")) Record(records, actor++, chest, "SearchedBy", "3");
}));

var bytes = file.ToArray();
File.WriteAllBytes(args[0], options.ContainsKey("--cut") ? bytes.Take(bytes.Length - 10).ToArray() : bytes);
Console.WriteLine($"Wrote {args[0]}");

void Chunk(uint type, Action<BinaryWriter> write)
{
    var payload = new MemoryStream();
    write(new BinaryWriter(payload));
    writer.Write(type);
    writer.Write((int)payload.Length);
    writer.Write(payload.ToArray());
}

static void Data(BinaryWriter data, uint start, uint end, Action<BinaryWriter> write)
{
    var records = new MemoryStream();
    write(new BinaryWriter(records));
    data.Write(start);
    data.Write(end);
    data.Write((int)records.Length);
    data.Write((int)records.Length);
    data.Write(records.ToArray());
}

static void Record(BinaryWriter records, uint actor, string classPath, string property, string value)
{
    records.Write(actor);
    Text(records, classPath);
    Text(records, property);
    Text(records, value);
}

static void Text(BinaryWriter writer, string value)
{
    var bytes = Encoding.UTF8.GetBytes(value + "\0");
    writer.Write(bytes.Length);
    writer.Write(bytes);
}
