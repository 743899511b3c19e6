/*
 * Tracks whether a recording is running, along with its session id and start time. StateChanged is
 * raised after each real start or stop, while a repeated Start or Stop call is ignored. Toggle
 * starts with a generated id and the current time.
 */
using MeetNotesRecorder.Core.Services;

namespace MeetNotesRecorder.App.Services;

public class RecordingStateService
{
    private readonly IAppLogger _logger;
    private Func<TimeSpan>? _elapsed;

    public bool IsRecording { get; private set; }
    public string? CurrentSessionId { get; private set; }
    public DateTime? StartedAt { get; private set; }
    public event Action? StateChanged;
    public RecordingStateService(IAppLogger logger) => _logger = logger;
    public void Start(string? sessionId = null, DateTime? startedAt = null, Func<TimeSpan>? elapsed = null)
    {
        if (IsRecording) return;
        _elapsed = elapsed;
        // When the caller gives no id, the first 12 hex digits of a new GUID are used.
        CurrentSessionId = sessionId ?? Guid.NewGuid().ToString("N")[..12];
        StartedAt = startedAt ?? DateTime.Now;
        IsRecording = true;
        _logger.Info($"Recording started. SessionId={CurrentSessionId}");
        StateChanged?.Invoke();
    }
    public void Stop()
    {
        if (!IsRecording) return;
        // Elapsed is read before the fields are cleared, because it returns zero once IsRecording
        // is false.
        var duration = Elapsed;
        _logger.Info($"Recording stopped. SessionId={CurrentSessionId}, Duration={duration:hh\\:mm\\:ss}");
        IsRecording = false; CurrentSessionId = null; StartedAt = null; _elapsed = null;
        StateChanged?.Invoke();
    }
    public void Toggle() { if (IsRecording) Stop(); else Start(); }
    /// <summary>
    /// A supplied elapsed function takes precedence over the wall-clock time since StartedAt. When
    /// not recording, the result is zero.
    /// </summary>
    public TimeSpan Elapsed => IsRecording && StartedAt.HasValue ? _elapsed?.Invoke() ?? DateTime.Now - StartedAt.Value : TimeSpan.Zero;
}
