using MeetNotesRecorder.Core.Models;

namespace MeetNotesRecorder.Core.Services;

/// <summary>
/// A recording that was cancelled or recovered after a crash; it is kept for seven days after it
/// was cancelled.
/// </summary>
public sealed class CancelledRecording(string folder, SessionMetadata metadata)
{
    public static readonly TimeSpan Retention = TimeSpan.FromDays(7);

    public string Folder { get; } = folder;
    public SessionMetadata Metadata { get; } = metadata;
    public DateTime ExpiresAtUtc => (Metadata.CancelledAtUtc ?? Metadata.StartedAt.ToUniversalTime()) + Retention;
    public bool Recovered => Metadata.Recovered;

    /// <summary>
    /// The sources heard, e.g. "Headset Microphone + system audio".
    /// </summary>
    public string Summary =>
        (string.IsNullOrEmpty(Metadata.MicDeviceName) ? "No microphone" : Metadata.MicDeviceName)
        + (Metadata.SystemAudioCaptured ? " + system audio" : "");
}
