/*
 * Wraps a cancelled or recovered recording as a bindable list row. It precomputes display text for
 * when the recording started, how long it is and how long until it expires, and it tracks per-row
 * playback and delete-confirmation state. Setters go through Set, which raises PropertyChanged
 * only when the value really changes, and then notify the computed properties that depend on that
 * field. CopyPlaybackFrom lets one row take over another row's playback state.
 */
using System.Runtime.CompilerServices;
using MeetNotesRecorder.Core.Services;

namespace MeetNotesRecorder.App.Windows;

public sealed class CancelledItemView : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isConfirmingDelete;
    private bool _isPreparing;
    private bool _isPlaying;
    private double _positionSeconds;
    private double _playbackSeconds;

    public CancelledItemView(CancelledRecording recording, DateTime utcNow)
    {
        Recording = recording;
        var started = recording.Metadata.StartedAt.ToLocalTime();
        var now = utcNow.ToLocalTime().Date;
        var time = started.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        // Compares local calendar dates, not elapsed time, so a start at 23:30 the previous local
        // day shows "Yesterday, 23:30" even if it was minutes ago.
        When = started.Date == now ? "Today, " + time
            : started.Date == now.AddDays(-1) ? "Yesterday, " + time
            : started.ToString("ddd d MMM, HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        Duration = TimeSpan.FromSeconds(recording.Metadata.DurationSeconds).ToString("hh\\:mm\\:ss");
        // Floored at 1 second so a zero-length recording still has a positive playback length.
        _playbackSeconds = Math.Max(1, recording.Metadata.DurationSeconds);
        var expires = recording.ExpiresAtUtc.ToLocalTime().Date;
        // Counts whole local calendar days from today to the expiry date. For example, an expiry
        // at 03:00 tomorrow gives 1, which shows "deleted tomorrow".
        var days = (expires - now).Days;
        // CanSend checks the exact UTC instant, while Left uses dates. An item expiring later
        // today therefore reads "deleted today" but can still be sent.
        CanSend = recording.ExpiresAtUtc > utcNow;
        Left = !CanSend ? "expired" : days <= 0 ? "deleted today" : days == 1 ? "deleted tomorrow" : $"deleted in {days} days";
        // Also true for expired items, because their expiry date is today or earlier and days is
        // zero or negative.
        ExpiresSoon = days <= 1;
    }

    public CancelledRecording Recording { get; }
    public string Folder => Recording.Folder;
    public string Summary => Recording.Summary;
    public string When { get; }
    public string Duration { get; }
    public string Left { get; }
    public bool ExpiresSoon { get; }
    public bool CanSend { get; }
    public bool Recovered => Recording.Recovered;
    public string Tag => Recovered ? "Recovered" : "Cancelled";
    public string TagHint => Recovered ? "Saved from a recording that was interrupted when AutoRecall or the PC shut down" : "You cancelled this recording";

    public bool IsConfirmingDelete
    {
        get => _isConfirmingDelete;
        set => Set(ref _isConfirmingDelete, value);
    }

    public bool IsPreparing
    {
        get => _isPreparing;
        set
        {
            if (Set(ref _isPreparing, value))
                Changed(
                    nameof(IsIdle),
                    nameof(ShowsProgress),
                    nameof(IsNotPreparing),
                    nameof(CanSendNow));
        }
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            if (Set(ref _isPlaying, value))
                Changed(nameof(IsIdle), nameof(ShowsProgress));
        }
    }

    public bool IsIdle => !IsPreparing && !IsPlaying;
    public bool IsNotPreparing => !IsPreparing;
    public bool CanSendNow => CanSend && !IsPreparing;
    public bool ShowsProgress => IsPreparing || IsPlaying;

    public double PositionSeconds
    {
        get => _positionSeconds;
        set
        {
            if (Set(ref _positionSeconds, value))
                Changed(nameof(PositionText));
        }
    }

    public double PlaybackSeconds
    {
        get => _playbackSeconds;
        set
        {
            // The value is clamped before the comparison, so setting 0 when the field is already 1
            // raises no notification.
            if (Set(ref _playbackSeconds, Math.Max(1, value)))
                Changed(nameof(PositionText));
        }
    }

    public string PositionText => Format(PositionSeconds) + " / " + Format(PlaybackSeconds);

    private static string Format(double seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        // Seconds are floored first. For example, 3725.9 gives "1:02:05" and 65 gives "1:05".
        return span.TotalHours >= 1 ? span.ToString("h\\:mm\\:ss") : span.ToString("m\\:ss");
    }

    public void CopyPlaybackFrom(CancelledItemView other)
    {
        // Each assignment goes through its own setter, so the target row raises notifications only
        // for the values that differ.
        IsPreparing = other.IsPreparing;
        IsPlaying = other.IsPlaying;
        PlaybackSeconds = other.PlaybackSeconds;
        PositionSeconds = other.PositionSeconds;
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the raised name is correct only
    /// when Set is called from that property's setter.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        Changed(name);
        return true;
    }

    private void Changed(params string?[] names)
    {
        foreach (var name in names)
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
