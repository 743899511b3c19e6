using System.Text.Json;
using MeetNotesRecorder.Core.Models;

namespace MeetNotesRecorder.Core.Services;

/// <summary>
/// Keeps the settings in settings.json beside queue.db, in the per-user MeetNotesRecorder folder.
/// </summary>
public class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly IAppLogger _logger;
    private readonly string _settingsPath;

    public Settings Current { get; private set; } = new();

    public SettingsStore(IAppLogger logger, string? storageFolder = null)
    {
        _logger = logger;
        // A caller-supplied folder replaces the per-user location, as in UploadQueue.
        var folder = storageFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetNotesRecorder");
        _settingsPath = Path.Combine(folder, "settings.json");
    }

    /// <summary>
    /// A missing or unreadable file leaves the defaults in place, so the app can always start.
    /// </summary>
    public void Load()
    {
        try
        {
            Current = JsonSerializer.Deserialize<Settings>(File.ReadAllText(_settingsPath)) ?? new Settings();
            _logger.Info($"Settings loaded from {_settingsPath}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Current = new Settings();
            _logger.Warn($"Using default settings; cannot read {_settingsPath}: {ex.Message}");
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(Current, JsonOptions));
    }
}
