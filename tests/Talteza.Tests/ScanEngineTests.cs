using Talteza.Watcher;

namespace Talteza.Tests;

/// <summary>
/// ScanEngine joined as the tray program joins it: DecoderProcess running the built decoder,
/// ReplayClient posting to the server stand-in, replays written by the recorder stand-in.
/// </summary>
public sealed class ScanEngineTests(Server server) : TempFolder, IClassFixture<Server>
{
    private const string Chest = "/Game/Props/Tiered_Chest.Tiered_Chest_C";
    /// <summary>
    /// One static client serves every test and engine of the class.
    /// </summary>
    private static readonly ReplayClient Client = new();

    private string Replays => Path.Combine(Folder, "Demos");

    /// <summary>
    /// Each call builds a new engine on the same state file, so a second engine sees what the first
    /// one saved.
    /// </summary>
    private ScanEngine Engine() => new(Path.Combine(Folder, "replays.json"),
        new DecoderProcess(Programs.Decoder).CountAsync, Client.SendAsync);

    /// <summary>
    /// By default the connection watches from one day back and has an empty label.
    /// </summary>
    private Connection Connect(string? address = null, string key = Server.Key, string label = "", DateTimeOffset? since = null) =>
        new(Connection.Address(address ?? server.Address), key, Replays, label, "device", since ?? DateTimeOffset.UtcNow.AddDays(-1));

    private string Record(string name, string played, params string[] options)
    {
        Directory.CreateDirectory(Replays);
        var file = Path.Combine(Replays, name);
        Programs.Record(file, ["--played", played, .. options]);
        return file;
    }

    [Fact]
    public async Task LatestPostsOnlyTheNewestReplayAndReturnsTheMatchTotal()
    {
        Record("old.replay", "2026-11-20T18:00:00Z", "--chest", Chest);
        Record("new.replay", "2026-11-21T18:00:00Z", "--chest", Chest, "--chest", Chest);

        // Latest mode posts only new.replay; the label given here becomes the player's name in the
        // match total.
        var result = await Engine().ScanAsync(Connect(label: "Team lead"), ScanMode.Latest, null, CancellationToken.None);

        Assert.Equal((1, 0, null), (result.Synced, result.Pending, result.Error));
        Assert.Equal("2026-11-21T18:00:00.0000000Z", result.Latest!.PlayedAt);
        Assert.False(result.Latest.Gaps);
        Assert.Equal((2, 4), (result.LatestMatch!.Total, result.LatestMatch.Size));
        Assert.Equal("Team lead", Assert.Single(result.LatestMatch.Players).Name);
    }

    [Fact]
    public async Task BackfillPostsEveryReplaySinceNovemberOnce()
    {
        Record("a.replay", "2026-11-02T18:00:00Z");
        Record("b.replay", "2026-11-03T18:00:00Z", "--chest", Chest);
        Record("october.replay", "2026-10-20T18:00:00Z");
        Record("live.replay", "2026-11-04T18:00:00Z", "--live");

        // Of the four replays, two are queued and synced and one is skipped. The second scan, run
        // with state loaded from replays.json, must then queue nothing.
        var first = await Engine().ScanAsync(Connect(), ScanMode.Backfill, null, CancellationToken.None);
        // A new engine reads what the first one saved, as the tray program does after a restart.
        var second = await Engine().ScanAsync(Connect(), ScanMode.Backfill, null, CancellationToken.None);

        Assert.Equal((2, 2, 0, 1), (first.Queued, first.Synced, first.Pending, first.Skipped));
        Assert.Equal((0, 0, 0), (second.Queued, second.Synced, second.Pending));
    }

    [Fact]
    public async Task WatchTakesOnlyTheReplaysWrittenSinceWatchSince()
    {
        var before = Record("before.replay", "2026-11-20T18:00:00Z");
        // before.replay is backdated past the watch start, while after.replay has the older play
        // time but a fresh write time, so Watch must choose by write time and not by play time.
        File.SetLastWriteTimeUtc(before, DateTime.UtcNow.AddHours(-2));
        Record("after.replay", "2026-11-19T18:00:00Z");

        var result = await Engine().ScanAsync(Connect(since: DateTimeOffset.UtcNow.AddHours(-1)), ScanMode.Watch, null, CancellationToken.None);

        Assert.Equal(1, result.Synced);
        Assert.Equal("2026-11-19T18:00:00.0000000Z", result.Latest!.PlayedAt);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AFailedUploadLeavesTheReportsPendingAndReturnsTheMessage(bool serverDown)
    {
        Record("a.replay", "2026-11-02T18:00:00Z");
        Record("b.replay", "2026-11-03T18:00:00Z");
        // An unused port makes the connection fail, while a wrong key makes the server reject the
        // upload; both cases must leave the reports pending.
        var connection = serverDown ? Connect($"http://127.0.0.1:{Programs.FreePort()}/") : Connect(key: "wrong key");

        var result = await Engine().ScanAsync(connection, ScanMode.Backfill, null, CancellationToken.None);

        Assert.Equal((2, 0, 2), (result.Queued, result.Synced, result.Pending));
        if (serverDown) Assert.False(string.IsNullOrEmpty(result.Error));
        else Assert.Equal("Server rejected the replay key. Save the correct key and retry.", result.Error);
    }

    [Theory]
    [InlineData("http://replays.example.test", "http://replays.example.test/api/replays")]
    [InlineData(" https://replays.example.test/custom/api ", "https://replays.example.test/custom/api")]
    [InlineData("ftp://replays.example.test/", null)]
    [InlineData("https://user@replays.example.test/", null)]
    [InlineData("https://replays.example.test/?view=replays", null)]
    [InlineData("replays.example.test", null)]
    public void AddressTakesAServerOrAFullApiAddress(string input, string? expected)
    {
        // Bare servers get /api/replays appended, full paths are kept after trimming, and other
        // schemes, user info, queries and missing schemes throw.
        if (expected is null) Assert.Throws<ArgumentException>(() => Connection.Address(input));
        else Assert.Equal(new Uri(expected), Connection.Address(input));
    }

    [Theory]
    [InlineData(" Alias ", "Player", "Alias")]
    [InlineData(" ", " Player ", "Player")]
    [InlineData("", null, "Windows player")]
    [InlineData("", "A name of sixty characters, far longer than the server shows", "A name of sixty characters, far longer than the se")]
    public void NameIsTheAliasElseThePlayerName(string alias, string? player, string expected)
    {
        // The player name is the fourth argument, and the other values play no part in the name.
        var report = new Report("replay", null, null, player, null, "Playlist_DefaultSolo", null, 60, 0, false, 17);
        // A trimmed alias wins, a blank alias falls back to the trimmed player name, and with
        // neither the name is "Windows player"; longer names are cut to 50 characters.
        Assert.Equal(expected, Connection.Name(report, alias));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void AMalformedJsonFileIsMovedAside(string text)
    {
        var path = Path.Combine(Folder, "state.json");
        File.WriteAllText(path, text);

        // Both bad text and a JSON null load as an empty value, and the original file is renamed
        // to a backup-* file with its text unchanged.
        Assert.Empty(JsonFiles.Load<Dictionary<string, int>>(path));
        Assert.False(File.Exists(path));
        Assert.Equal(text, File.ReadAllText(Assert.Single(Directory.GetFiles(Folder, "state.json.backup-*"))));
    }
}
