/*
 * Runs RecorderService end to end against two StandInAudioBackend instances, a microphone playing
 * a 440 Hz tone and system audio playing 1000 Hz. It then checks the session folder left behind:
 * segment files, metadata JSON and the mixed audio.wav. Each test starts a recording, lets real
 * time pass with Thread.Sleep, changes settings or device state, then stops, cancels or copies the
 * folder to imitate a crash. Timing checks compare metadata with Elapsed, read just before and
 * after each action, within tolerances of a few tenths of a second. An amplitude near 0.5 from
 * Wav.ToneAmplitude shows a source was mixed in at that time, and near zero shows silence.
 */
using System.Text.Json;
using MeetNotesRecorder.Core.Models;
using MeetNotesRecorder.Core.Services;
using MeetNotesRecorder.Stubs;
using NAudio.Wave;

namespace MeetNotesRecorder.Core.Tests;

public class RecorderServiceTests : TempFolderTest
{
    /// <summary>
    /// Distinct frequencies let each source be measured on its own in the one mixed file.
    /// </summary>
    private const double MicHz = 440, SystemHz = 1000;
    private static readonly AudioOutputDevice Headset = new("mic-1", "Headset"), UsbMic = new("mic-2", "USB Mic");
    private static readonly AudioOutputDevice Speakers = new("out-1", "Speakers");
    private readonly ListLogger _logger = new();
    private readonly SessionStore _sessions;
    /// <summary>
    /// The microphone backend offers two devices, so tests can switch from Headset to USB Mic
    /// part-way through.
    /// </summary>
    private readonly StandInAudioBackend _mic = new(true, MicHz, Headset, UsbMic);
    private readonly StandInAudioBackend _system = new(false, SystemHz, Speakers);
    private readonly RecorderService _recorder;

    public RecorderServiceTests()
    {
        _sessions = new SessionStore(_logger, Root);
        // The factories return the same two fields each time, so a test can change the backend the
        // recorder is using (Silent, SetDefault, FailInputs) while it records.
        _recorder = new RecorderService(_logger, _sessions, () => _mic, () => _system);
    }

    /// <summary>
    /// By default this selects Headset with system audio on. Passing an empty id and name leaves no
    /// microphone chosen.
    /// </summary>
    private static Settings Chosen(string micId = "mic-1", string micName = "Headset", bool systemAudio = true) =>
        new() { MicDeviceId = micId, MicDeviceName = micName, CaptureSystemAudio = systemAudio };

    /// <summary>
    /// Searches SessionsRoot recursively for a directory named after the session id, and Single
    /// fails unless exactly one matches. It must run while recording, because SessionId is null
    /// after a stop.
    /// </summary>
    private string StartedFolder() =>
        Directory.GetDirectories(_sessions.SessionsRoot, _recorder.Sources.SessionId!, SearchOption.AllDirectories).Single();

    private static SessionMetadata ReadMetadata(string folder) =>
        JsonSerializer.Deserialize<SessionMetadata>(File.ReadAllText(SessionStore.GetMetadataFilePath(folder)))!;

    [Fact]
    public async Task Stop_mixes_both_sources_into_audio_wav_and_finishes_the_metadata()
    {
        string? stoppedId = null, stoppedPath = null;
        // Captures the session id and audio path the event reports, so they can be checked after
        // the stop completes.
        _recorder.RecordingStopped += (id, path) => (stoppedId, stoppedPath) = (id, path);

        _recorder.StartRecording(Chosen(), "ffmpeg");
        var id = _recorder.Sources.SessionId;
        var folder = StartedFolder();
        // Metadata is already on disk with status "recording" before anything is stopped.
        Assert.Equal("recording", ReadMetadata(folder).UploadStatus);
        Assert.Equal(new AudioSourceInfo("Headset", AudioSourceStatus.Capturing, AudioCaptureKind.WasapiMicrophone, "mic-1"), _recorder.Sources.Microphone);
        Assert.Equal(AudioSourceStatus.Capturing, _recorder.Sources.SystemAudio.Status);
        // Two seconds give enough audio for the tone windows from 0.2 to 1.8 s used below.
        Thread.Sleep(2000);
        var elapsed = _recorder.Elapsed.TotalSeconds;
        // The task is not awaited yet, so the next two checks show the recorder leaves the
        // recording state at once, before the mix is finished.
        var preparation = _recorder.StopRecordingAsync();
        Assert.False(_recorder.IsRecording);
        Assert.Null(_recorder.Sources.SessionId);
        await preparation;

        Assert.Equal(id, stoppedId);
        Assert.Equal(SessionStore.GetAudioFilePath(folder), stoppedPath);
        // The mixed file's length must match the elapsed time read before the stop, within -0.2 to
        // +0.1 s.
        Assert.InRange(Wav.ReadFirstChannel(stoppedPath!).Seconds, elapsed - 0.2, elapsed + 0.1);
        Assert.InRange(Wav.ToneAmplitude(stoppedPath!, MicHz, 0.2, 1.8), 0.4, 0.6);
        Assert.InRange(Wav.ToneAmplitude(stoppedPath!, SystemHz, 0.2, 1.8), 0.4, 0.6);
        // The intermediate preparing file is removed once audio.wav is in place.
        Assert.False(File.Exists(Path.Combine(folder, "audio.preparing.wav")));
        var metadata = ReadMetadata(folder);
        Assert.Equal("pending", metadata.UploadStatus);
        Assert.False(metadata.NeedsPostMix);
        Assert.Equal(2, metadata.AudioTimelineVersion);
        Assert.Equal("Headset", metadata.MicDeviceName);
        Assert.True(metadata.SystemAudioCaptured);
        Assert.Equal(["mic-0001.rf64.wav"], metadata.MicrophoneSegments.Select(x => x.FileName));
        Assert.Equal(["system-0001.rf64.wav"], metadata.SystemAudioSegments.Select(x => x.FileName));
        Assert.InRange(metadata.DurationSeconds, elapsed - 0.2, elapsed + 0.1);
        // The wall-clock span can only be equal to or slightly longer than Elapsed, because
        // Elapsed was read before stopping.
        Assert.InRange((metadata.EndedAt - metadata.StartedAt).TotalSeconds, elapsed, elapsed + 0.1);
        Assert.Contains("amix", metadata.FfmpegArgs);
    }

    [Fact]
    public void A_cancelled_recording_is_listed_plays_and_is_sent()
    {
        var queue = new UploadQueue(_logger, Root);
        var store = new CancelledRecordingStore(_sessions, queue, _logger);
        _recorder.StartRecording(Chosen(), "ffmpeg");
        var id = _recorder.Sources.SessionId!;
        var folder = StartedFolder();
        Thread.Sleep(1000);
        var elapsed = _recorder.Elapsed.TotalSeconds;
        // Cancel is synchronous: no audio.wav is made, and the segments stay for a later mix.
        _recorder.CancelRecording();

        Assert.False(_recorder.IsRecording);
        var listed = Assert.Single(store.GetRecordings());
        Assert.Equal(folder, listed.Folder);
        Assert.True(listed.Metadata.NeedsPostMix);
        Assert.False(File.Exists(SessionStore.GetAudioFilePath(folder)));
        // The expiry is seven days after the time recorded at cancellation.
        Assert.Equal(listed.Metadata.CancelledAtUtc!.Value.AddDays(7), listed.ExpiresAtUtc);

        // PreparePlayback mixes the segments on demand. The result must be a readable WAV about as
        // long as the recording.
        var playable = store.PreparePlayback(folder, "ffmpeg");
        using (var reader = new WaveFileReader(playable)) Assert.InRange(reader.TotalTime.TotalSeconds, elapsed - 0.2, elapsed + 0.1);

        // Sending queues the session and marks it "pending" with the mix done, which removes it
        // from the cancelled list.
        store.Send(folder, "ffmpeg", DateTime.UtcNow);
        Assert.True(queue.ContainsSession(id));
        Assert.Empty(store.GetRecordings());
        var metadata = ReadMetadata(folder);
        Assert.Equal("pending", metadata.UploadStatus);
        Assert.False(metadata.NeedsPostMix);
    }

    [Fact]
    public async Task A_recording_cut_off_by_a_crash_is_repaired_and_listed()
    {
        _recorder.StartRecording(Chosen(systemAudio: false), "ffmpeg");
        var folder = StartedFolder();
        Thread.Sleep(500);
        // System audio switched on part-way through: its segment starts late.
        var enabling = _recorder.Elapsed.TotalSeconds;
        await _recorder.UpdateAudioSettingsAsync(Chosen());
        var enabled = _recorder.Elapsed.TotalSeconds;
        Thread.Sleep(500);
        var elapsed = _recorder.Elapsed.TotalSeconds;
        // The crash: the folder as it stands mid-recording, segments unclosed, metadata "recording".
        var crashRoot = Path.Combine(Root, "crashed");
        var crashFolder = Path.Combine(crashRoot, "sessions", Path.GetRelativePath(_sessions.SessionsRoot, folder));
        Directory.CreateDirectory(crashFolder);
        // The files are copied while the recorder still has them open: segment headers are
        // unfinished and the metadata still says "recording".
        foreach (var file in Directory.GetFiles(folder)) File.Copy(file, Path.Combine(crashFolder, Path.GetFileName(file)));
        // Cancelling only after the copy means closing the live files cannot change what was
        // copied.
        _recorder.CancelRecording();
        var crashed = new SessionStore(_logger, crashRoot);
        var store = new CancelledRecordingStore(crashed, new UploadQueue(_logger, crashRoot), _logger);

        var recovered = Assert.Single(store.RecoverInterrupted(DateTime.UtcNow));

        Assert.True(recovered.Recovered);
        // The duration is rebuilt from the copied segments and must lie near the elapsed time at
        // the moment of the copy.
        Assert.InRange(recovered.Metadata.DurationSeconds, elapsed - 0.3, elapsed + 0.2);
        Assert.Equal(["mic-0001.rf64.wav"], recovered.Metadata.MicrophoneSegments.Select(x => x.FileName));
        Assert.True(recovered.Metadata.SystemAudioCaptured);
        Assert.InRange(Assert.Single(recovered.Metadata.SystemAudioSegments).OffsetSeconds, enabling, enabled);
        Assert.Equal("Headset + system audio", recovered.Summary);
        Assert.Equal(crashFolder, Assert.Single(store.GetRecordings()).Folder);
        using var segment = new WaveFileReader(Path.Combine(crashFolder, "mic-0001.rf64.wav"));
        // The repaired segment file's own header must agree with the recovered metadata to three
        // decimal places.
        Assert.Equal(recovered.Metadata.MicrophoneSegments[0].DurationSeconds, segment.TotalTime.TotalSeconds, 3);
    }

    [Fact]
    public async Task Audio_settings_changed_while_recording_apply_to_it()
    {
        _recorder.StartRecording(Chosen(systemAudio: false), "ffmpeg");
        var folder = StartedFolder();
        Assert.Equal(AudioSourceStatus.Disabled, _recorder.Sources.SystemAudio.Status);
        Thread.Sleep(400);

        var enabling = _recorder.Elapsed.TotalSeconds;
        // One call both switches the microphone to mic-2 and turns system audio on, since Chosen
        // defaults to systemAudio true.
        await _recorder.UpdateAudioSettingsAsync(Chosen("mic-2", "USB Mic"));
        var enabled = _recorder.Elapsed.TotalSeconds;
        Assert.Equal(("mic-2", AudioSourceStatus.Capturing), (_recorder.Sources.Microphone.DeviceId, _recorder.Sources.Microphone.Status));
        Assert.Equal(AudioSourceStatus.Capturing, _recorder.Sources.SystemAudio.Status);
        Thread.Sleep(400);
        var disabling = _recorder.Elapsed.TotalSeconds;
        await _recorder.UpdateAudioSettingsAsync(Chosen("mic-2", "USB Mic", systemAudio: false));
        var disabled = _recorder.Elapsed.TotalSeconds;
        Assert.Equal(AudioSourceStatus.Disabled, _recorder.Sources.SystemAudio.Status);
        await _recorder.StopRecordingAsync();

        var metadata = ReadMetadata(folder);
        // Changing devices closes the Headset segment and opens a new one, so there is one segment
        // per device in order.
        Assert.Equal(["mic-1", "mic-2"], metadata.MicrophoneSegments.Select(x => x.DeviceId));
        var system = Assert.Single(metadata.SystemAudioSegments);
        // The segment spans the time between the two changes, measured on the recorder's clock.
        Assert.InRange(system.OffsetSeconds, enabling, enabled);
        // The segment ends between the start and end of the disabling call. The extra 0.15 s of
        // slack allows for the last buffer arriving before the change.
        Assert.InRange(system.OffsetSeconds + system.DurationSeconds, disabling - 0.15, disabled);
        // History records the initial Disabled state, Starting and Capturing after enabling, then
        // Disabled again.
        Assert.Equal([AudioSourceStatus.Disabled, AudioSourceStatus.Starting, AudioSourceStatus.Capturing, AudioSourceStatus.Disabled],
            metadata.SystemAudioHistory.Select(x => x.Source.Status));
    }

    [Fact]
    public async Task Device_changes_open_new_segments_and_a_silent_loopback_keeps_its_place()
    {
        // No microphone chosen: the recording follows the default microphone.
        _recorder.StartRecording(Chosen("", ""), "ffmpeg");
        var folder = StartedFolder();
        Thread.Sleep(300);
        var silentFrom = _recorder.Elapsed.TotalSeconds;
        _system.Silent = true;
        Thread.Sleep(500);
        _system.Silent = false;
        var silentTo = _recorder.Elapsed.TotalSeconds;
        // With no microphone chosen, changing the default device should move the recording to
        // mic-2 within two seconds.
        _mic.SetDefault("mic-2");
        Wait.Until(() => _recorder.Sources.Microphone.DeviceId == "mic-2", 2);
        Thread.Sleep(500);
        // A capture failure must end the first system segment and, after a restart, open
        // system-0002.
        _system.FailInputs("device unplugged");
        Wait.Until(() => File.Exists(Path.Combine(folder, "system-0002.rf64.wav")) && _recorder.Sources.SystemAudio.Status == AudioSourceStatus.Capturing, 2);
        Thread.Sleep(300);
        await _recorder.StopRecordingAsync();

        var metadata = ReadMetadata(folder);
        var mic = metadata.MicrophoneSegments;
        Assert.Equal(["mic-1", "mic-2"], mic.Select(x => x.DeviceId));
        // The second microphone segment starts within 0.1 s of the first one's end, so no time is
        // lost across the switch.
        Assert.InRange(mic[1].OffsetSeconds, mic[0].OffsetSeconds + mic[0].DurationSeconds - 0.1, mic[0].OffsetSeconds + mic[0].DurationSeconds + 0.1);
        Assert.Contains(metadata.MicrophoneHistory, x => x.Source.DeviceId == "mic-2" && x.Source.Status == AudioSourceStatus.Capturing);
        var system = metadata.SystemAudioSegments;
        // Exactly two system segments: the silence did not split the first, but the failure did.
        Assert.Equal(2, system.Count);
        // The first system segment spans the silent gap, up to the failure.
        Assert.InRange(system[0].DurationSeconds, system[1].OffsetSeconds - 0.15, system[1].OffsetSeconds + 0.05);
        var audio = SessionStore.GetAudioFilePath(folder);
        Assert.InRange(Wav.ToneAmplitude(audio, MicHz, mic[1].OffsetSeconds + 0.1, mic[1].OffsetSeconds + 0.4), 0.4, 0.6);
        // Silence stays below 0.05 inside the gap (trimmed by 0.1 s at each end), and the tone
        // returns right after it. This shows the silent stretch kept its place on the timeline.
        Assert.InRange(Wav.ToneAmplitude(audio, SystemHz, silentFrom + 0.1, silentTo - 0.1), 0, 0.05);
        Assert.InRange(Wav.ToneAmplitude(audio, SystemHz, silentTo + 0.1, silentTo + 0.4), 0.4, 0.6);
        Assert.InRange(Wav.ToneAmplitude(audio, SystemHz, system[1].OffsetSeconds + 0.05, system[1].OffsetSeconds + 0.25), 0.4, 0.6);
    }
}
