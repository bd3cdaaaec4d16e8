/*
 * Checks that Settings yields a Connection only once the address, the key and the watch start are
 * all set, and that saving keeps the key's text out of the JSON file while loading still restores
 * the key.
 */
using Talteza.Watcher;
using Talteza.Watcher.Windows;

namespace Talteza.Tests;

public sealed class SettingsTests : TempFolder
{
    [Fact]
    public void ConnectionWaitsForTheAddressTheKeyAndWatchSince()
    {
        var settings = new Settings();
        Assert.Null(settings.Connection());
        settings.ApiUrl = "https://replays.example.test";
        Assert.Null(settings.Connection());
        settings.Secret = "replay key";
        Assert.Null(settings.Connection());
        settings.WatchSince = DateTimeOffset.UtcNow;

        Assert.Equal("replay key", settings.Connection()!.Key);
        var path = Path.Combine(Folder, "settings.json");
        JsonFiles.Save(path, settings);
        Assert.DoesNotContain("replay key", File.ReadAllText(path));
        Assert.Equal("replay key", JsonFiles.Load<Settings>(path).Secret);
    }
}
