/*
 * Wraps NAudio's Core Audio API to pick and open a Windows audio endpoint, either a microphone or
 * an output device captured through loopback, chosen by a constructor flag. The instance registers
 * itself for endpoint notifications and raises Changed when devices or the multimedia default for
 * its direction change. GetDefault resolves a device, Open turns it into an Input, and a failed
 * open is fed back to the microphone selection. Input runs a background thread that drains WASAPI
 * packets and raises PositionedData with a reused buffer, byte count and time in seconds, then
 * raises Stopped with the ending exception or null.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MeetNotesRecorder.Core.Models;

namespace MeetNotesRecorder.Core.Services;

internal sealed class WindowsAudioBackend : ISelectedAudioBackend, IDisposable, IMMNotificationClient
{
    private readonly MMDeviceEnumerator _enumerator = new();
    /// <summary>
    /// True means capture endpoints captured directly; false means render endpoints captured
    /// through loopback.
    /// </summary>
    private readonly bool _microphone;
    private readonly MicrophoneSelection _selection = new();
    /// <summary>
    /// Set only when registration succeeded, so Dispose unregisters only then.
    /// </summary>
    private bool _registered;
    public event Action? Changed;
    public WindowsAudioBackend(IAppLogger logger, bool microphone = false)
    {
        _microphone = microphone;
        try
        {
            // Turns a failing HRESULT into an exception so it is handled by the same catch as
            // thrown errors.
            Marshal.ThrowExceptionForHR(_enumerator.RegisterEndpointNotificationCallback(this));
            _registered = true;
        }
        catch (Exception ex)
        {
            logger.Warn("Audio notifications unavailable; using polling: " + ex.Message);
        }
    }
    public void Select(string deviceId, string name) => _selection.Select(deviceId, name);
    public AudioOutputDevice? GetDefault()
    {
        var flow = _microphone ? DataFlow.Capture : DataFlow.Render;
        var candidates = new List<AudioOutputDevice>();
        // Only the microphone path lists active endpoints; for output the list stays empty and
        // unused.
        if (_microphone)
            foreach (var d in _enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
                using (d) candidates.Add(new(d.ID, d.FriendlyName));
        AudioOutputDevice? system = null;
        // Checking first means a machine with no default endpoint leaves system null.
        if (_enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia))
            using (var device = _enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia))
                system = new AudioOutputDevice(device.ID, device.FriendlyName);
        return _microphone ? _selection.Resolve(candidates, system, Environment.TickCount64) : system;
    }
    public IAudioCaptureInput Open(AudioOutputDevice device)
    {
        try { return new Input(_enumerator.GetDevice(device.Id), !_microphone); }
        catch { ReportFailure(device.Id); throw; }
    }
    public void ReportFailure(string id) => _selection.ReportFailure(id, Environment.TickCount64);
    public void OnDeviceStateChanged(string deviceId, DeviceState newState) => Changed?.Invoke();
    public void OnDeviceAdded(string deviceId) => Changed?.Invoke();
    public void OnDeviceRemoved(string deviceId) => Changed?.Invoke();
    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        // Only multimedia-role default changes for this direction count.
        if (flow == (_microphone ? DataFlow.Capture : DataFlow.Render) && role == Role.Multimedia) Changed?.Invoke();
    }
    public void OnPropertyValueChanged(string deviceId, PropertyKey key) => Changed?.Invoke();
    public void Dispose()
    {
        try { if (_registered) _enumerator.UnregisterEndpointNotificationCallback(this); }
        finally { _enumerator.Dispose(); }
    }
    private sealed class Input : IPositionedAudioInput
    {
        public WaveFormat Format { get; }
        /// <summary>
        /// Handlers are discarded, so audio arrives only through PositionedData.
        /// </summary>
        public event Action<byte[], int>? Data { add { } remove { } }
        public event Action<byte[], int, double>? PositionedData;
        public event Action<Exception?>? Stopped;
        private readonly MMDevice _device;
        private readonly AudioClient _client;
        private readonly bool _loopback;
        /// <summary>
        /// Set by the capture thread on success or failure, so Start can stop waiting.
        /// </summary>
        private readonly ManualResetEventSlim _started = new();
        private Thread? _thread;
        /// <summary>
        /// Volatile so the capture loop sees the stop request from Dispose.
        /// </summary>
        private volatile bool _stop;
        private Exception? _startupError;

        public Input(MMDevice device, bool loopback)
        {
            _device = device;
            _loopback = loopback;
            // On failure the constructor cannot finish, so the client, if created, and the device
            // are disposed here.
            try { _client = device.AudioClient; Format = _client.MixFormat; }
            catch { _client?.Dispose(); device.Dispose(); throw; }
        }
        public void Start()
        {
            _thread = new(Run) { IsBackground = true, Name = "Audio packet capture" };
            _thread.Start();
            if (!_started.Wait(5000)) throw new TimeoutException("WASAPI startup timed out.");
            if (_startupError != null) throw new InvalidOperationException("WASAPI startup failed.", _startupError);
        }
        private void Run()
        {
            Exception? failure = null;
            bool started = false;
            try
            {
                // Shared mode with the mix format; 1,000,000 is in 100 ns units, requesting a 100
                // ms buffer.
                _client.Initialize(AudioClientShareMode.Shared,
                    _loopback ? AudioClientStreamFlags.Loopback : AudioClientStreamFlags.None,
                    1_000_000, 0, Format, Guid.Empty);
                var capture = _client.AudioCaptureClient;
                var buffer = new byte[_client.BufferSize * Format.BlockAlign];
                _client.Start();
                // Marks that Stop is needed in finally and that later errors are not startup
                // errors.
                started = true;
                _started.Set();
                while (!_stop)
                {
                    // Drains every pending packet, then sleeps 5 ms before polling again.
                    while (!_stop && capture.GetNextPacketSize() > 0)
                    {
                        var data = capture.GetBuffer(out var frames, out var flags, out _, out var position);
                        try
                        {
                            // Overflow throws instead of wrapping; for example, 480 frames of
                            // stereo 32-bit float are 480 × 8 = 3840 bytes.
                            int bytes = checked(frames * Format.BlockAlign);
                            if (buffer.Length < bytes) buffer = new byte[bytes];
                            // A silent packet's data is ignored; 8-bit PCM is unsigned, so its
                            // silence is 128 rather than 0.
                            if ((flags & AudioClientBufferFlags.Silent) != 0)
                            {
                                Array.Clear(buffer, 0, bytes);
                                if (Format.Encoding == WaveFormatEncoding.Pcm && Format.BitsPerSample == 8)
                                    Array.Fill(buffer, (byte)128, 0, bytes);
                            }
                            else Marshal.Copy(data, buffer, 0, bytes);
                            // Uses the packet's timestamp, which is in 100 ns units, when it is
                            // valid. Otherwise it takes the current Stopwatch time minus the
                            // packet length; for example, 480 frames at 48000 Hz subtract 0.01 s.
                            double offset = (flags & AudioClientBufferFlags.TimestampError) == 0 && position > 0
                                ? position / 10_000_000.0
                                : (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency - (double)frames / Format.SampleRate;
                            // The same buffer is overwritten by later packets, and only the first
                            // bytes are valid.
                            PositionedData?.Invoke(buffer, bytes, offset);
                        }
                        finally { capture.ReleaseBuffer(frames); }
                    }
                    Thread.Sleep(5);
                }
            }
            catch (Exception ex) { failure = ex; if (!started) _startupError = ex; }
            finally
            {
                // Signalled again so Start does not wait out its timeout when Initialize fails.
                _started.Set();
                // A Stop error is reported only when nothing failed earlier; Stopped gets null
                // after a clean stop.
                if (started) try { _client.Stop(); } catch (Exception ex) { failure ??= ex; }
                Stopped?.Invoke(failure);
            }
        }
        public void Dispose()
        {
            // The thread is joined before the client is disposed, so the loop never uses a
            // disposed client.
            _stop = true;
            _thread?.Join();
            try { _client.Dispose(); }
            finally { _device.Dispose(); _started.Dispose(); }
        }
    }
}
