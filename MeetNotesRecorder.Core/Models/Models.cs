/*
 * Plain data types shared across the app: the live state of both audio sources, output device
 * lists, per-session metadata, user settings, queued upload jobs and upload progress.
 * RecorderService builds a SessionMetadata when a recording starts and rewrites its segment lists
 * as devices change. On stop or cancel it sets the end time, durations, histories and upload
 * status, then passes the metadata to SessionStore.WriteMetadata. Settings decide which microphone
 * it selects and whether system audio is captured.
 */
namespace MeetNotesRecorder.Core.Models;

public sealed record RecordingSources(
    string SessionId,
    AudioSourceInfo Microphone,
    AudioSourceInfo SystemAudio)
{
    /// <summary>
    /// Shown while nothing records: Sources falls back to it whenever capture ends, and each
    /// Track's Info starts as its Microphone entry.
    /// </summary>
    public static RecordingSources Idle { get; } = new(
        SessionId: null,
        Microphone: new AudioSourceInfo("", AudioSourceStatus.Disabled, AudioCaptureKind.None, null, null),
        SystemAudio: new AudioSourceInfo("", AudioSourceStatus.Disabled, AudioCaptureKind.None, null, null));
}

public sealed record AudioOutputDevice(
    string Id,
    string Name,
    string? Detail = null);

public sealed record AudioOutputDevices(
    AudioOutputDevice Default,
    IReadOnlyList<AudioOutputDevice> Active);

public class SessionMetadata
{
    /// <summary>
    /// RecorderService sets 2 for sessions stored as separate segment files placed by offset on one
    /// timeline.
    /// </summary>
    public int AudioTimelineVersion { get; set; }
    /// <summary>
    /// End of the latest segment (offset plus duration) over both sources; 0 when no segment was
    /// kept.
    /// </summary>
    public double TimelineDurationSeconds { get; set; }
    public double MicrophoneOffsetSeconds { get; set; }
    /// <summary>
    /// While recording, the segment still being written is listed with duration 0.
    /// </summary>
    public IReadOnlyList<SystemAudioSegment> MicrophoneSegments { get; set; } = [];
    public IReadOnlyList<AudioSourceChange> MicrophoneHistory { get; set; } = [];
    public string MicrophoneFileName { get; set; } = "";
    public IReadOnlyList<SystemAudioSegment> SystemAudioSegments { get; set; } = [];
    public IReadOnlyList<AudioSourceChange> SystemAudioHistory { get; set; } = [];
    public string SystemAudioFileName { get; set; } = "";
    /// <summary>
    /// True until ffmpeg has mixed the segments into audio.wav; cancelling sets it back to true.
    /// </summary>
    public bool NeedsPostMix { get; set; }
    public DateTime? CancelledAtUtc { get; set; }
    public bool Recovered { get; set; }
    public string SessionId { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public DateTime EndedAt { get; set; }
    /// <summary>
    /// TimelineDurationSeconds rounded to one decimal, e.g. 61.27 becomes 61.3.
    /// </summary>
    public double DurationSeconds { get; set; }
    public string MicDeviceName { get; set; } = "";
    public bool SystemAudioCaptured { get; set; }
    public string FfmpegArgs { get; set; } = "";
    public string OutputFileName { get; set; } = "";
    public string RecordedFileName { get; set; } = "";
    public string UploadedFileName { get; set; } = "";
    /// <summary>
    /// RecorderService moves this through "recording", then to "pending" after the mix or to
    /// "cancelled".
    /// </summary>
    public string UploadStatus { get; set; } = "pending";
    public string UploadCompressionCodec { get; set; } = "none";
    public double? UploadCompressionRatio { get; set; }
}

public class Settings
{
    public const int DefaultHotkeyModifiers = 0x0001 | 0x0002; // Alt+Ctrl
    public const int DefaultHotkeyVirtualKey = 0x52; // R

    public bool RunOnStartup { get; set; }
    public string ApiBaseUrl { get; set; } = "https://api.meeting-backend.example";
    public string BearerToken { get; set; } = "";
    public string MicDeviceId { get; set; } = "";
    public string MicDeviceName { get; set; } = "";
    public bool CaptureSystemAudio { get; set; } = true;
    public string LoopbackDeviceName { get; set; } = "";
    public bool ShowSettingsOnStartup { get; set; } = true;
    public bool HotkeyEnabled { get; set; } = true;
    public int HotkeyModifiers { get; set; } = DefaultHotkeyModifiers;
    public int HotkeyVirtualKey { get; set; } = DefaultHotkeyVirtualKey;
}

public enum AudioCaptureKind { None, DirectShow, WasapiLoopback, WasapiMicrophone }
public enum AudioSourceStatus { Disabled, Starting, Capturing, Unavailable, Failed }
public enum RecordingAudioSource { Microphone, SystemAudio }

public class UploadJob
{
    public string Id { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string MetadataPath { get; set; } = "";
    public string Status { get; set; } = "pending";
    public string LastError { get; set; } = "";
    public int Attempts { get; set; }
    public DateTime NextAttemptAt { get; set; }
    public string MultipartUploadSessionId { get; set; } = "";
    public int MultipartPartSizeBytes { get; set; }
    public string MultipartUploadedPartsJson { get; set; } = "{}";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public enum UploadPhase { Preparing, Compressing, Uploading, Finalizing }

public sealed record UploadProgress(
    string JobId,
    string SessionId,
    UploadPhase Phase,
    long BytesSent,
    long TotalBytes)
{
    /// <summary>
    /// Null when the total is unknown (0 or less); otherwise the sent share is kept within 0..1,
    /// e.g. 250 of 1000 gives 0.25.
    /// </summary>
    public double? Fraction => TotalBytes <= 0 ? null : Math.Clamp((double)BytesSent / TotalBytes, 0, 1);
}
