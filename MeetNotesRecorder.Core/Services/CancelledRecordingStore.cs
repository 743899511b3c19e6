/*
 * Manages cancelled recordings kept in session folders. It sends them to the upload queue,
 * prepares their audio for playback, deletes them on request or after expiry, and rebuilds
 * metadata for folders left in the "recording" state. Send and PreparePlayback first reserve a
 * folder in _sending under _gate, then build audio outside the lock, and release the reservation
 * in a finally block. Delete skips reserved folders, so files are not removed while audio is being
 * prepared. RecoverInterrupted repairs each segment file's header and rewrites the metadata as a
 * recovered, cancelled session that still needs post-mixing.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MeetNotesRecorder.Core.Models;

namespace MeetNotesRecorder.Core.Services;

public sealed partial class CancelledRecordingStore
{
    /// <summary>
    /// Matches names such as "mic-0001.rf64.wav", with exactly four digits and any letter case;
    /// every other file in a folder is ignored during recovery.
    /// </summary>
    private static readonly Regex SegmentFile = new(@"^(mic|system)-\d{4}\.rf64\.wav$", RegexOptions.IgnoreCase);
    private readonly SessionStore sessions;
    private readonly UploadQueue queue;
    private readonly IAppLogger logger;
    /// <summary>
    /// Guards _sending and every change to the set of recordings on disk; CleanupExpired re-enters
    /// it through Delete, which works because a thread can re-acquire a lock it already holds.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<string> _sending = new(StringComparer.OrdinalIgnoreCase);

    public CancelledRecordingStore(SessionStore sessions, UploadQueue queue, IAppLogger logger)
    { this.sessions = sessions; this.queue = queue; this.logger = logger; }

    public void Send(string folder, string ffmpegPath, DateTime utcNow)
    {
        // Reserve is outside the try, so when it throws (missing, expired or already reserved) the
        // finally does not remove a reservation that belongs to another caller.
        var recording = Reserve(folder, utcNow);
        try
        {
            // Runs outside the lock so that a slow audio conversion does not block other store
            // operations; the reservation alone keeps Delete away meanwhile.
            var audioPath = EnsureAudio(recording, ffmpegPath);
            lock (_gate)
            {
                // The status change, the metadata write and the enqueue happen under one lock, so
                // other store calls never observe a state halfway between them.
                recording.Metadata.UploadStatus = "pending";
                sessions.WriteMetadata(folder, recording.Metadata, true);
                queue.Enqueue(recording.Metadata.SessionId, audioPath, SessionStore.GetMetadataFilePath(folder));
            }
        }
        finally { lock (_gate) _sending.Remove(folder); }
    }

    public string PreparePlayback(string folder, string ffmpegPath)
    {
        // Passing null skips the expiry check, so playback still works for an expired recording
        // that cleanup has not yet removed.
        var recording = Reserve(folder, null);
        try { return EnsureAudio(recording, ffmpegPath); }
        finally { lock (_gate) _sending.Remove(folder); }
    }

    private CancelledRecording Reserve(string folder, DateTime? utcNow)
    {
        lock (_gate)
        {
            // SingleOrDefault returns null when no entry has this exact folder string and throws
            // when two entries share it.
            var recording = GetRecordings().SingleOrDefault(x => x.Folder == folder) ??
                            throw new InvalidOperationException("This recording is no longer available or has already been queued.");
            if (utcNow.HasValue && recording.ExpiresAtUtc <= utcNow.Value)
                throw new InvalidOperationException("The retention period has expired.");
            // HashSet.Add returns false for a folder that is already present, so the lookup and
            // the reservation happen together under the lock.
            if (!_sending.Add(folder)) throw new InvalidOperationException("This recording is already being prepared.");
            return recording;
        }
    }

    private string EnsureAudio(CancelledRecording recording, string ffmpegPath)
    {
        var path = SessionStore.GetAudioFilePath(recording.Folder);
        // The audio is rebuilt when the metadata asks for a post-mix or when audio.wav is missing
        // or has zero bytes; otherwise the existing file is reused.
        if (recording.Metadata.NeedsPostMix || !File.Exists(path) || new FileInfo(path).Length == 0)
            new RecorderService(logger, sessions).PrepareCancelledAudio(recording, ffmpegPath);
        return path;
    }

    public IReadOnlyList<CancelledRecording> RecoverInterrupted(DateTime utcNow)
    {
        var recovered = new List<CancelledRecording>();
        // With no sessions root there is nothing to scan, and the result is an empty list.
        if (!Directory.Exists(sessions.SessionsRoot)) return recovered;
        lock (_gate)
        {
            // Only folders two levels below the root are examined, one for each child of each
            // top-level folder.
            foreach (var folder in Directory.EnumerateDirectories(sessions.SessionsRoot).SelectMany(Directory.EnumerateDirectories))
            {
                try
                {
                    var restored = RecoverFolder(folder, utcNow);
                    if (restored != null) recovered.Add(restored);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { logger.Warn($"Cannot recover interrupted recording {folder}: {ex.Message}"); }
            }
        }
        return recovered;
    }

    private CancelledRecording? RecoverFolder(string folder, DateTime utcNow)
    {
        var metadataPath = SessionStore.GetMetadataFilePath(folder);
        SessionMetadata? metadata = null;
        if (File.Exists(metadataPath))
        {
            try { metadata = JsonSerializer.Deserialize<SessionMetadata>(File.ReadAllText(metadataPath)); }
            catch (JsonException) { logger.Warn($"Unreadable metadata in {folder}; rebuilding from audio files"); }
            // Only metadata still marked "recording" is recovered; any other status returns null
            // and leaves the folder unchanged.
            if (metadata != null && metadata.UploadStatus != "recording") return null;
        }
        var hasSegments = Directory.EnumerateFiles(folder).Any(x => SegmentFile.IsMatch(Path.GetFileName(x)));
        // A folder with neither metadata nor segment files is left untouched.
        if (metadata == null && !hasSegments) return null;

        // Uses the stored session id when it is non-empty; otherwise the folder name becomes the
        // id.
        var id = metadata?.SessionId is { Length: > 0 } known ? known : Path.GetFileName(folder);
        var mic = RepairSegments(id, folder, "mic", metadata?.MicrophoneSegments);
        var system = RepairSegments(id, folder, "system", metadata?.SystemAudioSegments);
        // Takes the latest end point across both tracks: mic segments ending at 30 s and system
        // segments ending at 42.5 s give 42.5, and no segments gives 0.
        var duration = mic.Concat(system).Select(x => x.OffsetSeconds + x.DurationSeconds).DefaultIfEmpty(0).Max();
        // A folder without usable audio is deleted entirely rather than kept as an empty
        // recording.
        if (duration <= 0)
        {
            logger.Warn($"[{id}] Interrupted recording has no audio; removing {folder}");
            foreach (var file in Directory.EnumerateFiles(folder)) File.Delete(file);
            Directory.Delete(folder);
            return null;
        }

        // Without metadata, a new record takes the folder's creation time as its start time.
        var repaired = metadata ?? new SessionMetadata
        {
            SessionId = id, StartedAt = Directory.GetCreationTime(folder),
            MicrophoneFileName = "mic.wav", SystemAudioFileName = "system-loopback.rf64.wav",
            OutputFileName = "audio.wav", RecordedFileName = "audio.wav", UploadedFileName = "audio.wav"
        };
        repaired.SessionId = id;
        repaired.AudioTimelineVersion = 2;
        repaired.MicrophoneSegments = mic; repaired.SystemAudioSegments = system;
        repaired.TimelineDurationSeconds = duration; repaired.DurationSeconds = Math.Round(duration, 1);
        // The end time is derived from start plus timeline length; a start at 10:00:00 with 42.5 s
        // of audio gives 10:00:42.5.
        repaired.EndedAt = repaired.StartedAt.AddSeconds(duration);
        repaired.MicDeviceName = mic.FirstOrDefault()?.DeviceName ?? repaired.MicDeviceName;
        repaired.SystemAudioCaptured = system.Any(x => x.DurationSeconds > 0);
        // NeedsPostMix makes EnsureAudio call PrepareCancelledAudio the next time this recording
        // is sent or played.
        repaired.NeedsPostMix = true; repaired.Recovered = true;
        repaired.UploadStatus = "cancelled"; repaired.CancelledAtUtc = utcNow;
        sessions.WriteMetadata(folder, repaired, true);
        logger.Info($"[{id}] Recovered interrupted recording ({duration:F1} s) in {folder}");
        return new CancelledRecording(folder, repaired);
    }

    private List<SystemAudioSegment> RepairSegments(string id, string folder, string prefix, IReadOnlyList<SystemAudioSegment>? known)
    {
        // Indexes known segments by file name without regard to case; when a name appears twice,
        // the first entry wins.
        var knownByFile = (known ?? []).GroupBy(x => x.FileName, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        var repaired = new List<SystemAudioSegment>();
        // Sorting by name keeps the four-digit counters in order, so offsets accumulate in
        // sequence.
        foreach (var path in Directory.EnumerateFiles(folder, $"{prefix}-*.rf64.wav").Where(x => SegmentFile.IsMatch(Path.GetFileName(x))).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(path);
            var info = Rf64WaveFileWriter.Repair(path);
            // A segment whose header cannot be repaired is skipped, and the next segment starts
            // where the last repaired one ended, so the timeline has no gap.
            if (info == null) { logger.Warn($"[{id}] Skipping {name}: its header did not survive"); continue; }
            var format = info.Value.Format;
            // Duration is data bytes divided by bytes per second: 1,920,000 bytes at 32,000 B/s
            // (16 kHz, mono, 16-bit) gives 60 s.
            var duration = (double)info.Value.DataBytes / format.AverageBytesPerSecond;
            var offset = repaired.Count == 0 ? 0 : repaired[^1].OffsetSeconds + repaired[^1].DurationSeconds;
            // A known segment keeps its stored fields and takes only the measured duration; an
            // unknown segment gets the computed end-to-end offset and the format read from its
            // header.
            repaired.Add(knownByFile.TryGetValue(name, out var match)
                ? match with { DurationSeconds = duration }
                : new SystemAudioSegment(name, offset, duration, "", "", format.SampleRate, format.Channels, format.BitsPerSample));
        }
        return repaired;
    }

    public void Delete(string folder)
    {
        lock (_gate)
        {
            // A reserved folder makes Delete return silently, with no error.
            if (_sending.Contains(folder)) return;
            var recording = GetRecordings().SingleOrDefault(x => x.Folder == folder);
            if (recording == null) return;
            // metadata.json is removed only after the other files, so it is still on disk if any
            // earlier deletion throws.
            foreach (var file in Directory.EnumerateFiles(folder).Where(x => Path.GetFileName(x) != "metadata.json")) File.Delete(file);
            File.Delete(SessionStore.GetMetadataFilePath(folder));
            Directory.Delete(folder);
        }
    }

    public void CleanupExpired(DateTime utcNow)
    {
        lock (_gate)
        {
            // Each expired recording is deleted under the same lock, so no Send or PreparePlayback
            // reservation can begin partway through the sweep.
            foreach (var recording in GetRecordings().Where(x => x.ExpiresAtUtc <= utcNow))
            {
                try { Delete(recording.Folder); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { logger.Warn($"Retention cleanup will retry {recording.Folder}: {ex.Message}"); }
            }
        }
    }
}
