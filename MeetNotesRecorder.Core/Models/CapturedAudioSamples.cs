/*
 * One block of captured audio bytes, tagged with its session, source, device, capture kind, NAudio
 * wave format and offset in seconds.
 */
using NAudio.Wave;
namespace MeetNotesRecorder.Core.Models;
public sealed record CapturedAudioSamples(
    string SessionId,
    RecordingAudioSource Source,
    string? DeviceId,
    AudioCaptureKind Kind,
    WaveFormat Format,
    double OffsetSeconds,
    byte[] Buffer,
    int Count);
