// Stand-in for the servers that LanleLio talks to and that can't be had here: the sync server
// (POST /api/sync3) and, reached through it as a proxy, the board servers that serve .dat files
// (2ch style, machi, shitaraba) from a data folder laid out as DATA/<host>/<path>: the folder
// "data" beside this file, or the one given with --data.
// Start: dotnet run --project stubs/SyncServer -- --urls http://localhost:8080
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using SyncServer;

var app = WebApplication.CreateBuilder(args).Build();
var data = Path.Combine(app.Environment.ContentRootPath, app.Configuration["data"] ?? "data");
var accounts = new Dictionary<string, Account>();

app.MapPost("/api/sync3", async (HttpRequest request) =>
{
    var auth = request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Basic "))
    {
        return Results.Unauthorized();
    }
    var user = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(':')[0];
    XDocument doc;
    try
    {
        var body = request.Headers["Encoding"] == "gzip" ? new GZipStream(request.Body, CompressionMode.Decompress) : request.Body;
        doc = await XDocument.LoadAsync(body, LoadOptions.None, CancellationToken.None);
    }
    catch (Exception e) when (e is InvalidDataException || e is XmlException)
    {
        return Results.BadRequest();
    }
    lock (accounts)
    {
        if (!accounts.TryGetValue(user, out var account))
        {
            accounts[user] = account = new Account();
        }
        return Results.Text(account.Sync(doc.Root!).ToString(), "text/xml", Encoding.UTF8);
    }
});

// machi (/bbs/read.cgi/<board>/<id>/<N>-) and shitaraba (/bbs/rawmode.cgi/<category>/<board>/<id>/<N>-)
// answer the lines of post N on; anything else is a file, served whole or by byte range.
var fromPost = new Regex(@"^(/bbs/(?:read|rawmode)\.cgi/.+)/(\d{1,9})-$");
app.MapGet("/{**path}", (HttpRequest request) =>
{
    var match = fromPost.Match(request.Path.Value!);
    var file = Path.Combine(data, request.Host.Host, (match.Success ? match.Groups[1].Value : request.Path.Value!).TrimStart('/'));
    if (!File.Exists(file))
    {
        return Results.NotFound();
    }
    if (!match.Success)
    {
        return Results.File(file, "text/plain", lastModified: File.GetLastWriteTimeUtc(file), enableRangeProcessing: true);
    }
    var from = int.Parse(match.Groups[2].Value);
    var bytes = File.ReadAllBytes(file);
    var output = new MemoryStream();
    for (int start = 0, end; start < bytes.Length; start = end + 1)
    {
        end = Array.IndexOf(bytes, (byte)'\n', start);
        if (end < 0)
        {
            end = bytes.Length - 1;
        }
        if (PostNumber(bytes, start) >= from)
        {
            output.Write(bytes, start, end - start + 1);
        }
    }
    return Results.Bytes(output.ToArray(), "text/plain");
});

app.Run();

// The number that a line starts with, after a machi "<dt>"; -1 where there is none.
static int PostNumber(byte[] bytes, int start)
{
    if (bytes.AsSpan(start).StartsWith("<dt>"u8))
    {
        start += 4;
    }
    int number = -1;
    for (int i = start; i < bytes.Length && i < start + 9 && bytes[i] >= '0' && bytes[i] <= '9'; i++)
    {
        number = Math.Max(number, 0) * 10 + bytes[i] - '0';
    }
    return number;
}
