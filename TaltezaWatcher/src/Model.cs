/*
 * Connection holds one upload target: endpoint, key, replay folder, label, device and start time.
 * It also derives an identifier and a display name, and validates entered addresses. JsonFiles
 * loads and saves JSON state with web-style options, moving corrupt files aside and replacing
 * files through a temporary copy.
 */
using System.Security.Cryptography;
using System.Text;

namespace Talteza.Watcher;

public sealed record Connection(
    Uri Endpoint,
    string Key,
    string ReplayFolder,
    string Label,
    string DeviceId,
    DateTimeOffset WatchSince)
{
    /// <summary>
    /// The identifier changes whenever the endpoint or the key changes. The newline keeps the two
    /// parts apart in the hashed text.
    /// </summary>
    public string Id => Hash(Endpoint.AbsoluteUri + "\n" + Key);

    public static string Hash(string value) => Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    public static Uri Address(string input)
    {
        // Rejects relative, non-HTTP, host-less addresses, and addresses with credentials, a query
        // or a fragment.
        if (!Uri.TryCreate(input.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http")
            || uri.Host.Length == 0
            || uri.UserInfo.Length > 0
            || uri.Query.Length > 0
            || uri.Fragment.Length > 0)
            throw new ArgumentException("Enter the server URL or full HTTPS replay API address.");

        // A root-only address gains the relative path api/replays; any other path is kept as
        // entered.
        return uri.AbsolutePath == "/" ? new Uri(uri, "api/replays") : uri;
    }

    public static string Name(Report report, string alias)
    {
        var value = string.IsNullOrWhiteSpace(alias) ? report.Player : alias;
        value = value?.Trim();

        // Blank values fall back to a fixed name. Longer values are cut to their first 50
        // characters, so a 60-character name loses its last 10.
        return string.IsNullOrWhiteSpace(value)
            ? "Windows player"
            : value.Length <= 50 ? value : value[..50];
    }
}

public static class JsonFiles
{
    public static System.Text.Json.JsonSerializerOptions Format { get; } = new(System.Text.Json.JsonSerializerDefaults.Web);

    public static T Load<T>(string path) where T : class, new()
    {
        // A missing file yields a fresh default instance.
        if (!File.Exists(path)) return new();

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(path), Format) ?? throw new System.Text.Json.JsonException();
        }
        catch (System.Text.Json.JsonException)
        {
            // Unparseable or null JSON is renamed with a UTC timestamp suffix, then defaults are
            // returned.
            File.Move(path, path + ".backup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff"));
            return new();
        }
    }

    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(value, Format));
        // The target is replaced only after the full text is on disk, so a failed write leaves the
        // previous file intact.
        File.Move(temp, path, true);
    }
}
