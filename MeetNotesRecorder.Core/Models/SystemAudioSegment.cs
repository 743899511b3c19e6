/*
 * Describes one audio file by name, with its offset, duration, source device and PCM format
 * fields.
 */
namespace MeetNotesRecorder.Core.Models;

public sealed record SystemAudioSegment(
    string FileName,
    double OffsetSeconds,
    double DurationSeconds,
    string DeviceId,
    string DeviceName,
    int SampleRate,
    int Channels,
    int BitsPerSample);
