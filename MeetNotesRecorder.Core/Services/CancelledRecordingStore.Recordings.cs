using System.Text.Json;
using MeetNotesRecorder.Core.Models;

namespace MeetNotesRecorder.Core.Services;

public sealed partial class CancelledRecordingStore
{
    /// <summary>
    /// Sessions whose metadata says "cancelled", newest first; unreadable folders are skipped.
    /// </summary>
    public IReadOnlyList<CancelledRecording> GetRecordings()
    {
        var recordings = new List<CancelledRecording>();
        if (!Directory.Exists(sessions.SessionsRoot)) return recordings;
        // Session folders sit two levels under the root, so only the root's grandchildren are
        // checked.
        foreach (var folder in Directory.EnumerateDirectories(sessions.SessionsRoot).SelectMany(Directory.EnumerateDirectories))
        {
            var path = SessionStore.GetMetadataFilePath(folder);
            if (!File.Exists(path)) continue;
            // A folder that cannot be read or parsed is logged and skipped, so it cannot hide the
            // others.
            try
            {
                var metadata = JsonSerializer.Deserialize<SessionMetadata>(File.ReadAllText(path));
                if (metadata?.UploadStatus == "cancelled") recordings.Add(new CancelledRecording(folder, metadata));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            { logger.Warn($"Cannot read unsent recording {folder}: {ex.Message}"); }
        }
        // Order comes from StartedAt alone; the cancellation time plays no part.
        return recordings.OrderByDescending(x => x.Metadata.StartedAt).ToList();
    }
}
