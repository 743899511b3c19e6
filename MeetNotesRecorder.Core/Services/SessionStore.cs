using System.Text.Json;
using MeetNotesRecorder.Core.Models;

namespace MeetNotesRecorder.Core.Services;

/// <summary>
/// Lays out session folders as SessionsRoot/yyyy-MM-dd/sessionId and remembers the last session
/// between runs.
/// </summary>
public class SessionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly IAppLogger _logger;
    private readonly string _lastSessionPath;

    public string SessionsRoot { get; }

    public SessionStore(IAppLogger logger, string? storageFolder = null)
    {
        _logger = logger;
        var folder = storageFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetNotesRecorder");
        SessionsRoot = Path.Combine(folder, "sessions");
        _lastSessionPath = Path.Combine(folder, "last_session.txt");
    }

    public static string GetMetadataFilePath(string sessionFolder) => Path.Combine(sessionFolder, "metadata.json");

    public static string GetAudioFilePath(string sessionFolder) => Path.Combine(sessionFolder, "audio.wav");

    /// <summary>
    /// Creates the session's folder under a folder for its start date.
    /// </summary>
    public string CreateSessionFolder(string sessionId, DateTime startedAt)
    {
        var folder = Path.Combine(SessionsRoot, startedAt.ToString("yyyy-MM-dd"), sessionId);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Writes through a temporary file, so a crash never leaves half a metadata.json. Without
    /// overwrite, an existing metadata.json is an error.
    /// </summary>
    public void WriteMetadata(string sessionFolder, SessionMetadata metadata, bool overwrite)
    {
        var path = GetMetadataFilePath(sessionFolder);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(metadata, JsonOptions));
        File.Move(temp, path, overwrite);
    }

    public void SaveLastSessionFolder(string sessionFolder)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_lastSessionPath)!);
        File.WriteAllText(_lastSessionPath, sessionFolder);
    }

    /// <summary>
    /// Null when no session was saved or its folder no longer exists.
    /// </summary>
    public string? GetLastSessionFolder()
    {
        try
        {
            var folder = File.ReadAllText(_lastSessionPath).Trim();
            return Directory.Exists(folder) ? folder : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Info($"No last session: {ex.Message}");
            return null;
        }
    }
}
