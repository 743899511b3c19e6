/*
 * Plays one WAV file at a time for preview and remembers which folder it belongs to. Play stops
 * any earlier playback first. When playback ends by itself or fails, the player clears its state
 * and raises Ended with that folder and any error.
 */
using NAudio.Wave;

namespace MeetNotesRecorder.App.Services;

public sealed class PreviewPlayer : IDisposable
{
    private WaveOutEvent? _output;
    private WaveFileReader? _reader;
    public string? Folder { get; private set; }
    public bool IsPlaying => _output is not null;
    public double PositionSeconds => _reader?.CurrentTime.TotalSeconds ?? 0;
    public double DurationSeconds => _reader?.TotalTime.TotalSeconds ?? 0;
    public event Action<string, Exception?>? Ended;

    public void Play(string folder, string audioPath)
    {
        Stop();
        var reader = new WaveFileReader(audioPath);
        var output = new WaveOutEvent();
        // If Init or Play throws, both objects are disposed and the exception propagates. The
        // player stays stopped because of the earlier Stop call.
        try
        {
            output.Init(reader);
            output.PlaybackStopped += OnPlaybackStopped;
            output.Play();
        }
        catch
        {
            output.Dispose();
            reader.Dispose();
            throw;
        }
        _reader = reader;
        _output = output;
        Folder = folder;
    }

    public void Seek(double seconds)
    {
        if (_reader is null) return;
        var format = _reader.WaveFormat;
        // Seconds are converted to a byte offset and then rounded down to a whole frame. With a
        // BlockAlign of 4, an offset of 176403 becomes 176400.
        var position = (long)(Math.Clamp(seconds, 0, DurationSeconds) * format.AverageBytesPerSecond);
        _reader.Position = position - (position % format.BlockAlign);
    }

    public void Stop()
    {
        if (_output is { } output)
        {
            // The handler is unhooked before stopping, so a deliberate Stop does not raise Ended.
            output.PlaybackStopped -= OnPlaybackStopped;
            output.Stop();
            output.Dispose();
        }
        _reader?.Dispose();
        _reader = null;
        _output = null;
        Folder = null;
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // Events from an output that has already been replaced are ignored. Folder is captured
        // before Stop clears it.
        if (sender != _output) return;
        var folder = Folder;
        Stop();
        Ended?.Invoke(folder!, e.Exception);
    }

    public void Dispose() => Stop();
}
