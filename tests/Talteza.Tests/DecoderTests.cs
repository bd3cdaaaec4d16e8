using Talteza.Watcher;

namespace Talteza.Tests;

/// <summary>The decoder as it runs: the built exe started by DecoderProcess on recorded replays.</summary>
public sealed class DecoderTests : TempFolder
{
    private const string Chest = "/Game/Props/Tiered_Chest.Tiered_Chest_C";

    private async Task<DecodeResult> Decode(Action<string>? change, params string[] options)
    {
        var file = Path.Combine(Folder, "match.replay");
        // The fixed play time comes first, and the test's options follow it.
        Programs.Record(file, ["--played", "2026-11-20T18:30:00Z", .. options]);
        // The hook runs between recording and decoding, so tests can corrupt the file the decoder
        // will read.
        change?.Invoke(file);
        return await new DecoderProcess(Programs.Decoder).CountAsync(file, CancellationToken.None);
    }

    [Fact]
    public async Task FinishedReplayCountsTheChestsTheRecordingPlayerSearched()
    {
        var result = await Decode(null, "--length", "1500", "--session", "{1234-ABCD}", "--account", "Account1",
            "--name", " Tester ", "--team", "2", "--gap",
            "--chest", Chest, "--chest", "/Game/Props/RareChest.RareChest_C",
            "--chest", "/Game/Props/Buried_Chest.Buried_Chest_C", "--chest", "/Game/Props/Relic_Chest.Relic_Chest_C",
            "--chest", "/Game/Props/Tiered_Chest_Ammo.Tiered_Chest_Ammo_C",
            "--chest", "/Game/Props/LootCannon.LootCannon_C", "--other-chest", Chest);

        Assert.Equal("ready", result.Status);
        var report = result.Report!;
        // The search list holds six --chest paths and one --other-chest path, and only four of
        // them may count as opens.
        Assert.Equal(4, report.Opens);
        // The match id hashes the session id lowercased with its braces and dash removed, so
        // "{1234-ABCD}" becomes "1234abcd".
        Assert.Equal(Connection.Hash("talteza:match:1234abcd"), report.MatchId);
        // The player key likewise hashes the account id in lower case.
        Assert.Equal(Connection.Hash("talteza:player:account1"), report.PlayerKey);
        // The recorded name " Tester " comes back trimmed.
        Assert.Equal("Tester", report.Player);
        Assert.Equal(2, report.TeamIndex);
        Assert.Equal("2026-11-20T18:30:00.0000000Z", report.PlayedAt);
        Assert.Equal(1500, report.DurationSeconds);
        // --gap must make the decoder report a gap between data chunks.
        Assert.True(report.Gaps);
    }

    [Theory]
    [InlineData("waiting", "--live")]
    [InlineData("waiting", "--cut")]
    [InlineData("ignored", "--custom")]
    [InlineData("ignored", "--playlist", "Playlist_DefaultDuosLTM")]
    [InlineData("ignored", "--map", "/Other/Maps/Island")]
    [InlineData("ignored", "--played", "2026-12-05T19:00:00Z")]
    public async Task UnfinishedOrOutOfScopeReplaysAreNotCounted(string status, params string[] options)
    {
        var result = await Decode(null, ["--chest", Chest, .. options]);

        Assert.Equal(status, result.Status);
        Assert.Null(result.Report);
    }

    [Theory]
    [InlineData(0, "Unrecognized")]
    [InlineData(55, "Compressed")]
    public async Task UnreadableReplaysFail(int offset, string message)
    {
        // Offset 0 breaks the magic; 55 sets the compressed flag of the recorder's header.
        var result = await Decode(file =>
        {
            // Writing 1 over a single byte keeps the rest of the recorded file intact, so each
            // case breaks only the field at its offset.
            var bytes = File.ReadAllBytes(file);
            bytes[offset] = 1;
            File.WriteAllBytes(file, bytes);
        });

        Assert.Equal("failed", result.Status);
        // Only the start of the message is compared, so the text after the first word may change.
        Assert.StartsWith(message, result.Message);
    }
}
