/*
 * Wraps a Velopack UpdateManager. CheckAndDownloadAsync must find and fully download a release
 * before ApplyAndRestart does anything. Each step sets a readable Status and raises StatusChanged.
 * Failures become a status message and a warning log rather than an exception.
 */
using MeetNotesRecorder.Core.Services;
using Velopack;

namespace MeetNotesRecorder.App.Services;

/// <summary>Automatic update via Velopack — checks, downloads silently, applies on request with a restart.</summary>
public class UpdateService
{
    private readonly IAppLogger _logger;
    /// <summary>
    /// A new manager is created on every check. ApplyAndRestart uses whichever instance ran the
    /// most recent check.
    /// </summary>
    private UpdateManager? _mgr;
    /// <summary>
    /// This is set only after a download completes, so IsUpdateReady stays false and
    /// AvailableVersion null while checking and downloading.
    /// </summary>
    private UpdateInfo? _pendingUpdate;

    public string Status { get; private set; } = "";
    public bool IsUpdateReady => _pendingUpdate != null;
    public string? AvailableVersion => _pendingUpdate?.TargetFullRelease.Version.ToString();
    public event Action? StatusChanged;

    public UpdateService(IAppLogger logger) => _logger = logger;

    /// <summary>Check for updates, download in background, notify when ready.</summary>
    public async Task CheckAndDownloadAsync(string updateUrl)
    {
        try
        {
            // Because the manager is built inside the try, errors from its construction also end
            // up in the failure status.
            _mgr = new UpdateManager(updateUrl);
            // When the app is not running from a Velopack install, checking is skipped entirely.
            if (!_mgr.IsInstalled) { SetStatus("Dev mode — updates disabled"); return; }

            SetStatus("Checking for updates...");
            _logger.Info($"Checking for updates at {updateUrl}");

            var update = await _mgr.CheckForUpdatesAsync();
            if (update == null)
            {
                SetStatus("You are using the newest version");
                _logger.Info("No updates available");
                return;
            }

            // Download in background
            SetStatus($"Downloading v{update.TargetFullRelease.Version}...");
            _logger.Info($"Update available: v{update.TargetFullRelease.Version}, downloading...");
            await _mgr.DownloadUpdatesAsync(update);

            // Ready to install
            _pendingUpdate = update;
            SetStatus($"Update v{update.TargetFullRelease.Version} ready — Install now");
            _logger.Info($"Update v{update.TargetFullRelease.Version} downloaded and ready to install");
        }
        catch (Exception ex)
        {
            SetStatus("Update check failed");
            _logger.Warn($"Update check failed: {ex.Message}");
        }
    }

    /// <summary>Apply downloaded update and restart the app.</summary>
    public void ApplyAndRestart()
    {
        // Nothing happens until a check has found and downloaded a release.
        if (_pendingUpdate is null || _mgr is null) return;
        _logger.Info($"Applying update v{_pendingUpdate.TargetFullRelease.Version} and restarting");
        _mgr.ApplyUpdatesAndRestart(_pendingUpdate.TargetFullRelease);
    }

    private void SetStatus(string status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }
}
