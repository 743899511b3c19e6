using System.Text.Json;
using MeetNotesRecorder.Core.Models;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace MeetNotesRecorder.Core.Services;

/// <summary>
/// Raw capture source; Data carries a buffer and the count of valid bytes in it, and Stopped
/// carries the exception when capture ended on an error.
/// </summary>
internal interface IAudioCaptureInput : IDisposable
{
    WaveFormat Format { get; }
    event Action<byte[], int> Data;
    event Action<Exception?> Stopped;
    void Start();
}

internal interface IPositionedAudioInput : IAudioCaptureInput
{
    /// <summary>
    /// Adds the position of each buffer on the capture timeline.
    /// </summary>
    event Action<byte[], int, double> PositionedData;
}

/// <summary>
/// One direction of audio devices: which device is the default now, opening it, and Changed when
/// the devices change.
/// </summary>
internal interface IAudioCaptureBackend
{
    event Action? Changed;
    AudioOutputDevice? GetDefault();
    IAudioCaptureInput Open(AudioOutputDevice device);
    /// <summary>
    /// Marks a device that failed, so the next GetDefault avoids it for a while.
    /// </summary>
    void ReportFailure(string id);
}

internal interface ISelectedAudioBackend : IAudioCaptureBackend, IDisposable
{
    /// <summary>
    /// Chooses the device by id, keeping its display name alongside.
    /// </summary>
    void Select(string deviceId, string name);
}

public sealed class RecorderService
{
    public RecorderService(IAppLogger logger, SessionStore sessions) { }
    public event Action<Exception>? RecordingError;
    public event Action<string, string>? RecordingStopped;
    public event Action<CapturedAudioSamples>? SamplesAvailable;
    public RecordingSources Sources => RecordingSources.Idle;
    public bool IsRecording => false;
    public DateTime StartedAt => throw new NotImplementedException();
    public TimeSpan Elapsed => throw new NotImplementedException();
    public void StartRecording(Settings settings, string ffmpegPath) => throw new NotImplementedException();
    public Task StopRecordingAsync() => throw new NotImplementedException();
    public void CancelRecording() => throw new NotImplementedException();
    public Task UpdateAudioSettingsAsync(Settings settings) => throw new NotImplementedException();
    public void PrepareCancelledAudio(CancelledRecording recording, string ffmpegPath) => throw new NotImplementedException();
}
