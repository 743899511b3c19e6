/*
 * Checks that session folders marked "cancelled" are listed with an expiry seven days after their
 * cancellation time, and that they go away either when deleted or once expired. Each test builds a
 * SessionStore and a CancelledRecordingStore on the test's temporary Root. It writes session
 * folders holding a 16-byte microphone segment and metadata, then compares the store's listing and
 * the folders left on disk.
 */
using MeetNotesRecorder.Core.Models;
using MeetNotesRecorder.Core.Services;

namespace MeetNotesRecorder.Core.Tests;

public class CancelledRecordingStoreTests : TempFolderTest
{
    private readonly ListLogger _logger = new();

    /// <summary>
    /// Both stores use the same Root, so the cancelled-recording store sees every folder the
    /// SessionStore creates.
    /// </summary>
    private (SessionStore Sessions, CancelledRecordingStore Store) CreateStores()
    {
        var sessions = new SessionStore(_logger, Root);
        return (sessions, new CancelledRecordingStore(sessions, new UploadQueue(_logger, Root), _logger));
    }

    /// <summary>
    /// The status and cancellation time are the only inputs that decide whether a folder is listed.
    /// The device name becomes the listing's summary.
    /// </summary>
    private static string WriteSession(SessionStore sessions, string id, DateTime startedAt, string status, DateTime? cancelledAtUtc)
    {
        var folder = sessions.CreateSessionFolder(id, startedAt);
        File.WriteAllBytes(Path.Combine(folder, "mic-0001.rf64.wav"), new byte[16]);
        sessions.WriteMetadata(folder, new SessionMetadata
        {
            SessionId = id, StartedAt = startedAt, DurationSeconds = 42, MicDeviceName = "Headset",
            UploadStatus = status, CancelledAtUtc = cancelledAtUtc
        }, false);
        return folder;
    }

    [Fact]
    public void A_cancelled_session_is_listed_with_its_expiry_and_can_be_deleted()
    {
        var (sessions, store) = CreateStores();
        var cancelledAt = new DateTime(2026, 12, 1, 9, 30, 0, DateTimeKind.Utc);
        var older = WriteSession(sessions, "older", new DateTime(2026, 11, 30, 9, 0, 0), "cancelled", cancelledAt);
        var newer = WriteSession(sessions, "newer", new DateTime(2026, 12, 1, 9, 0, 0), "cancelled", cancelledAt);
        // Status "pending" with no cancellation time, so this folder must be left out of the
        // listing.
        WriteSession(sessions, "sent", new DateTime(2026, 12, 1, 10, 0, 0), "pending", null);

        var listed = store.GetRecordings();

        // Newest start first: "newer" (1 Dec) comes before "older" (30 Nov), even though both
        // share the same cancellation time.
        Assert.Equal(new[] { newer, older }, listed.Select(x => x.Folder));
        // Expiry is CancelledAtUtc plus seven days: 1 Dec 09:30 UTC gives 8 Dec 09:30 UTC.
        Assert.Equal(cancelledAt.AddDays(7), listed[0].ExpiresAtUtc);
        Assert.Equal("Headset", listed[0].Summary);

        store.Delete(newer);

        Assert.False(Directory.Exists(newer));
        Assert.Equal(new[] { older }, store.GetRecordings().Select(x => x.Folder));
    }

    [Fact]
    public void CleanupExpired_removes_only_expired_recordings()
    {
        var (sessions, store) = CreateStores();
        var now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
        // Cancelled 7 days and 1 minute before now, so it expired one minute ago. "kept" was
        // cancelled 6 days ago and still has a day left.
        var expired = WriteSession(sessions, "expired", now.AddDays(-8), "cancelled", now.AddDays(-7).AddMinutes(-1));
        var kept = WriteSession(sessions, "kept", now.AddDays(-6), "cancelled", now.AddDays(-6));

        store.CleanupExpired(now);

        Assert.False(Directory.Exists(expired));
        Assert.True(Directory.Exists(kept));
    }
}
