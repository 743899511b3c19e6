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

internal interface ISelectedAudioBackend : IAudioCaptureBackend, IDisposable
{
    /// <summary>
    /// Chooses the device by id, keeping its display name alongside.
    /// </summary>
    void Select(string deviceId, string name);
}
