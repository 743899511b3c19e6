/*
 * Tests the upload path. UploadQueue keeps jobs in queue.db under the root, UploadWorker scans it
 * and passes due jobs to Uploader, and Uploader sends the session audio in parts to the test
 * upload server on a free loopback port. Sessions come from UploadServers.WriteSession, which uses
 * ffmpeg to make a stereo 440 Hz WAV. The tests cover a worker run that compresses to Opus and
 * cleans up, a multipart upload resumed after a dropped connection, a restart after the server
 * forgot the upload session, and how an unreachable server differs from a rejected token.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MeetNotesRecorder.Core.Models;
using MeetNotesRecorder.Core.Services;
using Microsoft.Data.Sqlite;

namespace MeetNotesRecorder.Core.Tests;

public class UploadTests : TempFolderTest
{
    private readonly ListLogger _logger = new();

    /// <summary>
    /// Each call makes a new store on Root, loads it, and overrides only the server address and
    /// token.
    /// </summary>
    private SettingsStore Settings(string baseUrl, string token)
    {
        var store = new SettingsStore(_logger, Root);
        store.Load();
        store.Current.ApiBaseUrl = baseUrl;
        store.Current.BearerToken = token;
        return store;
    }

    [Fact]
    public void The_worker_uploads_a_queued_recording_saves_the_answer_and_deletes_the_audio()
    {
        // The server keeps received files in its own folder under Root, apart from the sessions.
        using var server = UploadServers.Start(Path.Combine(Root, "server"));
        var sessions = new SessionStore(_logger, Root);
        var (audio, metadataPath) = UploadServers.WriteSession(sessions, "session-1", 3);
        var queue = new UploadQueue(_logger, Root);
        var jobId = queue.Enqueue("session-1", audio, metadataPath);
        using var worker = new UploadWorker(_logger, queue, new Uploader(_logger, "ffmpeg"), Settings(server.BaseUrl, UploadServers.Token));
        worker.Start();
        // The worker's first scan comes five seconds after it starts.
        Wait.Until(() => queue.GetStats().done == 1 && !File.Exists(audio), 30);

        var folder = Path.GetDirectoryName(audio)!;
        var answer = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "server_response.json"))).RootElement;
        Assert.Equal("session-1", answer.GetProperty("sessionId").GetString());
        Assert.False(File.Exists(Path.Combine(folder, "audio.upload.ogg")));
        var stored = Assert.Single(Directory.GetFiles(Path.Combine(server.Folder, "files")));
        Assert.EndsWith("audio.upload.ogg", stored);
        // The server's reported hash and size must match the file it stored, and the file must
        // start with the Ogg signature "OggS".
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(stored))), answer.GetProperty("sha256").GetString());
        Assert.Equal(new FileInfo(stored).Length, answer.GetProperty("sizeBytes").GetInt64());
        Assert.Equal("OggS", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(stored), 0, 4));
        var metadata = JsonSerializer.Deserialize<SessionMetadata>(File.ReadAllText(metadataPath))!;
        Assert.Equal("opus", metadata.UploadCompressionCodec);
        Assert.Equal("audio.upload.ogg", metadata.UploadedFileName);
        // The compressed file is at most half the WAV's size, which is reported as a ratio.
        Assert.InRange(metadata.UploadCompressionRatio!.Value, 0.001, 0.5);
        // A finished job is no longer due.
        Assert.Empty(queue.GetDueJobs());
        Assert.Contains(jobId, _logger.Lines.Single(x => x.Contains("Upload succeeded")));
    }

    [Fact]
    public async Task A_failed_attempt_resumes_with_the_missing_parts_and_a_forgotten_session_starts_afresh()
    {
        var sessions = new SessionStore(_logger, Root);
        var (audio, metadataPath) = UploadServers.WriteSession(sessions, "session-2", 2);
        var queue = new UploadQueue(_logger, Root);
        queue.Enqueue("session-2", audio, metadataPath);
        // No ffmpeg: the WAV itself goes, in 64 KB parts.
        var uploader = new Uploader(_logger, Path.Combine(Root, "no-ffmpeg")) { PartSizeBytes = 64 * 1024 };
        var total = new FileInfo(audio).Length;
        using var server = UploadServers.Start(Path.Combine(Root, "server"));
        var settings = Settings(server.BaseUrl, UploadServers.Token).Current;

        // The connection drops during the third part.
        await Assert.ThrowsAnyAsync<Exception>(() => uploader.UploadAsync(queue.GetDueJobs().Single(), settings, queue,
            p => { if (p.Phase == UploadPhase.Uploading && p.BytesSent > 2 * 64 * 1024) throw new IOException("connection lost"); }));
        var job = queue.GetDueJobs().Single();
        // The failed attempt leaves the part size and the two finished parts stored on the job as
        // a JSON object keyed by part number.
        Assert.Equal(64 * 1024, job.MultipartPartSizeBytes);
        Assert.Equal(2, JsonSerializer.Deserialize<Dictionary<int, long>>(job.MultipartUploadedPartsJson)!.Count);

        var firstReport = -1L;
        // The first progress report is already 131072 bytes, because the two stored parts count as
        // sent and are not sent again.
        var answer = await uploader.UploadAsync(job, settings, queue, p => { if (p.Phase == UploadPhase.Uploading && firstReport < 0) firstReport = p.BytesSent; });
        Assert.Equal(2 * 64 * 1024, firstReport);
        // Ceiling division. For example, a 200000-byte WAV needs 4 parts of 65536 bytes.
        var parts = (int)((total + 64 * 1024 - 1) / (64 * 1024));
        // Parts 1 and 2 once, part 3 twice (dropped, then resent), the rest once.
        Assert.Equal(parts + 1, server.PartRequests.Count);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(audio))), JsonDocument.Parse(answer).RootElement.GetProperty("sha256").GetString());
        var metadata = JsonSerializer.Deserialize<SessionMetadata>(File.ReadAllText(metadataPath))!;
        Assert.Equal("none", metadata.UploadCompressionCodec);
        Assert.Equal(1.0, metadata.UploadCompressionRatio);

        // A server that lost its sessions: the stored state is dropped, then the upload starts again.
        queue.SaveMultipartState(job.Id, "forgotten", 64 * 1024, "{\"1\":65536}");
        job = queue.GetDueJobs().Single();
        // The unknown session makes the attempt throw, and the job's multipart state is cleared to
        // "" and "{}".
        await Assert.ThrowsAsync<InvalidOperationException>(() => uploader.UploadAsync(job, settings, queue, _ => { }));
        job = queue.GetDueJobs().Single();
        Assert.Equal("", job.MultipartUploadSessionId);
        Assert.Equal("{}", job.MultipartUploadedPartsJson);
        await uploader.UploadAsync(job, settings, queue, _ => { });
        // Every part is sent again from the start, adding parts requests to the earlier parts + 1.
        Assert.Equal(2 * parts + 1, server.PartRequests.Count);
    }

    [Fact]
    public void An_unreachable_server_leaves_jobs_due_and_a_wrong_token_sends_the_job_to_retry()
    {
        using var server = UploadServers.Start(Path.Combine(Root, "server"));
        var offlineRoot = Directory.CreateDirectory(Path.Combine(Root, "offline")).FullName;
        var offlineQueue = new UploadQueue(_logger, offlineRoot);
        // The offline job has no metadata path. Its WAV lives under a separate root with its own
        // queue.
        offlineQueue.Enqueue("offline", UploadServers.WriteSession(new SessionStore(_logger, offlineRoot), "offline", 1).Audio, "");
        var sessions = new SessionStore(_logger, Root);
        var queue = new UploadQueue(_logger, Root);
        var (audio, metadataPath) = UploadServers.WriteSession(sessions, "session-3", 1);
        queue.Enqueue("session-3", audio, metadataPath);
        // FreePort releases the port it found, so nothing should be listening at this address.
        using var offline = new UploadWorker(_logger, offlineQueue, new Uploader(_logger, "ffmpeg"), Settings($"http://127.0.0.1:{UploadServers.FreePort()}", UploadServers.Token));
        using var refused = new UploadWorker(_logger, queue, new Uploader(_logger, "ffmpeg"), Settings(server.BaseUrl, "wrong-token"));
        offline.Start();
        refused.Start();

        // Waits until the offline worker reports the server unreachable and the refused job is in
        // retry.
        Wait.Until(() => offline.IsServerUnreachable && queue.GetStats().retry == 1, 30);

        var due = Assert.Single(offlineQueue.GetDueJobs());
        // An unreachable server does not count as an attempt, so the job stays pending with zero
        // attempts.
        Assert.Equal((0, "pending"), (due.Attempts, due.Status));
        // The refused job is in retry and not returned as due at this point.
        Assert.Empty(queue.GetDueJobs());
        // Reads queue.db directly to see the attempt count and error text the queue recorded.
        using var db = new SqliteConnection($"Data Source={Path.Combine(Root, "queue.db")}");
        db.Open();
        using var read = db.CreateCommand();
        read.CommandText = "SELECT attempts, lastError FROM jobs";
        using var row = read.ExecuteReader();
        Assert.True(row.Read());
        Assert.Equal(1, row.GetInt32(0));
        // The recorded error mentions the server's 401 answer to the wrong token.
        Assert.Contains("401", row.GetString(1));
        // A refused upload keeps the local audio.
        Assert.True(File.Exists(audio));
    }
}
