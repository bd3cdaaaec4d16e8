// STAND-IN for the replay API server, a host that can't be had here. It answers the watcher on
// 127.0.0.1 and keeps what it stores in memory:
//   POST /api/replays  with "Authorization: Bearer KEY": stores the report by replay key and player
//                      key and answers UploadResult(Unchanged, Match) with the team's total;
//   GET /?view=replays a plain HTML page listing the stored reports.
// A missing or wrong key answers 401; any other path answers 404.
using System.Net;
using System.Text;
using System.Text.Json;
using Talteza.Watcher;

if (args.Length != 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: ReplayServer.exe PORT REPLAY_KEY");
    Environment.Exit(2);
    return;
}
var key = args[1];
var reports = new Dictionary<(string ReplayKey, string? PlayerKey), Report>();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Listening on http://127.0.0.1:{port}/");
while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    try
    {
        if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/api/replays")
        {
            if (request.Headers["Authorization"] != "Bearer " + key)
            {
                Answer(context, 401, "text/plain", "Unauthorized");
                continue;
            }
            using var body = new StreamReader(request.InputStream, Encoding.UTF8);
            var report = JsonSerializer.Deserialize<Report>(body.ReadToEnd(), JsonFiles.Format)
                ?? throw new JsonException("The body holds no report.");
            var unchanged = reports.TryGetValue((report.ReplayKey, report.PlayerKey), out var stored) && stored == report;
            reports[(report.ReplayKey, report.PlayerKey)] = report;
            Answer(context, 200, "application/json", JsonSerializer.Serialize(new UploadResult(unchanged, Match(report)), JsonFiles.Format));
        }
        else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/" && request.QueryString["view"] == "replays")
        {
            var rows = reports.Values.Select(report => "<tr><td>" + string.Join("</td><td>",
                new object?[] { report.Player, report.Playlist, report.PlayedAt, report.Opens }
                    .Select(value => WebUtility.HtmlEncode(Convert.ToString(value)))) + "</td></tr>");
            Answer(context, 200, "text/html; charset=utf-8", "<!DOCTYPE html><title>Replays</title><h1>Replays</h1>"
                + "<table><tr><th>Player</th><th>Playlist</th><th>Played at</th><th>Opens</th></tr>" + string.Concat(rows) + "</table>");
        }
        else Answer(context, 404, "text/plain", "Not found");
    }
    catch (Exception error)
    {
        Answer(context, 400, "text/plain", error.Message);
    }
}

// One team: the stored reports with the same match id and team index. No match id stands alone.
MatchTotal Match(Report report)
{
    var team = report.MatchId is null ? [report] : reports.Values
        .Where(other => other.MatchId == report.MatchId && other.TeamIndex == report.TeamIndex).ToArray();
    var playlist = report.Playlist.ToLowerInvariant();
    var size = playlist.Contains("squad") ? 4 : playlist.Contains("trio") ? 3 : playlist.Contains("duo") ? 2 : 1;
    return new MatchTotal(team.Sum(player => player.Opens), size,
        team.Select(player => new MatchPlayer(player.Player ?? "", player.Opens, player.Gaps)).ToArray(), report.MatchId is null);
}

static void Answer(HttpListenerContext context, int status, string type, string text)
{
    var bytes = Encoding.UTF8.GetBytes(text);
    context.Response.StatusCode = status;
    context.Response.ContentType = type;
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    context.Response.Close();
}
