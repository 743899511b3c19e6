/*
 * Names an audio source and its status, with a capture kind defaulting to None and an optional
 * device id and detail.
 */
namespace MeetNotesRecorder.Core.Models;
public sealed record AudioSourceInfo(
    string Name,
    AudioSourceStatus Status,
    AudioCaptureKind Kind = AudioCaptureKind.None,
    string? DeviceId = null,
    string? Detail = null);
