// STAND-IN for the Windows audio devices (WASAPI through NAudio, WindowsAudioBackend), which exist
// only on Windows. It gives RecorderService a list of devices with a default; each opened input
// delivers a sine tone as 32-bit float stereo packets of 10 ms at 48 kHz, positioned on the
// Stopwatch clock as WASAPI packets are, or nothing while Silent is set (as loopback sends nothing
// while nothing plays). SetDefault changes the default device and raises Changed; FailInputs makes
// the open inputs stop with an error. Compiled into the Core tests; the app itself never uses it.
using System.Diagnostics;
using MeetNotesRecorder.Core.Models;
using MeetNotesRecorder.Core.Services;
using NAudio.Wave;

namespace MeetNotesRecorder.Stubs;

internal sealed class StandInAudioBackend : ISelectedAudioBackend
{
    private const int SampleRate = 48_000;
    private const int PacketFrames = 480;
    private readonly IReadOnlyList<AudioOutputDevice> _devices;
    /// <summary>Only a microphone backend applies the chosen device, as WindowsAudioBackend does.</summary>
    private readonly MicrophoneSelection? _selection;
    private readonly List<Input> _inputs = new();
    private AudioOutputDevice? _default;

    public event Action? Changed;

    public StandInAudioBackend(bool microphone, double toneHz, params AudioOutputDevice[] devices)
    {
        _devices = devices;
        _default = devices.FirstOrDefault();
        _selection = microphone ? new MicrophoneSelection() : null;
        ToneHz = toneHz;
    }

    public double ToneHz { get; }
    public volatile bool Silent;
    public int OpenCount { get; private set; }

    public void Select(string deviceId, string name) => _selection?.Select(deviceId, name);

    public AudioOutputDevice? GetDefault() =>
        _selection != null ? _selection.Resolve(_devices, _default, Environment.TickCount64) : _default;

    public IAudioCaptureInput Open(AudioOutputDevice device)
    {
        if (_devices.All(d => d.Id != device.Id)) throw new InvalidOperationException($"No device {device.Id}");
        var input = new Input(this);
        lock (_inputs) _inputs.Add(input);
        OpenCount++;
        return input;
    }

    public void ReportFailure(string id) => _selection?.ReportFailure(id, Environment.TickCount64);

    public void SetDefault(string id)
    {
        _default = _devices.Single(d => d.Id == id);
        Changed?.Invoke();
    }

    public void FailInputs(string message)
    {
        lock (_inputs) foreach (var input in _inputs) input.Failure = new IOException(message);
    }

    public void Dispose() { }

    private sealed class Input(StandInAudioBackend backend) : IPositionedAudioInput
    {
        private Thread? _thread;
        private volatile bool _stop;
        public volatile Exception? Failure;

        public WaveFormat Format { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2);
        public event Action<byte[], int> Data { add { } remove { } }
        public event Action<byte[], int, double>? PositionedData;
        public event Action<Exception?>? Stopped;

        public void Start()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "Stand-in audio capture" };
            _thread.Start();
        }

        /// <summary>Sends each packet once its 10 ms have passed, positioned at its start.</summary>
        private void Run()
        {
            var start = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            var buffer = new byte[PacketFrames * Format.BlockAlign];
            long frames = 0;
            while (!_stop && Failure == null)
            {
                var due = (long)(((double)Stopwatch.GetTimestamp() / Stopwatch.Frequency - start) * SampleRate);
                for (; frames + PacketFrames <= due; frames += PacketFrames)
                {
                    if (backend.Silent) continue;
                    for (var i = 0; i < PacketFrames; i++)
                    {
                        var sample = (float)(0.5 * Math.Sin(2 * Math.PI * backend.ToneHz * (frames + i) / SampleRate));
                        BitConverter.TryWriteBytes(buffer.AsSpan(i * 8), sample);
                        BitConverter.TryWriteBytes(buffer.AsSpan(i * 8 + 4), sample);
                    }
                    PositionedData?.Invoke(buffer, buffer.Length, start + (double)frames / SampleRate);
                }
                Thread.Sleep(5);
            }
            Stopped?.Invoke(Failure);
        }

        public void Dispose()
        {
            _stop = true;
            _thread?.Join();
        }
    }
}
