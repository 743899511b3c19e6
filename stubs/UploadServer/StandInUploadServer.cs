// STAND-IN for the transcription server, which can't be had here. It does the upload work for
// real on 127.0.0.1: GET /api/health (open to all, as the app's health check sends no token);
// POST /api/uploads opens an upload session, PUT /api/uploads/{id}/parts/{n} keeps part n on disk,
// POST /api/uploads/{id}/complete assembles the parts into one file and answers with the session
// id, byte count and SHA-256 of what arrived. Every other request needs the bearer token the
// server was started with (else 401); an unknown upload session gets 404. No transcription.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MeetNotesRecorder.Stubs;

public sealed class StandInUploadServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _token;
    private readonly Task _loop;

    /// <summary>Parts and assembled files are kept under this folder.</summary>
    public string Folder { get; }
    public string BaseUrl { get; }
    /// <summary>Each part request received, as "uploadId/partNumber".</summary>
    public List<string> PartRequests { get; } = new();

    public StandInUploadServer(int port, string token, string folder)
    {
        _token = token;
        Folder = folder;
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            if (request.HttpMethod == "GET" && path is ["api", "health"])
                Reply(context, 200, new { status = "ok" });
            else if (request.Headers["Authorization"] != "Bearer " + _token)
                Reply(context, 401, new { error = "missing or wrong bearer token" });
            else if (request.HttpMethod == "POST" && path is ["api", "uploads"])
                Open(context);
            else if (path is ["api", "uploads", var id, ..] && !Directory.Exists(SessionFolder(id)))
                Reply(context, 404, new { error = $"unknown upload session {id}" });
            else if (request.HttpMethod == "PUT" && path is ["api", "uploads", var partId, "parts", var part] && int.TryParse(part, out var number) && number > 0)
                PutPart(context, partId, number);
            else if (request.HttpMethod == "POST" && path is ["api", "uploads", var completeId, "complete"])
                Complete(context, completeId);
            else Reply(context, 404, new { error = "no such endpoint" });
        }
        catch (Exception ex)
        {
            Reply(context, 500, new { error = ex.Message });
        }
    }

    private string SessionFolder(string id) =>
        Path.Combine(Folder, "sessions", Path.GetFileName(id));

    private void Open(HttpListenerContext context)
    {
        using var body = JsonDocument.Parse(context.Request.InputStream);
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(SessionFolder(id));
        File.WriteAllText(Path.Combine(SessionFolder(id), "upload.json"), body.RootElement.GetRawText());
        Reply(context, 200, new { uploadId = id });
    }

    private void PutPart(HttpListenerContext context, string id, int number)
    {
        lock (PartRequests) PartRequests.Add($"{id}/{number}");
        var path = Path.Combine(SessionFolder(id), $"part-{number:D5}");
        using (var file = File.Create(path)) context.Request.InputStream.CopyTo(file);
        Reply(context, 200, new { partNumber = number, sizeBytes = new FileInfo(path).Length });
    }

    /// <summary>Assembles the parts in order, answers from what arrived, and forgets the session.</summary>
    private void Complete(HttpListenerContext context, string id)
    {
        var folder = SessionFolder(id);
        using var upload = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "upload.json")));
        using var metadata = JsonDocument.Parse(context.Request.InputStream);
        var expected = upload.RootElement.GetProperty("sizeBytes").GetInt64();
        var parts = Directory.GetFiles(folder, "part-*").Order(StringComparer.Ordinal).ToList();
        if (parts.Sum(x => new FileInfo(x).Length) != expected)
        {
            Reply(context, 400, new { error = $"parts hold {parts.Sum(x => new FileInfo(x).Length)} of {expected} bytes" });
            return;
        }
        var fileName = $"{id}-{Path.GetFileName(upload.RootElement.GetProperty("fileName").GetString())}";
        var target = Path.Combine(Folder, "files", fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using (var output = File.Create(target))
            foreach (var part in parts) using (var input = File.OpenRead(part)) input.CopyTo(output);
        string hash;
        using (var stored = File.OpenRead(target)) hash = Convert.ToHexStringLower(SHA256.HashData(stored));
        Directory.Delete(folder, recursive: true);
        Reply(context, 200, new
        {
            uploadId = id,
            sessionId = metadata.RootElement.TryGetProperty("SessionId", out var session) ? session.GetString() : null,
            fileName,
            sizeBytes = expected,
            sha256 = hash,
            status = "received"
        });
    }

    private static void Reply(HttpListenerContext context, int status, object body)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        _loop.Wait(TimeSpan.FromSeconds(5));
    }
}
