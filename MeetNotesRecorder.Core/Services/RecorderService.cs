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

/// <summary>
/// Records the microphone and, when enabled, system audio into segment files on one session
/// timeline, follows device changes while recording, and mixes the segments into audio.wav with
/// ffmpeg.
/// </summary>
public sealed class RecorderService
{
    private readonly IAppLogger _logger;
    private readonly SessionStore _sessions;
    private readonly Func<ISelectedAudioBackend> _microphoneBackend;
    private readonly Func<ISelectedAudioBackend> _systemBackend;
    /// <summary>
    /// Serialises start, stop, cancel, settings and device changes; capture threads never take it,
    /// so an input can be disposed (which joins its thread) while it is held.
    /// </summary>
    private readonly object _control = new();
    private Session? _session;
    private volatile RecordingSources _sources = RecordingSources.Idle;

    public event Action<Exception>? RecordingError;
    public event Action<string, string>? RecordingStopped;
    public event Action<CapturedAudioSamples>? SamplesAvailable;

    public RecorderService(IAppLogger logger, SessionStore sessions)
        : this(logger, sessions, () => new WindowsAudioBackend(logger, microphone: true), () => new WindowsAudioBackend(logger))
    {
    }

    /// <summary>The backends are made only when a recording starts.</summary>
    internal RecorderService(IAppLogger logger, SessionStore sessions, Func<ISelectedAudioBackend> microphoneBackend, Func<ISelectedAudioBackend> systemBackend)
    {
        _logger = logger;
        _sessions = sessions;
        _microphoneBackend = microphoneBackend;
        _systemBackend = systemBackend;
    }

    public RecordingSources Sources => _sources;
    public bool IsRecording => _session != null;
    /// <summary>Local start time of the current recording.</summary>
    public DateTime StartedAt => _session?.Metadata.StartedAt ?? default;
    public TimeSpan Elapsed => _session is { } session ? TimeSpan.FromSeconds(session.Now) : TimeSpan.Zero;

    public void StartRecording(Settings settings, string ffmpegPath)
    {
        lock (_control)
        {
            if (_session != null) return;
            Session? session = null;
            try
            {
                var id = Guid.NewGuid().ToString("N")[..12];
                var startedAt = DateTime.Now;
                var folder = _sessions.CreateSessionFolder(id, startedAt);
                session = new Session(id, folder, new SessionMetadata
                {
                    SessionId = id, StartedAt = startedAt, AudioTimelineVersion = 2, NeedsPostMix = true,
                    OutputFileName = "audio.wav", RecordedFileName = "audio.wav", UploadStatus = "recording"
                }) { FfmpegPath = ffmpegPath };
                // Written at once, so a crash leaves a folder that recovery recognises.
                _sessions.WriteMetadata(folder, session.Metadata, false);
                _session = session;
                var microphone = _microphoneBackend();
                microphone.Select(settings.MicDeviceId, settings.MicDeviceName);
                StartTrack(session, session.Microphone, microphone);
                ApplySystemAudio(session, settings.CaptureSystemAudio);
                _logger.Info($"[{id}] Recording started in {folder}");
            }
            catch (Exception ex)
            {
                _logger.Error("Cannot start recording", ex);
                if (session != null)
                {
                    EndCapture(session);
                    try { Directory.Delete(session.Folder, recursive: true); }
                    catch (Exception cleanupEx) when (cleanupEx is IOException or UnauthorizedAccessException)
                    { _logger.Warn($"Cannot remove {session.Folder}: {cleanupEx.Message}"); }
                }
                RecordingError?.Invoke(ex);
            }
        }
    }

    /// <summary>
    /// Stops capture before it returns; the task mixes the segments into audio.wav, marks the
    /// session "pending" and raises RecordingStopped. Until then the metadata still says
    /// "recording", so a mix cut off by a crash is recovered at the next start.
    /// </summary>
    public Task StopRecordingAsync()
    {
        Session? session;
        lock (_control)
        {
            session = _session;
            if (session == null) return Task.CompletedTask;
            EndCapture(session);
            _sessions.WriteMetadata(session.Folder, session.Metadata, true);
        }
        return Task.Run(() =>
        {
            try
            {
                var metadata = session.Metadata;
                var audioPath = Mix(session.Folder, metadata, session.FfmpegPath);
                metadata.NeedsPostMix = false;
                metadata.UploadStatus = "pending";
                _sessions.WriteMetadata(session.Folder, metadata, true);
                _logger.Info($"[{session.Id}] Recording stopped; audio prepared at {audioPath}");
                RecordingStopped?.Invoke(session.Id, audioPath);
            }
            catch (Exception ex)
            {
                _logger.Error($"[{session.Id}] Cannot prepare the recording's audio", ex);
                RecordingError?.Invoke(ex);
                throw;
            }
        });
    }

    /// <summary>Stops capture and keeps the segments unmixed, listed under Unsent.</summary>
    public void CancelRecording()
    {
        lock (_control)
        {
            if (_session is not { } session) return;
            EndCapture(session);
            session.Metadata.UploadStatus = "cancelled";
            session.Metadata.CancelledAtUtc = DateTime.UtcNow;
            session.Metadata.NeedsPostMix = true;
            _sessions.WriteMetadata(session.Folder, session.Metadata, true);
            _logger.Info($"[{session.Id}] Recording cancelled");
        }
    }

    /// <summary>Applies the microphone choice and system audio on or off to the running recording.</summary>
    public Task UpdateAudioSettingsAsync(Settings settings) => Task.Run(() =>
    {
        lock (_control)
        {
            if (_session is not { } session) return;
            session.Microphone.Backend?.Select(settings.MicDeviceId, settings.MicDeviceName);
            Follow(session, session.Microphone, null);
            ApplySystemAudio(session, settings.CaptureSystemAudio);
        }
    });

    /// <summary>Mixes a cancelled or recovered recording; the caller writes its metadata.</summary>
    public void PrepareCancelledAudio(CancelledRecording recording, string ffmpegPath)
    {
        Mix(recording.Folder, recording.Metadata, ffmpegPath);
        recording.Metadata.NeedsPostMix = false;
    }

    private void ApplySystemAudio(Session session, bool enabled)
    {
        var track = session.SystemAudio;
        if (enabled && track.Backend == null) StartTrack(session, track, _systemBackend());
        else if (!enabled && (track.Backend != null || track.History.Count == 0))
        {
            CloseTrack(track);
            SetSource(session, track, new AudioSourceInfo("", AudioSourceStatus.Disabled));
        }
    }

    /// <summary>Gives the track its backend, follows the backend's changes and opens its device.</summary>
    private void StartTrack(Session session, Track track, ISelectedAudioBackend backend)
    {
        track.Backend = backend;
        backend.Changed += () => Task.Run(() => Follow(session, track, null));
        OpenDevice(session, track, backend.GetDefault());
    }

    /// <summary>
    /// Moves a track to the device its backend now gives, in a new segment, when that device
    /// differs or the input stopped. An input that stopped on an error is reported as failed first.
    /// </summary>
    private void Follow(Session session, Track track, IAudioCaptureInput? stopped, Exception? error = null)
    {
        lock (_control)
        {
            if (_session != session || track.Backend is not { } backend) return;
            if (stopped != null)
            {
                if (track.Input != stopped) return;
                _logger.Warn($"[{session.Id}] {track.Prefix} capture stopped: {error?.Message ?? "device gone"}");
                if (error != null && track.Device != null) backend.ReportFailure(track.Device.Id);
            }
            var device = backend.GetDefault();
            // Nothing to do while the same device captures, or while there is still no device.
            if (stopped == null && device?.Id == track.Device?.Id && (track.Input != null || device == null)) return;
            CloseSegment(track);
            OpenDevice(session, track, device);
        }
    }

    private void OpenDevice(Session session, Track track, AudioOutputDevice? device)
    {
        if (device == null)
        {
            track.Device = null;
            SetSource(session, track, new AudioSourceInfo("", AudioSourceStatus.Unavailable, track.Kind, null, "No device available"));
            return;
        }
        SetSource(session, track, new AudioSourceInfo(device.Name, AudioSourceStatus.Starting, track.Kind, device.Id, device.Detail));
        IAudioCaptureInput? input = null;
        var path = Path.Combine(session.Folder, $"{track.Prefix}-{track.NextIndex:D4}.rf64.wav");
        try
        {
            input = track.Backend!.Open(device);
            var writer = new Rf64WaveFileWriter(path, input.Format);
            lock (track.WriteLock)
            {
                (track.Input, track.Writer, track.Device, track.SegmentPath) = (input, writer, device, path);
                track.SegmentOffset = session.Now;
                track.NextIndex++;
            }
            // Named at once, so that recovery after a crash keeps its offset and device.
            WriteSegments(session);
            var opened = input;
            if (input is IPositionedAudioInput positioned)
                positioned.PositionedData += (buffer, count, position) => OnData(session, track, opened, buffer, count, position);
            else input.Data += (buffer, count) => OnData(session, track, opened, buffer, count, null);
            // Stopped is raised on the capture thread, which must not wait for its own disposal.
            input.Stopped += error => Task.Run(() => Follow(session, track, opened, error));
            input.Start();
            SetSource(session, track, new AudioSourceInfo(device.Name, AudioSourceStatus.Capturing, track.Kind, device.Id, device.Detail));
        }
        catch (Exception ex)
        {
            _logger.Error($"[{session.Id}] Cannot capture {track.Prefix} from {device.Name}", ex);
            track.Backend!.ReportFailure(device.Id);
            if (track.Input == input && input != null) CloseSegment(track);
            else input?.Dispose();
            SetSource(session, track, new AudioSourceInfo(device.Name, AudioSourceStatus.Failed, track.Kind, device.Id, ex.Message));
        }
    }

    /// <summary>
    /// Writes a buffer at its place in the segment: a packet that arrives later than the audio
    /// written so far (loopback sends nothing while nothing plays) is preceded by silence.
    /// </summary>
    private void OnData(Session session, Track track, IAudioCaptureInput input, byte[] buffer, int count, double? position)
    {
        double offset;
        string? deviceId;
        lock (track.WriteLock)
        {
            if (track.Input != input || track.Writer is not { } writer) return;
            deviceId = track.Device?.Id;
            var format = writer.Format;
            if (position is { } at)
            {
                var expected = (long)((at - session.StartSeconds - track.SegmentOffset) * format.AverageBytesPerSecond);
                var gap = expected - expected % format.BlockAlign - writer.DataBytes;
                // Gaps under 50 ms are clock jitter, not missing audio.
                if (gap > format.AverageBytesPerSecond / 20) writer.WriteSilence(gap);
            }
            offset = track.SegmentOffset + (double)writer.DataBytes / format.AverageBytesPerSecond;
            writer.Write(buffer, 0, count);
        }
        SamplesAvailable?.Invoke(new CapturedAudioSamples(session.Id, track.Source, deviceId, track.Kind, input.Format, offset, buffer, count));
    }

    /// <summary>Stops the track's input and closes its segment, keeping it in the session.</summary>
    private static void CloseSegment(Track track)
    {
        IAudioCaptureInput? input;
        lock (track.WriteLock) (input, track.Input) = (track.Input, null);
        // Outside the write lock: disposing joins the capture thread, which may be waiting for it.
        input?.Dispose();
        lock (track.WriteLock)
        {
            if (track.Writer is not { } writer) return;
            writer.Dispose();
            track.Segments.Add(Segment(track, writer, (double)writer.DataBytes / writer.Format.AverageBytesPerSecond));
            track.Writer = null;
        }
    }

    private static SystemAudioSegment Segment(Track track, Rf64WaveFileWriter writer, double duration) =>
        new(Path.GetFileName(track.SegmentPath!), track.SegmentOffset, duration, track.Device!.Id, track.Device.Name,
            writer.Format.SampleRate, writer.Format.Channels, writer.Format.BitsPerSample);

    /// <summary>
    /// Rewrites the "recording" metadata with each track's closed segments and the one it writes,
    /// whose duration stays 0 until it closes (recovery measures it).
    /// </summary>
    private void WriteSegments(Session session)
    {
        IEnumerable<SystemAudioSegment> Open(Track track) => track.Writer is { } writer ? [Segment(track, writer, 0)] : [];
        session.Metadata.MicrophoneSegments = [.. session.Microphone.Segments, .. Open(session.Microphone)];
        session.Metadata.SystemAudioSegments = [.. session.SystemAudio.Segments, .. Open(session.SystemAudio)];
        _sessions.WriteMetadata(session.Folder, session.Metadata, true);
    }

    private static void CloseTrack(Track track)
    {
        CloseSegment(track);
        track.Backend?.Dispose();
        track.Backend = null;
    }

    private void SetSource(Session session, Track track, AudioSourceInfo info)
    {
        track.Info = info;
        track.History.Add(new AudioSourceChange(session.Now, info));
        if (_session == session) _sources = new RecordingSources(session.Id, session.Microphone.Info, session.SystemAudio.Info);
    }

    /// <summary>Stops both sources and finishes the metadata; the session is no longer current.</summary>
    private void EndCapture(Session session)
    {
        _session = null;
        _sources = RecordingSources.Idle;
        CloseTrack(session.Microphone);
        CloseTrack(session.SystemAudio);
        var metadata = session.Metadata;
        var segments = session.Microphone.Segments.Concat(session.SystemAudio.Segments).ToList();
        var duration = segments.Select(x => x.OffsetSeconds + x.DurationSeconds).DefaultIfEmpty(0).Max();
        metadata.EndedAt = metadata.StartedAt.AddSeconds(session.Now);
        metadata.TimelineDurationSeconds = duration;
        metadata.DurationSeconds = Math.Round(duration, 1);
        metadata.MicrophoneSegments = session.Microphone.Segments;
        metadata.SystemAudioSegments = session.SystemAudio.Segments;
        metadata.MicrophoneHistory = session.Microphone.History;
        metadata.SystemAudioHistory = session.SystemAudio.History;
        metadata.MicDeviceName = session.Microphone.Segments.FirstOrDefault()?.DeviceName ?? "";
        metadata.SystemAudioCaptured = session.SystemAudio.Segments.Any(x => x.DurationSeconds > 0);
    }

    /// <summary>
    /// Mixes every segment with audio at its offset into audio.wav, through audio.preparing.wav so
    /// that a half-written mix is never taken for the result; records the ffmpeg arguments.
    /// </summary>
    private string Mix(string folder, SessionMetadata metadata, string ffmpegPath)
    {
        var inputs = metadata.MicrophoneSegments.Concat(metadata.SystemAudioSegments)
            .Where(x => x.DurationSeconds > 0 && File.Exists(Path.Combine(folder, x.FileName))).ToList();
        if (inputs.Count == 0) throw new InvalidOperationException("The recording holds no audio.");
        var preparing = Path.Combine(folder, "audio.preparing.wav");
        var audioPath = SessionStore.GetAudioFilePath(folder);
        var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error" };
        foreach (var input in inputs) args.AddRange(["-i", Path.Combine(folder, input.FileName)]);
        var filters = inputs.Select((x, i) =>
            $"[{i}:a]aformat=sample_fmts=fltp:sample_rates=48000:channel_layouts=stereo,adelay=delays={Math.Round(x.OffsetSeconds * 1000):0}:all=1[a{i}]");
        var mix = string.Concat(inputs.Select((_, i) => $"[a{i}]")) + $"amix=inputs={inputs.Count}:duration=longest:normalize=0[out]";
        args.AddRange(["-filter_complex", string.Join(";", filters.Append(mix)), "-map", "[out]", "-c:a", "pcm_s16le", preparing]);
        RunFfmpeg(ffmpegPath, args);
        File.Move(preparing, audioPath, overwrite: true);
        metadata.FfmpegArgs = string.Join(" ", args.Select(x => x.Contains(' ') ? $"\"{x}\"" : x));
        return audioPath;
    }

    internal static void RunFfmpeg(string ffmpegPath, IEnumerable<string> args)
    {
        var info = new System.Diagnostics.ProcessStartInfo(ffmpegPath) { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = System.Diagnostics.Process.Start(info)!;
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"ffmpeg failed ({process.ExitCode}): {errors.Trim()}");
    }

    private sealed class Session(string id, string folder, SessionMetadata metadata)
    {
        public string Id { get; } = id;
        public string Folder { get; } = folder;
        public SessionMetadata Metadata { get; } = metadata;
        public string FfmpegPath { get; set; } = "";
        /// <summary>The session's start on the Stopwatch clock that packet positions use.</summary>
        public double StartSeconds { get; } = Seconds();
        public double Now => Seconds() - StartSeconds;
        public Track Microphone { get; } = new(RecordingAudioSource.Microphone, "mic", AudioCaptureKind.WasapiMicrophone);
        public Track SystemAudio { get; } = new(RecordingAudioSource.SystemAudio, "system", AudioCaptureKind.WasapiLoopback);
        private static double Seconds() => (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;
    }

    /// <summary>One source: its backend, the input and segment being written, and what it wrote.</summary>
    private sealed class Track(RecordingAudioSource source, string prefix, AudioCaptureKind kind)
    {
        public RecordingAudioSource Source { get; } = source;
        public string Prefix { get; } = prefix;
        public AudioCaptureKind Kind { get; } = kind;
        public object WriteLock { get; } = new();
        public ISelectedAudioBackend? Backend { get; set; }
        public IAudioCaptureInput? Input { get; set; }
        public Rf64WaveFileWriter? Writer { get; set; }
        public AudioOutputDevice? Device { get; set; }
        public string? SegmentPath { get; set; }
        public double SegmentOffset { get; set; }
        public int NextIndex { get; set; } = 1;
        public AudioSourceInfo Info { get; set; } = RecordingSources.Idle.Microphone;
        public List<SystemAudioSegment> Segments { get; } = new();
        public List<AudioSourceChange> History { get; } = new();
    }
}
