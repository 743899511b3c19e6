using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using MeetNotesRecorder.Core.Models;

namespace MeetNotesRecorder.Core.Services;

/// <summary>
/// Sends one job's audio to the transcription server in parts that survive a failed attempt:
/// POST /api/uploads opens an upload session, PUT /api/uploads/{id}/parts/{n} sends part n, and
/// POST /api/uploads/{id}/complete sends the session metadata and gets the server's answer.
/// </summary>
public class Uploader
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly IAppLogger _logger;
    private readonly string _ffmpegPath;
    private readonly SessionStore _sessions;

    public Uploader(IAppLogger logger, string ffmpegPath)
    {
        _logger = logger;
        _ffmpegPath = ffmpegPath;
        _sessions = new SessionStore(logger);
    }

    /// <summary>Size of the parts of a new upload; a resumed upload keeps the size it was opened with.</summary>
    internal int PartSizeBytes { get; init; } = 8 * 1024 * 1024;

    /// <summary>Returns the server's final answer; throws on any failure, leaving the parts sent so far resumable.</summary>
    public async Task<string> UploadAsync(UploadJob job, Settings settings, UploadQueue queue, Action<UploadProgress> onProgress)
    {
        void Report(UploadPhase phase, long sent = 0, long total = 0) =>
            onProgress(new UploadProgress(job.Id, job.SessionId, phase, sent, total));
        Report(UploadPhase.Preparing);
        var folder = Path.GetDirectoryName(job.FilePath)!;
        var metadata = File.Exists(job.MetadataPath)
            ? JsonSerializer.Deserialize<SessionMetadata>(await File.ReadAllTextAsync(job.MetadataPath)) ?? new SessionMetadata()
            : new SessionMetadata { SessionId = job.SessionId };

        // A resumed upload must send the same file it started with.
        var uploadId = job.MultipartUploadSessionId;
        var uploadPath = Path.Combine(folder, metadata.UploadedFileName);
        if (uploadId == "" || metadata.UploadedFileName == "" || !File.Exists(uploadPath))
        {
            if (uploadId != "") queue.ClearMultipartState(job.Id);
            uploadId = "";
            Report(UploadPhase.Compressing);
            uploadPath = Compress(job, metadata);
            if (File.Exists(job.MetadataPath)) _sessions.WriteMetadata(folder, metadata, true);
        }

        var total = new FileInfo(uploadPath).Length;
        var baseUrl = settings.ApiBaseUrl.TrimEnd('/') + "/api/uploads";
        var partSize = uploadId != "" && job.MultipartPartSizeBytes > 0 ? job.MultipartPartSizeBytes : PartSizeBytes;
        var done = uploadId != "" ? JsonSerializer.Deserialize<Dictionary<int, long>>(job.MultipartUploadedPartsJson) ?? new() : new();
        if (uploadId == "")
        {
            var opened = await SendAsync(job, queue, settings, HttpMethod.Post, baseUrl,
                JsonContent(new { sessionId = job.SessionId, fileName = Path.GetFileName(uploadPath), sizeBytes = total, partSizeBytes = partSize }));
            uploadId = JsonDocument.Parse(opened).RootElement.GetProperty("uploadId").GetString()!;
            queue.SaveMultipartState(job.Id, uploadId, partSize, "{}");
            _logger.Info($"Upload session {uploadId} opened for job {job.Id} ({total} bytes)");
        }

        var parts = (int)Math.Max(1, (total + partSize - 1) / partSize);
        var sent = done.Values.Sum();
        Report(UploadPhase.Uploading, sent, total);
        await using (var file = new FileStream(uploadPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            for (var part = 1; part <= parts; part++)
            {
                if (done.ContainsKey(part)) continue;
                var buffer = new byte[Math.Min(partSize, total - (long)(part - 1) * partSize)];
                file.Position = (long)(part - 1) * partSize;
                await file.ReadExactlyAsync(buffer);
                var before = sent;
                await SendAsync(job, queue, settings, HttpMethod.Put, $"{baseUrl}/{uploadId}/parts/{part}",
                    new ProgressHttpContent(new MemoryStream(buffer), buffer.Length, written => Report(UploadPhase.Uploading, before + written, total)));
                done[part] = buffer.Length;
                sent += buffer.Length;
                queue.SaveMultipartState(job.Id, uploadId, partSize, JsonSerializer.Serialize(done));
            }
        }

        Report(UploadPhase.Finalizing, total, total);
        return await SendAsync(job, queue, settings, HttpMethod.Post, $"{baseUrl}/{uploadId}/complete", JsonContent(metadata));
    }

    /// <summary>
    /// Encodes the WAV to its .upload.ogg sibling; when ffmpeg is missing or fails, the WAV itself
    /// is sent. Records the codec, ratio and file name in the metadata.
    /// </summary>
    private string Compress(UploadJob job, SessionMetadata metadata)
    {
        var ogg = Path.Combine(Path.GetDirectoryName(job.FilePath)!, Path.GetFileNameWithoutExtension(job.FilePath) + ".upload.ogg");
        var path = job.FilePath;
        try
        {
            RecorderService.RunFfmpeg(_ffmpegPath, ["-y", "-hide_banner", "-loglevel", "error", "-i", job.FilePath, "-vn", "-ac", "1", "-c:a", "libopus", "-b:a", "32k", ogg]);
            path = ogg;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _logger.Warn($"Compression failed for job {job.Id}; sending the WAV: {ex.Message}");
            File.Delete(ogg);
        }
        metadata.UploadCompressionCodec = path == ogg ? "opus" : "none";
        metadata.UploadCompressionRatio = (double)new FileInfo(path).Length / new FileInfo(job.FilePath).Length;
        metadata.UploadedFileName = Path.GetFileName(path);
        return path;
    }

    private static StringContent JsonContent(object value) =>
        new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    /// <summary>
    /// Sends one request with the bearer token and returns the answer's text. A 404 means the
    /// server no longer knows the upload session: the stored state is cleared so the next attempt
    /// starts afresh.
    /// </summary>
    private async Task<string> SendAsync(UploadJob job, UploadQueue queue, Settings settings, HttpMethod method, string url, HttpContent content)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.BearerToken);
        using var response = await Http.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == HttpStatusCode.NotFound && !url.EndsWith("/api/uploads"))
        {
            queue.ClearMultipartState(job.Id);
            throw new InvalidOperationException("The server no longer knows this upload; the next attempt starts afresh.");
        }
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{method} {url} failed: {(int)response.StatusCode} {response.ReasonPhrase} {body}".Trim(), null, response.StatusCode);
        return body;
    }
}
