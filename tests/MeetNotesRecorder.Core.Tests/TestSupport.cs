using MeetNotesRecorder.Core.Services;

namespace MeetNotesRecorder.Core.Tests;

/// <summary>Keeps what was logged, so a test can see that a fallback was reported.</summary>
internal sealed class ListLogger : IAppLogger
{
    public List<string> Lines { get; } = new();
    public void Info(string message) { lock (Lines) Lines.Add("INFO " + message); }
    public void Warn(string message) { lock (Lines) Lines.Add("WARN " + message); }
    public void Error(string message, Exception? ex = null) { lock (Lines) Lines.Add("ERROR " + message + " " + ex?.Message); }
}

/// <summary>A fresh folder per test, removed afterwards.</summary>
public abstract class TempFolderTest : IDisposable
{
    protected string Root { get; } = Directory.CreateTempSubdirectory("meetnotes-test-").FullName;
    public void Dispose() => Directory.Delete(Root, recursive: true);
}

/// <summary>Reads a WAV file the way a player would and measures tones in it.</summary>
internal static class Wav
{
    public static (double Seconds, float[] Samples, int Rate) ReadFirstChannel(string path)
    {
        using var reader = new NAudio.Wave.WaveFileReader(path);
        var provider = NAudio.Wave.WaveExtensionMethods.ToSampleProvider(reader);
        var channels = reader.WaveFormat.Channels;
        var all = new float[(int)(reader.SampleCount * channels)];
        var read = provider.Read(all, 0, all.Length);
        var samples = new float[read / channels];
        for (var i = 0; i < samples.Length; i++) samples[i] = all[i * channels];
        return (reader.TotalTime.TotalSeconds, samples, reader.WaveFormat.SampleRate);
    }

    /// <summary>Amplitude of one frequency between two times (Goertzel), about 0.5 for the stand-in's tone.</summary>
    public static double ToneAmplitude(string path, double hz, double from, double to)
    {
        var (_, samples, rate) = ReadFirstChannel(path);
        int start = (int)(from * rate), end = Math.Min(samples.Length, (int)(to * rate));
        double coeff = 2 * Math.Cos(2 * Math.PI * hz / rate), s1 = 0, s2 = 0;
        for (var i = start; i < end; i++) (s1, s2) = (samples[i] + coeff * s1 - s2, s1);
        var power = s1 * s1 + s2 * s2 - coeff * s1 * s2;
        return Math.Sqrt(Math.Max(0, power)) / ((end - start) / 2.0);
    }
}

/// <summary>The stand-in upload server on a free loopback port, with its own folder.</summary>
internal static class UploadServers
{
    public const string Token = "test-token";

    public static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static Stubs.StandInUploadServer Start(string folder) => new(FreePort(), Token, folder);

    /// <summary>A short recording in a session folder, as the recorder leaves it after a stop.</summary>
    public static (string Audio, string Metadata) WriteSession(SessionStore sessions, string id, double seconds)
    {
        var folder = sessions.CreateSessionFolder(id, DateTime.Now);
        var audio = SessionStore.GetAudioFilePath(folder);
        RecorderService.RunFfmpeg("ffmpeg", ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}", "-ac", "2", "-c:a", "pcm_s16le", audio]);
        sessions.WriteMetadata(folder, new Models.SessionMetadata { SessionId = id, StartedAt = DateTime.Now, DurationSeconds = seconds }, false);
        return (audio, SessionStore.GetMetadataFilePath(folder));
    }
}

internal static class Wait
{
    public static void Until(Func<bool> condition, int seconds)
    {
        for (var i = 0; i < seconds * 50 && !condition(); i++) Thread.Sleep(20);
        Assert.True(condition());
    }
}
