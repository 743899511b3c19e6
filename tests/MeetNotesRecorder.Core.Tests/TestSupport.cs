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
