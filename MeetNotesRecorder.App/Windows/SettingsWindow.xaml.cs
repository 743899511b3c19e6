/*
 * Runs a window with three tabs: recording controls, a list of unsent recordings with preview
 * playback, and settings for audio devices, API key, startup and a global hotkey. The constructor
 * loads devices and the saved settings, then starts three timers: a 40 ms tick for audio levels, a
 * 500 ms tick that drives UpdateStatus, and a device-refresh timer. UpdateStatus refreshes the
 * unsent list every 15 seconds, the footer, the hotkey hints and the source display. Audio choices
 * are saved at once and pushed to the recorder. The other settings stay a draft, compared with the
 * store by IsDraftDirty, until Save. Actions the host carries out are raised as events, and the
 * Closed handler unhooks services, stops timers and sets _isClosed so late async continuations do
 * nothing.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using MeetNotesRecorder.App.Controls;
using MeetNotesRecorder.App.Services;
using MeetNotesRecorder.Core.Models;
using MeetNotesRecorder.Core.Services;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace MeetNotesRecorder.App.Windows;

public partial class SettingsWindow : Window
{
    // The app's only endpoint: recordings are uploaded here.
    private const string ProductionApiBaseUrl = "https://api.upload-service.example";

    /// <summary>
    /// Each modifier is a separate bit, and GetModifierMask ORs them into one stored mask:
    /// Ctrl+Shift gives 2 | 4 = 6, and Ctrl+Alt gives 2 | 1 = 3.
    /// </summary>
    private const int ModAlt = 1;
    private const int ModControl = 2;
    private const int ModShift = 4;
    private const int ModWin = 8;

    /// <summary>
    /// Null when the host supplies no store; every unsent-recording action and refresh then returns
    /// early.
    /// </summary>
    private readonly CancelledRecordingStore? _cancelledRecordings;
    /// <summary>
    /// True while a send is awaited; it blocks play, delete, a second send and the periodic list
    /// refresh in UpdateStatus until the send's finally block clears it.
    /// </summary>
    private bool _cancelledActionInProgress;
    /// <summary>
    /// UTC time of the next periodic list refresh; its default value is in the past, so the first
    /// UpdateStatus refreshes immediately.
    /// </summary>
    private DateTime _nextCancelledRefresh;
    /// <summary>
    /// Local date on which the row views were last built; its default never equals today, so the
    /// first refresh always builds the rows.
    /// </summary>
    private DateTime _cancelledListDay;
    private readonly PreviewPlayer _player = new();
    /// <summary>
    /// Started only once a recording actually plays; each tick copies the player position into the
    /// playing row.
    /// </summary>
    private readonly DispatcherTimer _playbackTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Folder whose playback is being prepared; StopPlayback clears it, so a preparation that
    /// finishes later sees a mismatch and does not start playing.
    /// </summary>
    private string? _playRequest;
    /// <summary>
    /// True between a slider thumb's drag start and completion; while set, timer updates and
    /// value-change seeks are suppressed so the thumb does not jump under the pointer.
    /// </summary>
    private bool _seekDragging;
    /// <summary>
    /// Set while the timer writes the position so OnSeekValueChanged can ignore the ValueChanged it
    /// causes.
    /// </summary>
    private bool _updatingPosition;

    private readonly SettingsStore _settingsStore;
    private readonly DeviceService _deviceService;
    private readonly string _ffmpegPath;
    private readonly IAppLogger _logger;
    private readonly UploadQueue? _uploadQueue;
    private readonly UploadWorker? _uploadWorker;
    private readonly RecordingStateService? _recordingState;
    private readonly UpdateService? _updateService;
    private readonly HotkeyService? _hotkeyService;
    private readonly DispatcherTimer _levelTimer;
    private readonly AudioLevelMeter _microphoneLevel = new();
    private readonly AudioLevelMeter _systemLevel = new();
    /// <summary>
    /// Shared monotonic time base passed to both meters on Add and Read, so sample arrival and
    /// display reads use the same clock.
    /// </summary>
    private readonly Stopwatch _levelClock = Stopwatch.StartNew();
    private readonly DispatcherTimer _statusTimer;
    private readonly DispatcherTimer _deviceRefreshTimer;
    private readonly DispatcherTimer _savedNoticeTimer;

    /// <summary>
    /// In device-independent units; it starts as the primary monitor's work area and is replaced by
    /// the window's own monitor once a handle exists.
    /// </summary>
    private Rect _windowWorkArea = SystemParameters.WorkArea;
    private readonly RecorderService? _recorderService;
    private readonly string _versionText = "";
    private AudioDeviceMonitor? _deviceMonitor;
    /// <summary>
    /// Last enumerated outputs: Default feeds the idle display, Active decides whether a loopback
    /// capture's device is still present.
    /// </summary>
    private AudioOutputDevices _audioOutputs = new(null, Array.Empty<AudioOutputDevice>());
    /// <summary>
    /// A refresh requested while one runs sets _deviceRefreshPending instead, and the running loop
    /// makes one more pass.
    /// </summary>
    private bool _isRefreshingDevices;
    private bool _deviceRefreshPending;
    /// <summary>
    /// Set first in the Closed handler and checked after each await and in cross-thread callbacks
    /// so nothing touches a closed window.
    /// </summary>
    private bool _isClosed;
    /// <summary>
    /// Maps combo box labels to devices; labels of devices that share a name carry the device id in
    /// brackets.
    /// </summary>
    private Dictionary<string, AudioOutputDevice> _microphoneChoices = new();
    /// <summary>
    /// Labels of devices currently present; a selected label not in this list is shown as offline.
    /// </summary>
    private List<string> _audioDevices = new();
    /// <summary>
    /// Starts true so control events raised while the constructor fills controls do not save
    /// settings; cleared once the initial values are in place.
    /// </summary>
    private bool _isUpdatingAudioControls = true;
    /// <summary>
    /// Suppresses dirty checks and the hotkey checkbox handler while code, not the user, writes
    /// draft controls.
    /// </summary>
    private bool _isLoadingDraft;
    private bool _isCapturingHotkey;
    private bool _isHotkeyEnabled;
    /// <summary>
    /// Draft hotkey values; they reach the settings store only in OnSaveClick.
    /// </summary>
    private int _hotkeyModifiers;
    private int _hotkeyVirtualKey;
    /// <summary>
    /// Startup registration state at draft load or last save; the checkbox is compared against it,
    /// not against the settings, to detect changes.
    /// </summary>
    private bool _startupRegistered;
    /// <summary>
    /// Decides which of the two key boxes is visible and which one CurrentApiKey reads.
    /// </summary>
    private bool _apiKeyRevealed;
    /// <summary>
    /// Last formatted hotkey shown in the hints, so the 500 ms status tick can skip rebuilding the
    /// key chips.
    /// </summary>
    private string _shownHotkey = "";
    /// <summary>
    /// Captured when the prompt opens, so confirming reports the session the prompt was shown for.
    /// </summary>
    private string? _cancelSessionId;

    /// <summary>
    /// The window only forwards these requests; the host performs the recording, update and folder
    /// actions.
    /// </summary>
    public event Action? RecordingToggleRequested;
    /// <summary>
    /// The argument is the session id captured when the prompt opened and may be null.
    /// </summary>
    public event Action<string?>? RecordingCancelConfirmed;
    public event Action? UpdateInstallRequested;
    public event Action? OpenLastSessionRequested;
    public event Action? OpenSessionsFolderRequested;

    public SettingsWindow(
        SettingsStore settingsStore,
        DeviceService deviceService,
        string ffmpegPath,
        IAppLogger logger,
        UploadQueue? uploadQueue = null,
        RecordingStateService? recordingState = null,
        UploadWorker? uploadWorker = null,
        UpdateService? updateService = null,
        HotkeyService? hotkeyService = null,
        RecorderService? recorderService = null,
        CancelledRecordingStore? cancelledRecordings = null)
    {
        // Comes first because every named control used below is created here; tab events raised
        // during it are caught by the guard in OnTabChecked.
        InitializeComponent();
        // Until the window has a handle, the primary monitor's work area caps the height;
        // UpdateWindowWorkArea replaces it with the window's own monitor.
        MaxHeight = SystemParameters.WorkArea.Height;
        // The monitor work area is recomputed when the handle appears, on moves and on DPI
        // changes; the vertical clamp reruns after load and on each resize.
        SourceInitialized += (_, _) => UpdateWindowWorkArea();
        LocationChanged += (_, _) => UpdateWindowWorkArea();
        DpiChanged += (_, _) => UpdateWindowWorkArea();
        Loaded += (_, _) => KeepWindowWithinWorkArea();
        SizeChanged += (_, _) => KeepWindowWithinWorkArea();
        // Clip the content to the window's rounded corners.
        RootGrid.SizeChanged += (_, _) =>
            RootGrid.Clip = new RectangleGeometry(new Rect(RootGrid.RenderSize), 11, 11);

        // Derive the display version from the entry assembly the single source of truth.
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        if (version != null)
        {
            _versionText = $"v{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            Title = $"AutoRecall {_versionText}";
        }
        VersionText.Text = _versionText;

        _settingsStore = settingsStore;
        _deviceService = deviceService;
        _ffmpegPath = ffmpegPath;
        _logger = logger;
        _uploadQueue = uploadQueue;
        _recordingState = recordingState;
        _uploadWorker = uploadWorker;
        _updateService = updateService;
        _hotkeyService = hotkeyService;
        _recorderService = recorderService;
        _cancelledRecordings = cancelledRecordings;

        // Must follow the field assignments because ApplyDevices reads the settings store;
        // _isUpdatingAudioControls is still true, so filling the combo box and checkbox saves
        // nothing.
        LoadDevices();
        _audioOutputs = _deviceService.GetAudioOutputs();
        CaptureSystemAudioCheckBox.IsChecked = _settingsStore.Current.CaptureSystemAudio;
        LoadDraft();
        ApplyApiBaseUrlMode();
        // Cleared only after all initial control values are set, so from here on user changes to
        // audio controls are saved.
        _isUpdatingAudioControls = false;
        UpdateStatus();
        RefreshUpdateStatus();
        if (_updateService != null)
        {
            _updateService.StatusChanged += OnUpdateStatusChanged;
        }

        // One-shot timer: each tick hides the saved notice and stops itself; OnSaveClick restarts
        // it, so repeated saves extend the notice to 3 s after the last one.
        _savedNoticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _savedNoticeTimer.Tick += (_, _) =>
        {
            _savedNoticeTimer.Stop();
            SavedNotice.Visibility = Visibility.Collapsed;
        };

        // Samples feed the level meters; the subscription is removed in the Closed handler.
        if (_recorderService is not null)
        {
            _recorderService.SamplesAvailable += OnCapturedSamples;
        }

        // About 25 ticks a second: each updates both level bars, the recording timer text and the
        // source display.
        _levelTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _levelTimer.Tick += (_, _) => UpdateAudioLevels();
        _levelTimer.Start();
        // Every tick runs UpdateStatus, which also drives the periodic unsent-list refresh and the
        // footer.
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _statusTimer.Tick += (_, _) => UpdateStatus();
        _playbackTimer.Tick += (_, _) => UpdatePlaybackPosition();
        _player.Ended += OnPlaybackEnded;
        _statusTimer.Start();
        // With a device monitor this timer is a debounce: OnAudioDevicesChanged restarts it and
        // the tick stops it, so a burst leads to one refresh; without a monitor it keeps polling.
        _deviceRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _deviceRefreshTimer.Tick += async (_, _) =>
        {
            // Stopping only when a monitor exists leaves the timer running in polling mode.
            if (_deviceMonitor != null)
            {
                _deviceRefreshTimer.Stop();
            }
            await RefreshDevicesAsync();
        };
        // Created after the refresh timer because OnAudioDevicesChanged restarts that timer.
        try
        {
            _deviceMonitor = new AudioDeviceMonitor(_logger);
            _deviceMonitor.DevicesChanged += OnAudioDevicesChanged;
        }
        catch (Exception ex)
        {
            // Fall back to polling when device notifications cannot be subscribed.
            _logger.Error("Audio device notifications unavailable; polling instead", ex);
            _deviceRefreshTimer.Interval = TimeSpan.FromSeconds(3);
            _deviceRefreshTimer.Start();
        }
        // _isClosed is set first so pending async work stops; events from longer-lived services
        // are unhooked so they stop calling into this window.
        Closed += (_, _) =>
        {
            _isClosed = true;
            StopPlayback();
            _levelTimer.Stop();
            if (_recorderService is not null)
            {
                _recorderService.SamplesAvailable -= OnCapturedSamples;
            }

            _statusTimer.Stop();
            _savedNoticeTimer.Stop();
            _deviceRefreshTimer.Stop();
            if (_deviceMonitor != null)
            {
                _deviceMonitor.DevicesChanged -= OnAudioDevicesChanged;
                _deviceMonitor.Dispose();
            }

            if (_updateService != null)
            {
                _updateService.StatusChanged -= OnUpdateStatusChanged;
            }
        };
    }

    /// <summary>
    /// Both helpers cast the result of FindResource, which throws when a key is missing, so every
    /// key used must exist in the window's resources.
    /// </summary>
    private Brush Res(string key) => (Brush)FindResource(key);
    private Geometry Geo(string key) => (Geometry)FindResource(key);

    /// <summary>
    /// Shows exactly the panel of the checked tab; switching to the unsent tab also rebuilds that
    /// list.
    /// </summary>
    private void OnTabChecked(object sender, RoutedEventArgs e)
    {
        // Guard against it firing before the panels exist during InitializeComponent.
        if (RecordPanel == null || CancelledPanel == null || SettingsPanel == null)
        {
            return;
        }
        RecordPanel.Visibility = TabRecord.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CancelledPanel.Visibility = TabCancelled.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.Visibility = TabSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (TabCancelled.IsChecked == true)
        {
            RefreshCancelledRecordings();
        }
    }

    private void OnCancelRecordingClick(object sender, RoutedEventArgs e) => ShowCancelConfirmation();

    /// <summary>
    /// Public so the host can open the prompt; it does nothing unless a state service reports an
    /// active recording. The live recorder's session id wins over the state service's.
    /// </summary>
    public void ShowCancelConfirmation()
    {
        if (_recordingState?.IsRecording != true)
        {
            return;
        }

        _cancelSessionId = _recorderService?.Sources.SessionId ?? _recordingState.CurrentSessionId;
        TabRecord.IsChecked = true;
        CancelDialogOverlay.Visibility = Visibility.Visible;
        // Deferred at Input priority so focus lands on the non-destructive button after the
        // overlay has become visible.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => KeepRecordingButton.Focus());
    }

    private void HideCancelConfirmation()
    {
        CancelDialogOverlay.Visibility = Visibility.Collapsed;
        _cancelSessionId = null;
    }

    private void OnKeepRecordingClick(object sender, RoutedEventArgs e) => HideCancelConfirmation();

    /// <summary>
    /// The id is read before HideCancelConfirmation clears it.
    /// </summary>
    private void OnConfirmCancelClick(object sender, RoutedEventArgs e)
    {
        var sessionId = _cancelSessionId;
        HideCancelConfirmation();
        RecordingCancelConfirmed?.Invoke(sessionId);
    }

    /// <summary>Shows the cancellation result after the recording has stopped.</summary>
    public void ShowRecordingCancelled()
    {
        // Checking the tab already refreshes the list through OnTabChecked when the tab changes;
        // the explicit refresh also covers the case where the tab was already checked.
        TabCancelled.IsChecked = true;
        ShowNotice("Recording cancelled. It has not been sent.");
        RefreshCancelledRecordings();
    }

    /// <summary>Opens the unsent recordings, for example after a failed upload.</summary>
    public void ShowUnsentRecordings(string? notice = null)
    {
        TabCancelled.IsChecked = true;
        RefreshCancelledRecordings();
        if (notice != null)
        {
            ShowNotice(notice);
        }
    }

    /// <summary>
    /// A single shared banner: each call replaces the text and switches between the error (red,
    /// alert icon) and confirmation (dark, check icon) styles.
    /// </summary>
    private void ShowNotice(string text, bool isError = false)
    {
        CancellationNotice.Text = text;
        CancellationNoticePanel.Background = isError ? Res("RedTintBrush") : Res("InkBrush");
        CancellationNotice.Foreground = isError ? Res("RedDarkTextBrush") : Brushes.White;
        CancellationNoticeIcon.Data = Geo(isError ? "IconAlertCircle" : "IconCheck");
        CancellationNoticeIcon.Foreground = isError ? Res("RedBrush") : Brushes.White;
        CancellationNoticePanel.Visibility = Visibility.Visible;
    }

    private void OnDismissNoticeClick(object sender, RoutedEventArgs e)
        => CancellationNoticePanel.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Falls back to an empty list before ItemsSource is first assigned.
    /// </summary>
    private IReadOnlyList<CancelledItemView> CancelledItems
        => CancelledRecordingsList.ItemsSource as IReadOnlyList<CancelledItemView> ?? Array.Empty<CancelledItemView>();

    /// <summary>
    /// Rows are looked up by folder after awaits, because a refresh may have replaced the row
    /// objects held before the await.
    /// </summary>
    private CancelledItemView? FindCancelled(string folder) => CancelledItems.FirstOrDefault(x => x.Folder == folder);

    /// <summary>
    /// Rows are rebuilt only when the local day changed or the folder sequence differs; otherwise
    /// only the count and empty state update. For [A, B] becoming [A, B, C], the rows are rebuilt
    /// and A and B keep their delete prompt and playback state. Errors are logged and swallowed.
    /// </summary>
    private void RefreshCancelledRecordings()
    {
        if (_cancelledRecordings is null)
        {
            return;
        }
        try
        {
            var recordings = _cancelledRecordings.GetRecordings();
            var existing = CancelledItems;
            // Relative dates must be recomputed even when the folder list is unchanged,
            // which happens when the app stays open past midnight.
            var today = DateTime.Now.Date;
            // SequenceEqual compares in order, so a reordering alone also rebuilds the rows.
            if (today != _cancelledListDay || !existing.Select(x => x.Folder).SequenceEqual(recordings.Select(x => x.Folder)))
            {
                // One instant is shared by every row so all relative times are computed against
                // the same moment.
                var now = DateTime.UtcNow;
                var items = recordings.Select(r =>
                {
                    var item = new CancelledItemView(r, now);
                    // A periodic refresh rebuilds the items; keep the UI state of rows that survived,
                    // including any in-progress playback.
                    var previous = existing.FirstOrDefault(x => x.Folder == r.Folder);
                    if (previous != null)
                    {
                        item.IsConfirmingDelete = previous.IsConfirmingDelete;
                        item.CopyPlaybackFrom(previous);
                    }
                    return item;
                }).ToList();
                // The recording being played no longer exists in this list: stop the player.
                var playing = _player.Folder;
                // If the playing folder is gone, the player is stopped before the old rows are
                // replaced.
                if (playing != null && items.All(x => x.Folder != playing))
                {
                    StopPlayback();
                }
                CancelledRecordingsList.ItemsSource = items;
                _cancelledListDay = today;
            }
            // Counts come from the fresh recordings on every call, even when the rows were kept.
            var count = recordings.Count;
            CancelledEmptyState.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CancelledCountText.Text = count.ToString();
            CancelledCountBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            _logger.Error("Cannot refresh unsent recordings", ex);
        }
    }

    /// <summary>
    /// Starts preview playback of an unsent recording: preparation runs on the thread pool, then
    /// playback starts only if this request is still current. The stop check comes before the busy
    /// checks so a playing row can always be stopped.
    /// </summary>
    private async void OnPlayCancelledClick(object sender, RoutedEventArgs e)
    {
        var item = ItemOf(sender);
        if (item is null || _cancelledRecordings is null)
        {
            return;
        }
        // Tapping the row being played stops it.
        if (item.IsPlaying)
        {
            StopPlayback();
            return;
        }
        if (item.IsPreparing || _cancelledActionInProgress)
        {
            return;
        }
        // Preparing playback can take seconds for a long recording.
        // Never start it while a recording is in progress.
        if (_recordingState?.IsRecording == true)
        {
            ShowNotice("Playback is unavailable while recording.", true);
            return;
        }

        // Only one recording can play at a time.
        StopPlayback();
        var folder = item.Folder;
        _playRequest = folder;
        item.IsPreparing = true;
        try
        {
            // The local folder is captured so the background work does not depend on the row
            // object.
            var path = await Task.Run(() => _cancelledRecordings.PreparePlayback(folder, _ffmpegPath));
            // Start only if the user has not moved on meanwhile; the finally block clears
            // the preparing state either way.
            if (_isClosed || _playRequest != folder || _recordingState?.IsRecording == true
                || FindCancelled(folder) is not { } current)
            {
                return;
            }
            current.IsPreparing = false;
            _player.Play(folder, path);
            // Duration is read after Play, once the player has opened the file.
            current.PlaybackSeconds = _player.DurationSeconds;
            current.PositionSeconds = 0;
            current.IsPlaying = true;
            _playbackTimer.Start();
        }
        catch (Exception ex)
        {
            _logger.Error("Cannot play unsent recording", ex);
            if (!_isClosed) ShowNotice("Cannot play this recording: " + ex.Message, true);
        }
        finally
        {
            // Only clears the request it owns. For example: play A, then B before A is ready; B
            // sets the request to B, A's preparation sees B and returns, and A's finally leaves
            // B's request in place.
            if (_playRequest == folder)
            {
                _playRequest = null;
            }
            if (FindCancelled(folder) is { } busy)
            {
                busy.IsPreparing = false;
            }
        }
    }

    /// <summary>
    /// Resets the row of the folder that was playing, found by folder because the rows may have
    /// been rebuilt.
    /// </summary>
    private void StopPlayback()
    {
        // Invalidates any preparation that is still running, so it cannot start playback later.
        _playRequest = null;
        _playbackTimer.Stop();
        var folder = _player.Folder;
        _player.Stop();
        if (folder != null)
        {
            if (FindCancelled(folder) is { } item)
            {
                item.IsPlaying = false;
                item.PositionSeconds = 0;
            }
        }
    }

    /// <summary>
    /// Resets the row to stopped at position zero; a notice appears only when the player reports an
    /// error.
    /// </summary>
    private void OnPlaybackEnded(string folder, Exception? error)
    {
        _playbackTimer.Stop();
        if (FindCancelled(folder) is { } item)
        {
            item.IsPlaying = false;
            item.PositionSeconds = 0;
        }
        if (error != null)
        {
            _logger.Error("Playback stopped", error);
            ShowNotice("Playback stopped: " + error.Message, true);
        }
    }

    /// <summary>
    /// The IsPlaying check short-circuits before the null-forgiven folder is used.
    /// </summary>
    private void UpdatePlaybackPosition()
    {
        // Moving the slider from the player must not be taken for a seek by the user.
        if (!_player.IsPlaying || _seekDragging || FindCancelled(_player.Folder!) is not { } item)
        {
            return;
        }
        _updatingPosition = true;
        try
        {
            item.PositionSeconds = _player.PositionSeconds;
        }
        finally
        {
            _updatingPosition = false;
        }
    }

    /// <summary>
    /// Treats a value change as a seek only when it comes from the user: not during a timer write
    /// or a drag, and only while the slider has the pointer or keyboard focus. The row must be
    /// playing and match the player's folder.
    /// </summary>
    private void OnSeekValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingPosition || _seekDragging
            || sender is not Slider slider || (!slider.IsMouseOver && !slider.IsKeyboardFocused))
        {
            return;
        }
        if (ItemOf(sender) is { IsPlaying: true } playing && _player.Folder == playing.Folder)
        {
            _player.Seek(e.NewValue);
        }
    }

    private void OnSeekDragStarted(object sender, DragStartedEventArgs e) => _seekDragging = true;

    /// <summary>
    /// Seeks to the final thumb position when the drag ends, because value changes during the drag
    /// were suppressed.
    /// </summary>
    private void OnSeekDragCompleted(object sender, DragCompletedEventArgs e)
    {
        _seekDragging = false;
        // Apply the final position as soon as the drag ends, without waiting for the next tick.
        if (sender is Slider slider && ItemOf(sender) is { IsPlaying: true } playing && _player.Folder == playing.Folder)
        {
            _player.Seek(slider.Value);
        }
    }

    /// <summary>
    /// Stops the player if this row is playing or is being prepared.
    /// </summary>
    private void StopPlaybackOf(CancelledItemView item)
    {
        // Also covers playback that is being prepared, which must not finish behind a deletion.
        if (_player.Folder == item.Folder || _playRequest == item.Folder)
        {
            StopPlayback();
        }
    }

    /// <summary>
    /// Row buttons and sliders carry their item view as DataContext.
    /// </summary>
    private static CancelledItemView? ItemOf(object sender)
        => (sender as FrameworkElement)?.DataContext as CancelledItemView;

    private async void OnSendCancelledClick(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item)
        {
            await SendCancelledAsync(item);
        }
    }

    /// <summary>
    /// Sends one unsent recording. The row list is disabled during the send; afterwards it is
    /// re-enabled and refreshed, and the status is updated so the footer reflects the new queue
    /// contents. Errors end as a red notice.
    /// </summary>
    private async Task SendCancelledAsync(CancelledItemView item)
    {
        if (_cancelledActionInProgress || _cancelledRecordings is null || !item.CanSendNow)
        {
            return;
        }
        StopPlaybackOf(item);
        _cancelledActionInProgress = true;
        CancelledRecordingsList.IsEnabled = false;
        try
        {
            // Enqueue the recording; the upload itself happens in the background.
            await Task.Run(() => _cancelledRecordings.Send(item.Folder, _ffmpegPath, DateTime.UtcNow));
            ShowNotice("Added to the transcription queue.");
        }
        catch (Exception ex)
        {
            _logger.Error("Cannot send unsent recording", ex);
            ShowNotice("Cannot send this recording: " + ex.Message, true);
        }
        finally
        {
            _cancelledActionInProgress = false;
            CancelledRecordingsList.IsEnabled = true;
            RefreshCancelledRecordings();
            UpdateStatus();
        }
    }

    /// <summary>
    /// Exactly one row shows the delete prompt: the clicked row is set and every other row is
    /// cleared.
    /// </summary>
    private void OnAskDeleteCancelledClick(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is not { } item) return;
        // Only one row asks for confirmation at a time.
        foreach (var other in CancelledRecordingsList.ItemsSource as IEnumerable<CancelledItemView> ?? Enumerable.Empty<CancelledItemView>())
        {
            other.IsConfirmingDelete = ReferenceEquals(other, item);
        }
    }

    private void OnKeepCancelledClick(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) item.IsConfirmingDelete = false;
    }

    /// <summary>
    /// Deletes synchronously on the UI thread. A row still preparing playback cannot be deleted,
    /// and the list is refreshed whether or not the delete succeeded.
    /// </summary>
    private void OnDeleteCancelledClick(object sender, RoutedEventArgs e)
    {
        if (_cancelledActionInProgress || _cancelledRecordings is null
            || ItemOf(sender) is not { IsPreparing: false } item) return;
        StopPlaybackOf(item);
        try
        {
            _cancelledRecordings.Delete(item.Folder);
            ShowNotice("Recording deleted.");
        }
        catch (Exception ex)
        {
            _logger.Error("Cannot delete unsent recording", ex);
            ShowNotice("Cannot delete this recording: " + ex.Message, true);
        }
        RefreshCancelledRecordings();
    }

    /// <summary>
    /// The Windows Forms Screen gives the working area of the monitor that holds the window, in
    /// pixels. At 150% scaling, a 1920x1040 area becomes 1280x693.3 units after
    /// TransformFromDevice.
    /// </summary>
    private void UpdateWindowWorkArea()
    {
        // Windows reports work areas in physical pixels; convert them to device-independent units.
        var source = PresentationSource.FromVisual(this);
        // Before the window has a presentation source there is no transform, so the
        // primary-monitor value stays.
        if (source?.CompositionTarget is null)
        {
            return;
        }

        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var screen = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
        _windowWorkArea = Rect.Transform(
            new Rect(screen.Left, screen.Top, screen.Width, screen.Height),
            source.CompositionTarget.TransformFromDevice);
        MaxHeight = _windowWorkArea.Height;
        KeepWindowWithinWorkArea();
    }

    /// <summary>
    /// Clamps only the vertical position. Max keeps the upper bound at least the top when the
    /// window is taller than the area: with top 0, bottom 1000 and height 700, a Top of 500 becomes
    /// 300.
    /// </summary>
    private void KeepWindowWithinWorkArea()
    {
        if (!IsLoaded || !double.IsFinite(Top))
        {
            return;
        }

        var top = Math.Clamp(Top, _windowWorkArea.Top, Math.Max(_windowWorkArea.Top, _windowWorkArea.Bottom - ActualHeight));
        // The 0.1 tolerance avoids writing Top for rounding noise, since each write raises
        // LocationChanged, which runs this method again.
        if (Math.Abs(Top - top) > 0.1)
        {
            Top = top;
        }
    }

    /// <summary>
    /// Central refresher, run on every status tick and after actions: hero panels, the cancel
    /// prompt, playback lockout, timer text, the periodic list refresh, hints, the microphone
    /// banner, the source display and the footer.
    /// </summary>
    private void UpdateStatus()
    {
        var isRecording = _recordingState?.IsRecording == true;
        IdleHero.Visibility = isRecording ? Visibility.Collapsed : Visibility.Visible;
        RecordingHero.Visibility = isRecording ? Visibility.Visible : Visibility.Collapsed;
        RecordingTabDot.Visibility = isRecording ? Visibility.Visible : Visibility.Collapsed;
        // The confirmation prompt belongs to the live recording. A late Stop event must not
        // leave it open or show a stale session identifier when the next recording starts.
        if (!isRecording && CancelDialogOverlay.Visibility == Visibility.Visible)
        {
            HideCancelConfirmation();
        }
        // Stop any playback while a recording is in progress.
        if (isRecording)
        {
            if (_player.IsPlaying || _playRequest != null)
            {
                StopPlayback();
            }
        }
        if (isRecording)
        {
            RecordingStartedText.Text = _recordingState!.StartedAt is { } started
                ? $"Started {started:HH:mm}"
                : "";
            UpdateRecordingTimer();
        }
        // Refresh the cancelled list periodically (a recording may have finished uploading or expired).
        if (!_cancelledActionInProgress && DateTime.UtcNow >= _nextCancelledRefresh)
        {
            RefreshCancelledRecordings();
            _nextCancelledRefresh = DateTime.UtcNow.AddSeconds(15);
        }
        UpdateHotkeyHints();
        AudioSettingsHintText.Text = isRecording
            ? "Audio changes apply to this recording right away. System audio follows the default Windows output."
            : "Changes save automatically and can be made during a recording.";
        // A selection not among present devices, such as an "(unavailable)" label added by
        // ApplyDevices, shows the offline banner.
        var micChoice = MicComboBox.SelectedItem as string;
        var micOffline = micChoice is not null && !_audioDevices.Contains(micChoice);
        MicUnavailableBanner.Visibility = micOffline ? Visibility.Visible : Visibility.Collapsed;
        MicUnavailableText.Text = isRecording
            ? "The selected microphone is unavailable. This recording uses the Windows default until it is reconnected."
            : "The selected microphone is unavailable. Reconnect it or choose another one.";

        UpdateListeningSources();
        UpdateFooter();
    }

    /// <summary>
    /// Writes the text only when it changed, since both the 40 ms and 500 ms ticks call this.
    /// </summary>
    private void UpdateRecordingTimer()
    {
        if (_recordingState?.IsRecording != true)
            return;
        var text = _recordingState.Elapsed.ToString(@"hh\:mm\:ss");
        if (RecordingTimerText.Text != text)
            RecordingTimerText.Text = text;
    }

    /// <summary>
    /// Reads the saved settings, not the draft, so hints change only after Save. The ItemsSource
    /// check forces the first fill even when both strings are empty because the hotkey is off.
    /// </summary>
    private void UpdateHotkeyHints()
    {
        var settings = _settingsStore.Current;
        var hotkey = settings.HotkeyEnabled
            ? HotkeyService.FormatHotkey(settings.HotkeyModifiers, settings.HotkeyVirtualKey)
            : "";
        if (hotkey == _shownHotkey && IdleHotkeyKeys.ItemsSource != null)
            return;
        _shownHotkey = hotkey;
        var parts = settings.HotkeyEnabled
            ? HotkeyService.FormatHotkeyParts(settings.HotkeyModifiers, settings.HotkeyVirtualKey)
            : Array.Empty<string>();
        IdleHotkeyKeys.ItemsSource = parts;
        RecordingHotkeyKeys.ItemsSource = parts;
        IdleHotkeyCaption.Text = settings.HotkeyEnabled ? "from anywhere" : "Keyboard shortcut is off";
        IdleHotkeyCaption.Margin = new Thickness(settings.HotkeyEnabled ? 4 : 0, 0, 0, 0);
        RecordingHotkeyRow.Visibility = settings.HotkeyEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The always-visible connection and upload indicator.</summary>
    private void UpdateFooter()
    {
        // The progress bar is shown only while a file is being uploaded.
        UploadProgressBar.Visibility = Visibility.Collapsed;

        if (_uploadQueue is null)
        {
            SetFooter(FooterTone.Neutral, "Upload queue unavailable");
            return;
        }

        try
        {
            var (pending, failed, _, lastFailed) = _uploadQueue.GetStats();
            // With 2 pending and 1 failed, waiting is 3; during an active upload the detail then
            // reads "2 more waiting".
            var waiting = pending + failed;
            if (waiting == 0)
            {
                SetFooter(FooterTone.Ok, "All recordings uploaded");
                return;
            }

            var active = _uploadWorker?.CurrentUpload;
            if (active is not null)
            {
                ShowUploadProgress(active, othersWaiting: waiting - 1);
                return;
            }

            if (_uploadWorker?.IsServerUnreachable == true)
            {
                // With NextPollAt 75 s away the detail reads "reconnecting in 01:15"; once it has
                // passed it reads "checking server…".
                var remainingOffline = _uploadWorker.NextPollAt - DateTime.UtcNow;
                SetFooter(
                    FooterTone.Offline,
                    "Server unreachable",
                    $" · {waiting} waiting · "
                        + (remainingOffline.TotalSeconds > 0
                            ? $"reconnecting in {remainingOffline:mm\\:ss}"
                            : "checking server…"));
                return;
            }

            var retryAt = _uploadQueue.GetNextRetryAt();
            var retryIn = retryAt.HasValue ? retryAt.Value - DateTime.UtcNow : (TimeSpan?)null;
            // Treated as due when no retry time exists or the time has passed, so no countdown is
            // shown.
            var due = retryIn is null || retryIn.Value.TotalSeconds <= 0;

            if (lastFailed)
            {
                SetFooter(FooterTone.Error, "Upload error",
                    $" · {failed} retrying" + (due ? " now…" : $" in {retryIn!.Value:mm\\:ss}"));
            }
            else
            {
                // Nothing failed: recordings are waiting their turn.
                SetFooter(FooterTone.Pending, $"{waiting} waiting to upload",
                    due ? " · attempting now…" : $" · next attempt {retryIn!.Value:mm\\:ss}");
            }
        }
        catch
        {
            SetFooter(FooterTone.Error, "Cannot read the upload queue");
        }
    }

    /// <summary>
    /// Shows a determinate bar only while uploading with a known fraction. A fraction of 0.437 sets
    /// the bar to 43.7 and labels it as a rounded percentage of about 44; other phases show a
    /// moving bar and a phase label.
    /// </summary>
    private void ShowUploadProgress(UploadProgress upload, int othersWaiting)
    {
        var fraction = upload.Fraction;
        UploadProgressBar.Visibility = Visibility.Visible;

        // Indeterminate while waiting for the server, during setup and while compressing;
        // proportional only while bytes are actually leaving the machine.
        UploadProgressBar.IsIndeterminate =
            upload.Phase != UploadPhase.Uploading || fraction is null;
        UploadProgressBar.Value = (fraction ?? 0) * 100;

        var label = upload.Phase switch
        {
            UploadPhase.Preparing => "Preparing upload…",
            UploadPhase.Compressing => "Compressing audio…",
            UploadPhase.Uploading => fraction is { } f ? $"Uploading {f:P0}" : "Uploading…",
            UploadPhase.Finalizing => "Finishing upload…",
            _ => "Uploading…",
        };
        var detail = upload.Phase == UploadPhase.Uploading && fraction != null
            ? $" · {FormatMegabytes(upload.BytesSent)} / {FormatMegabytes(upload.TotalBytes)} MB"
            : "";
        if (othersWaiting > 0) detail += $" · {othersWaiting} more waiting";

        SetFooter(FooterTone.Uploading, label, detail);
    }

    /// <summary>
    /// Shows either an icon (Ok, Error, Offline) or a coloured dot, never both; Error and Offline
    /// share the red text and red bar styling.
    /// </summary>
    private void SetFooter(FooterTone tone, string label, string detail = "")
    {
        var isError = tone is FooterTone.Error or FooterTone.Offline;

        string? iconName = tone switch
        {
            FooterTone.Ok => "IconCloudCheck",
            FooterTone.Error => "IconAlertCircle",
            FooterTone.Offline => "IconCloudOff",
            _ => null,
        };

        StatusIcon.Visibility = iconName is null ? Visibility.Collapsed : Visibility.Visible;
        if (iconName is not null)
        {
            StatusIcon.Data = Geo(iconName);
            StatusIcon.Foreground = isError ? Res("RedTextBrush") : Res("GreenIconBrush");
        }

        StatusDot.Visibility = iconName is null ? Visibility.Visible : Visibility.Collapsed;
        StatusDot.Fill = tone switch
        {
            FooterTone.Pending => Res("AmberBrush"),
            FooterTone.Uploading => Res("AccentBrush"),
            _ => Res("NeutralDotBrush"),
        };

        StatusLabelRun.Text = label;
        StatusLabelRun.Foreground = isError ? Res("RedTextBrush") : Res("TextBrush");
        StatusLabelRun.FontWeight = isError ? FontWeights.Medium : FontWeights.Normal;
        RetryCountdownRun.Text = detail;

        FooterBar.Background = isError ? Res("ErrorBarBrush") : new SolidColorBrush(Color.FromArgb(179, 255, 255, 255));
        FooterBar.BorderBrush = isError ? Res("ErrorBarBorderBrush") : new SolidColorBrush(Color.FromArgb(20, 26, 36, 68));
    }

    /// <summary>
    /// Uses binary megabytes with one decimal in invariant culture: 1,572,864 bytes gives "1.5" and
    /// 5,242,880 gives "5.0".
    /// </summary>
    private static string FormatMegabytes(long bytes)
        => (bytes / (1024.0 * 1024)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Drops stale sample batches: those from another session, from a source not capturing, from a
    /// different capture kind, or from a device other than the current one. The microphone compares
    /// its device id, falling back to its name; system audio compares the device id only.
    /// </summary>
    private void OnCapturedSamples(CapturedAudioSamples samples)
    {
        var sources = _recorderService!.Sources;
        if (sources.SessionId != samples.SessionId)
        {
            return;
        }
        var isMicrophone = samples.Source == RecordingAudioSource.Microphone;
        var source = isMicrophone ? sources.Microphone : sources.SystemAudio;
        if (source.Status != AudioSourceStatus.Capturing || source.Kind != samples.Kind)
        {
            return;
        }
        var currentDevice = isMicrophone ? source.DeviceId ?? source.Name : source.DeviceId;
        if (currentDevice != samples.DeviceId)
        {
            return; // A device change started a different capture instance.
        }
        (isMicrophone ? _microphoneLevel : _systemLevel).Add(
            source,
            samples.Buffer,
            samples.Count,
            samples.Format,
            _levelClock.Elapsed.TotalSeconds);
    }

    /// <summary>
    /// Runs on each 40 ms tick. UpdateListeningSources runs first and resets a capturing status to
    /// plain "Capturing", so the signal suffix added below is recomputed each tick instead of
    /// accumulating.
    /// </summary>
    private void UpdateAudioLevels()
    {
        UpdateRecordingTimer();
        UpdateListeningSources();
        var sources = _recorderService?.Sources ?? RecordingSources.Idle;
        UpdateBar(MicrophoneLevelBar, ListeningMicrophoneStatus, _microphoneLevel, sources.Microphone);
        UpdateBar(SystemAudioLevelBar, ListeningSystemAudioStatus, _systemLevel, sources.SystemAudio);

        void UpdateBar(AudioLevelBar bar, TextBlock status, AudioLevelMeter meter, AudioSourceInfo source)
        {
            // Bars are shown for any active session but only fill for a capturing source; other
            // sources reset their meter and show an empty bar.
            var isCapturing = sources.SessionId != null && source.Status == AudioSourceStatus.Capturing;
            bar.Visibility = sources.SessionId != null ? Visibility.Visible : Visibility.Collapsed;
            if (!isCapturing)
            {
                meter.Reset(null);
                bar.SetLevel(default);
                return;
            }
            var level = meter.Read(source, _levelClock.Elapsed.TotalSeconds);
            bar.SetLevel(level);
            // Only a plain "Capturing" status is refined; statuses with a detail or the fallback
            // text stay as they are.
            if (status.Text != "Capturing")
            {
                return;
            }
            status.Text = level.HasSamples
                ? level.Level > 0 ? "Capturing · signal" : "Capturing · silence"
                : source.Kind == AudioCaptureKind.WasapiLoopback
                    ? "Capturing · no audio packets (silence)"
                    : "Capturing · waiting for audio samples";
        }
    }

    /// <summary>
    /// Has two modes: during a recording or live session it shows each source's state from the
    /// recorder; otherwise it previews the saved choices and their availability.
    /// </summary>
    private void UpdateListeningSources()
    {
        var sources = _recorderService?.Sources ?? RecordingSources.Idle;
        var showingRecordingState = _recordingState?.IsRecording == true || sources.SessionId != null;
        SystemAudioCaptureModeText.Visibility = showingRecordingState ? Visibility.Collapsed : Visibility.Visible;

        if (showingRecordingState)
        {
            // A WASAPI microphone counts as available without a name check; other kinds must have
            // their name in the present device list.
            var microphoneAvailable = sources.Microphone.Kind == AudioCaptureKind.WasapiMicrophone
                || _audioDevices.Contains(sources.Microphone.Name);
            SetSourceDisplay(ListeningMicrophoneName, ListeningMicrophoneStatus, MicStatusDot, MicIconTile, null,
                sources.Microphone, microphoneAvailable);
            // Show the capturing device's name only when it differs from the selected one.
            var selectedMicrophone = MicComboBox.SelectedItem as string;
            var selectedMicrophoneName = selectedMicrophone is not null
                && _microphoneChoices.TryGetValue(selectedMicrophone, out var selectedMicrophoneDevice)
                    ? selectedMicrophoneDevice.Name
                    : selectedMicrophone;
            ListeningMicrophoneName.Visibility = !string.IsNullOrEmpty(sources.Microphone.Name)
                && sources.Microphone.Name != selectedMicrophoneName
                ? Visibility.Visible
                : Visibility.Collapsed;
            SetSystemPanelVisible(sources.SystemAudio.Status != AudioSourceStatus.Disabled);
            // A DirectShow source is checked by name among present devices, a loopback source by
            // id among active outputs, and any other kind counts as unavailable.
            var systemAvailable = sources.SystemAudio.Kind switch
            {
                AudioCaptureKind.DirectShow => _audioDevices.Contains(sources.SystemAudio.Name),
                AudioCaptureKind.WasapiLoopback => _audioOutputs.Active.Any(d => d.Id == sources.SystemAudio.DeviceId),
                _ => false,
            };
            SetSourceDisplay(ListeningSystemAudioName, ListeningSystemAudioStatus, SystemStatusDot, SystemIconTile,
                SystemIcon, sources.SystemAudio, systemAvailable,
                fallback: sources.SystemAudio.Kind == AudioCaptureKind.DirectShow);
            return;
        }

        // The idle preview uses the combo box selection, or the stored name if nothing is
        // selected.
        var choice = MicComboBox.SelectedItem as string ?? _settingsStore.Current.MicDeviceName;
        var isAvailable = _audioDevices.Contains(choice);
        ListeningMicrophoneName.Text = string.IsNullOrEmpty(choice) ? "No microphone available" : choice;
        ListeningMicrophoneName.Visibility = Visibility.Collapsed;
        ListeningMicrophoneStatus.Text = isAvailable ? "Ready" : string.IsNullOrEmpty(choice)
            ? "No microphone"
            : "Unavailable";
        ApplyTone(isAvailable ? Tone.Neutral : Tone.Warning, MicIconTile, MicStatusDot, ListeningMicrophoneStatus);
        SetSystemPanelVisible(_settingsStore.Current.CaptureSystemAudio);
        var output = _audioOutputs.Default;
        ListeningSystemAudioName.Text = output?.Name ?? "No Windows output device available";
        ListeningSystemAudioStatus.Text = output is not null ? "Ready" : "Unavailable";
        // Missing output only warns when system audio capture is switched on.
        ApplyTone(output is not null || !_settingsStore.Current.CaptureSystemAudio ? Tone.Neutral : Tone.Warning,
            SystemIconTile, SystemStatusDot, ListeningSystemAudioStatus);
        SystemIcon.Data = Geo("IconSpeaker");
    }

    private void SetSystemPanelVisible(bool visible)
    {
        ListeningSystemAudioPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        SystemAudioOffText.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Shows one live source. The pattern binds as !available &amp;&amp; (Capturing or Starting),
    /// so a capture on a missing device displays as Unavailable with a warning tone. Only Failed
    /// turns the speaker icon off.
    /// </summary>
    private void SetSourceDisplay(TextBlock name, TextBlock status, Ellipse dot, Border tile, Icon? icon,
        AudioSourceInfo source, bool available, bool fallback = false)
    {
        name.Text = string.IsNullOrEmpty(source.Name) ? "No device available" : source.Name;
        var state = source.Status;
        if (!available && state is AudioSourceStatus.Capturing or AudioSourceStatus.Starting)
        {
            state = AudioSourceStatus.Unavailable;
        }
        status.Text = state switch
        {
            AudioSourceStatus.Capturing => source.Detail ?? (fallback ? "Capturing · fallback device" : "Capturing"),
            AudioSourceStatus.Starting => "Starting capture…",
            AudioSourceStatus.Unavailable => "Unavailable · not capturing",
            AudioSourceStatus.Failed => "Capture failed",
            _ => "Not capturing",
        };
        var tone = state switch
        {
            AudioSourceStatus.Capturing => Tone.Live,
            AudioSourceStatus.Failed => Tone.Error,
            _ => Tone.Warning,
        };
        ApplyTone(tone, tile, dot, status);
        if (icon is not null)
        {
            icon.Data = Geo(tone == Tone.Error ? "IconSpeakerOff" : "IconSpeaker");
        }
    }

    /// <summary>
    /// Maps a tone to four resource keys; the tile foreground is set as an inherited text property
    /// so icons inside the tile pick it up.
    /// </summary>
    private void ApplyTone(Tone tone, Border tile, Ellipse dot, TextBlock status)
    {
        var (background, iconBrush, dotBrush, textBrush) = tone switch
        {
            Tone.Live => ("GreenTintBrush", "GreenTextBrush", "GreenBrush", "GreenTextBrush"),
            Tone.Warning => ("AmberTintBrush", "AmberIconBrush", "AmberBrush", "AmberTextBrush"),
            Tone.Error => ("RedTintBrush", "RedBrush", "RedBrush", "RedTextBrush"),
            _ => ("AccentTintBrush", "AccentTextBrush", "NeutralDotBrush", "TextSecondaryBrush"),
        };
        tile.Background = Res(background);
        TextElement.SetForeground(tile, Res(iconBrush));
        dot.Fill = Res(dotBrush);
        status.Foreground = Res(textBrush);
        status.FontWeight = tone == Tone.Live ? FontWeights.Medium : FontWeights.Normal;
    }

    /// <summary>
    /// Marshals to the dispatcher and checks _isClosed again there, because the window may close
    /// between posting and running.
    /// </summary>
    private void OnUpdateStatusChanged()
    {
        if (!_isClosed)
        {
            Dispatcher.BeginInvoke(() => { if (!_isClosed) RefreshUpdateStatus(); });
        }
    }

    /// <summary>
    /// Each notification restarts the 700 ms timer, so events at 0, 100 and 300 ms lead to a single
    /// refresh about 1000 ms after the first.
    /// </summary>
    private void OnAudioDevicesChanged()
    {
        if (_isClosed || Dispatcher.HasShutdownStarted)
        {
            return;
        }
        // Coalesce the notification bursts emitted while a device is connected or removed.
        Dispatcher.BeginInvoke(() =>
        {
            if (_isClosed)
            {
                return;
            }
            _deviceRefreshTimer.Stop();
            _deviceRefreshTimer.Start();
        });
    }

    /// <summary>
    /// Enumerates microphones and outputs on the thread pool and applies them on the UI thread. A
    /// request made during a run sets the pending flag, and the do-while loop makes another pass.
    /// The refresh button is disabled for the whole run.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        if (_isClosed)
        {
            return;
        }
        if (_isRefreshingDevices)
        {
            _deviceRefreshPending = true;
            return;
        }
        _isRefreshingDevices = true;
        RefreshDevicesButton.IsEnabled = false;
        try
        {
            do
            {
                _deviceRefreshPending = false;
                var (microphones, outputs) = await Task.Run(
                    () => (_deviceService.GetMicrophones(), _deviceService.GetAudioOutputs()));
                if (_isClosed)
                {
                    return;
                }
                ApplyMicrophones(microphones);
                _audioOutputs = outputs;
                UpdateStatus();
            } while (_deviceRefreshPending);
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to refresh audio devices", ex);
        }
        finally
        {
            _isRefreshingDevices = false;
            if (!_isClosed)
            {
                RefreshDevicesButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Synchronous first enumeration so the combo box is filled before LoadDraft and the first
    /// UpdateStatus.
    /// </summary>
    private void LoadDevices()
    {
        ApplyMicrophones(_deviceService.GetMicrophones());
    }

    /// <summary>
    /// Labels are device names, except that names shared by several devices get the id appended:
    /// two "USB Mic" devices become "USB Mic [id1]" and "USB Mic [id2]".
    /// </summary>
    private void ApplyMicrophones(AudioOutputDevices devices)
    {
        _microphoneChoices = devices.Active
            .ToDictionary(d => devices.Active.Count(x => x.Name == d.Name) > 1 ? d.Name + " [" + d.Id + "]" : d.Name, d => d);
        ApplyDevices(_microphoneChoices.Keys.ToList());
    }

    /// <summary>
    /// Rebuilds the combo box and restores the choice. A stored device id wins; when it matches no
    /// present device, the label "&lt;stored name&gt; (unavailable)" is added so the selection
    /// stays visible. The previous suppression flag is restored, so calls made during construction
    /// stay suppressed.
    /// </summary>
    private void ApplyDevices(List<string> devices)
    {
        var previousLoading = _isUpdatingAudioControls;
        _isUpdatingAudioControls = true;
        try
        {
            // Prefer the stored device id; the stored name is only a fallback.
            var choice = MicComboBox.SelectedItem as string ?? _settingsStore.Current.MicDeviceName;
            // When an id is stored, it overrides the current combo selection; the selection or
            // stored name is used only when no id exists.
            if (!string.IsNullOrEmpty(_settingsStore.Current.MicDeviceId))
            {
                choice = _microphoneChoices.FirstOrDefault(x => x.Value.Id == _settingsStore.Current.MicDeviceId).Key
                    ?? _settingsStore.Current.MicDeviceName + " (unavailable)";
            }
            _audioDevices = devices;

            // Clearing and refilling raise SelectionChanged, which the suppression flag keeps from
            // saving.
            MicComboBox.Items.Clear();
            foreach (var device in _audioDevices)
            {
                MicComboBox.Items.Add(device);
            }

            if (!string.IsNullOrEmpty(choice))
            {
                if (!MicComboBox.Items.Contains(choice))
                {
                    MicComboBox.Items.Add(choice);
                }
                MicComboBox.SelectedItem = choice;
            }
            else if (MicComboBox.Items.Count > 0)
            {
                MicComboBox.SelectedIndex = 0;
            }
        }
        finally
        {
            _isUpdatingAudioControls = previousLoading;
        }
    }

    /// <summary>
    /// Saved immediately rather than as part of the draft, then pushed to the recorder so a running
    /// recording picks it up. The status is updated after the await only if the window is still
    /// open.
    /// </summary>
    private async void OnCaptureSystemAudioChanged(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingAudioControls)
        {
            return;
        }
        _settingsStore.Current.CaptureSystemAudio = CaptureSystemAudioCheckBox.IsChecked == true;
        _settingsStore.Save();
        if (_recorderService is not null)
        {
            await _recorderService.UpdateAudioSettingsAsync(_settingsStore.Current);
        }
        if (!_isClosed)
        {
            UpdateStatus();
        }
    }

    /// <summary>
    /// Saves the chosen device's name and id. A label not in the map, such as a synthesized
    /// "(unavailable)" entry, stores the label as the name and an empty id.
    /// </summary>
    private async void OnMicrophoneChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingAudioControls || MicComboBox.SelectedItem is not string choice)
        {
            return;
        }

        _microphoneChoices.TryGetValue(choice, out var device);
        _settingsStore.Current.MicDeviceName = device?.Name ?? choice;
        _settingsStore.Current.MicDeviceId = device?.Id ?? "";
        _settingsStore.Save();
        if (_recorderService is not null)
        {
            await _recorderService.UpdateAudioSettingsAsync(_settingsStore.Current);
        }
        if (!_isClosed)
        {
            UpdateStatus();
        }
    }

    private async void OnRefreshDevicesClick(object sender, RoutedEventArgs e)
    {
        _logger.Info("Refreshing device list");
        await RefreshDevicesAsync();
    }

    /// <summary>
    /// Reads whichever key box is currently shown; the reveal toggle keeps the two in sync when
    /// switching.
    /// </summary>
    private string CurrentApiKey => _apiKeyRevealed ? ApiKeyPlainBox.Text : BearerTokenBox.Password;

    /// <summary>
    /// Copies saved settings into the draft controls; zero hotkey values are replaced by the
    /// defaults. Dirty checks are suppressed while filling and run once at the end.
    /// </summary>
    private void LoadDraft()
    {
        _isLoadingDraft = true;
        try
        {
            var s = _settingsStore.Current;
            ApiBaseUrlTextBox.Text = s.ApiBaseUrl;
            BearerTokenBox.Password = s.BearerToken;
            ApiKeyPlainBox.Text = s.BearerToken;
            ShowOnStartupCheckBox.IsChecked = s.ShowSettingsOnStartup;
            _startupRegistered = StartupManager.IsRegistered();
            RunOnStartupCheckBox.IsChecked = _startupRegistered;
            _isHotkeyEnabled = s.HotkeyEnabled;
            _hotkeyModifiers = s.HotkeyModifiers == 0 ? Settings.DefaultHotkeyModifiers : s.HotkeyModifiers;
            _hotkeyVirtualKey = s.HotkeyVirtualKey == 0 ? Settings.DefaultHotkeyVirtualKey : s.HotkeyVirtualKey;
            _isCapturingHotkey = false;
            HotkeyEnabledCheckBox.IsChecked = _isHotkeyEnabled;
            HideHotkeyHint();
            UpdateHotkeyUi();
        }
        finally
        {
            _isLoadingDraft = false;
        }
        UpdateDirtyState();
    }

    /// <summary>
    /// The startup checkbox is compared against the registration state, not the settings. The key
    /// combination counts only when the hotkey is enabled, so changing keys while it is disabled
    /// leaves the draft clean.
    /// </summary>
    private bool IsDraftDirty()
    {
        var s = _settingsStore.Current;
        var modifiers = s.HotkeyModifiers == 0 ? Settings.DefaultHotkeyModifiers : s.HotkeyModifiers;
        var vk = s.HotkeyVirtualKey == 0 ? Settings.DefaultHotkeyVirtualKey : s.HotkeyVirtualKey;
        return (RunOnStartupCheckBox.IsChecked == true) != _startupRegistered ||
            (ShowOnStartupCheckBox.IsChecked == true) != s.ShowSettingsOnStartup ||
            CurrentApiKey != s.BearerToken ||
            _isHotkeyEnabled != s.HotkeyEnabled ||
            (_isHotkeyEnabled && (_hotkeyModifiers != modifiers || _hotkeyVirtualKey != vk));
    }

    private void UpdateDirtyState()
    {
        // SaveBar is null when draft events fire during InitializeComponent.
        if (_isLoadingDraft || SaveBar == null)
        {
            return;
        }
        var dirty = IsDraftDirty();
        // The bar only appears when something actually changed: the normal state shows nothing.
        SaveBar.Visibility = dirty ? Visibility.Visible : Visibility.Collapsed;
        if (dirty)
        {
            SavedNotice.Visibility = Visibility.Collapsed;
        }

        // Display state of the API key, not a validity check.
        var hasKey = !string.IsNullOrWhiteSpace(CurrentApiKey);
        ApiKeyStatus.Visibility = hasKey ? Visibility.Collapsed : Visibility.Visible;
        ApiKeyStatusText.Text = "Not set · needed to upload";
    }

    private void OnDraftChanged(object sender, RoutedEventArgs e) => UpdateDirtyState();

    private void OnDraftTextChanged(object sender, TextChangedEventArgs e) => UpdateDirtyState();

    private void OnApiKeyChanged(object sender, RoutedEventArgs e) => UpdateDirtyState();

    private void OnApiKeyPlainChanged(object sender, TextChangedEventArgs e) => UpdateDirtyState();

    /// <summary>
    /// Before switching, copies the visible box into the one about to be shown, with dirty checks
    /// suppressed during the copy. The accessible name follows the tooltip.
    /// </summary>
    private void OnRevealApiKeyClick(object sender, RoutedEventArgs e)
    {
        // Keep both fields in sync while the reveal toggle is active.
        _isLoadingDraft = true;
        try
        {
            if (_apiKeyRevealed)
            {
                BearerTokenBox.Password = ApiKeyPlainBox.Text;
            }
            else
            {
                ApiKeyPlainBox.Text = BearerTokenBox.Password;
            }
        }
        finally
        {
            _isLoadingDraft = false;
        }

        _apiKeyRevealed = !_apiKeyRevealed;
        BearerTokenBox.Visibility = _apiKeyRevealed ? Visibility.Collapsed : Visibility.Visible;
        ApiKeyPlainBox.Visibility = _apiKeyRevealed ? Visibility.Visible : Visibility.Collapsed;
        ApiKeyRevealIcon.Data = Geo(_apiKeyRevealed ? "IconEyeOff" : "IconEye");
        var tip = _apiKeyRevealed ? "Hide API key" : "Show API key";
        ApiKeyRevealButton.ToolTip = tip;
        AutomationProperties.SetName(ApiKeyRevealButton, tip);
        UpdateDirtyState();
    }

    /// <summary>
    /// Hides a revealed key before reloading, so both boxes receive the saved value in their hidden
    /// state.
    /// </summary>
    private void OnDiscardClick(object sender, RoutedEventArgs e)
    {
        if (_apiKeyRevealed)
        {
            // Return the secret field to hidden without discarding the stored value.
            OnRevealApiKeyClick(sender, e);
        }

        LoadDraft();
    }

    /// <summary>
    /// Writes the draft into the settings, applies startup registration, saves, then registers the
    /// hotkey. Settings are already saved when registration is tried; if it fails, the saved notice
    /// is skipped and an error hint appears.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var s = _settingsStore.Current;
        // The endpoint is fixed.
        s.ApiBaseUrl = ProductionApiBaseUrl;
        s.BearerToken = CurrentApiKey;
        s.ShowSettingsOnStartup = ShowOnStartupCheckBox.IsChecked == true;
        s.HotkeyEnabled = _isHotkeyEnabled;
        s.HotkeyModifiers = _hotkeyModifiers;
        s.HotkeyVirtualKey = _hotkeyVirtualKey;

        s.RunOnStartup = RunOnStartupCheckBox.IsChecked == true;
        if (s.RunOnStartup)
        {
            StartupManager.Register();
        }
        else
        {
            StartupManager.Unregister();
        }
        _startupRegistered = s.RunOnStartup;

        _settingsStore.Save();
        _logger.Info($"Settings saved. Mic={s.MicDeviceName}, CaptureSystemAudio={s.CaptureSystemAudio}");

        var hotkeyApplied = true;
        if (_hotkeyService is not null)
        {
            if (!s.HotkeyEnabled)
            {
                _hotkeyService.Disable();
            }
            else
            {
                hotkeyApplied = _hotkeyService.Register(s.HotkeyModifiers, s.HotkeyVirtualKey);
            }
        }

        UpdateDirtyState();
        UpdateStatus();
        if (hotkeyApplied)
        {
            HideHotkeyHint();
            SavedNotice.Visibility = Visibility.Visible;
            _savedNoticeTimer.Stop();
            _savedNoticeTimer.Start();
        }
        else
        {
            ShowHotkeyHint("Already used by another app. Choose a different combination.", true);
        }
    }

    /// <summary>
    /// Leaving capture mode here means toggling the checkbox abandons a key capture in progress.
    /// </summary>
    private void OnHotkeyEnabledChanged(object sender, RoutedEventArgs e)
    {
        if (_isLoadingDraft) return;
        _isHotkeyEnabled = HotkeyEnabledCheckBox.IsChecked == true;
        _isCapturingHotkey = false;
        HideHotkeyHint();
        UpdateHotkeyUi();
        UpdateDirtyState();
    }

    /// <summary>
    /// Focus moves to the window so the next key press reaches OnWindowPreviewKeyDown.
    /// </summary>
    private void OnChangeHotkeyClick(object sender, RoutedEventArgs e)
    {
        _isCapturingHotkey = true;
        HideHotkeyHint();
        UpdateHotkeyUi();
        Keyboard.Focus(this);
    }

    /// <summary>
    /// Uses SetHotkeyEnabled so checking the box does not run its own handler, which would clear
    /// the reset hint.
    /// </summary>
    private void OnResetHotkeyClick(object sender, RoutedEventArgs e)
    {
        _hotkeyModifiers = Settings.DefaultHotkeyModifiers;
        _hotkeyVirtualKey = Settings.DefaultHotkeyVirtualKey;
        _isCapturingHotkey = false;
        SetHotkeyEnabled(true);
        UpdateHotkeyUi();
        ShowHotkeyHint("Reset to the default Ctrl+Alt+R.");
        UpdateDirtyState();
    }

    /// <summary>Sets the checkbox without its Checked/Unchecked handlers acting on the change.</summary>
    private void SetHotkeyEnabled(bool enabled)
    {
        _isHotkeyEnabled = enabled;
        _isLoadingDraft = true;
        try
        {
            HotkeyEnabledCheckBox.IsChecked = enabled;
        }
        finally
        {
            _isLoadingDraft = false;
        }
    }

    /// <summary>
    /// The preview event lets the window see keys before the focused control. While capturing,
    /// every key is handled; otherwise only Escape is used, to close the cancel prompt. Pressing
    /// Ctrl+Shift+K stores mask 6 and the virtual key of K.
    /// </summary>
    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Win+<key> and Alt+<key> arrive as system keys: the real key is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // When no hotkey is being captured, Escape closes the cancel confirmation.
        if (!_isCapturingHotkey)
        {
            if (key == Key.Escape && CancelDialogOverlay.Visibility == Visibility.Visible)
            {
                HideCancelConfirmation();
                e.Handled = true;
            }
            return;
        }
        e.Handled = true;

        // Escape keeps the current hotkey.
        if (key == Key.Escape)
        {
            _isCapturingHotkey = false;
            UpdateHotkeyUi();
            HideHotkeyHint();
            return;
        }

        // Ignore modifier-only presses.
        if (IsModifierKey(key))
        {
            return;
        }

        // Reads the modifiers held at the moment of the key press; a key without any modifier is
        // rejected with a hint.
        var modifiers = GetModifierMask(Keyboard.Modifiers);
        if (modifiers == 0)
        {
            ShowHotkeyHint("Use at least one modifier: Ctrl, Alt, Shift or Win.", true);
            return;
        }

        _hotkeyModifiers = modifiers;
        _hotkeyVirtualKey = KeyInterop.VirtualKeyFromKey(key);
        _isCapturingHotkey = false;
        SetHotkeyEnabled(true);
        UpdateHotkeyUi();
        HideHotkeyHint();
        UpdateDirtyState();
    }

    /// <summary>
    /// The key chips show the draft combination and are dimmed when the hotkey is disabled; capture
    /// mode swaps the display row for the capture panel.
    /// </summary>
    private void UpdateHotkeyUi()
    {
        HotkeyKeys.ItemsSource = HotkeyService.FormatHotkeyParts(_hotkeyModifiers, _hotkeyVirtualKey);
        HotkeyKeys.Opacity = _isHotkeyEnabled ? 1.0 : 0.45;
        HotkeyCapturePanel.Visibility = _isCapturingHotkey ? Visibility.Visible : Visibility.Collapsed;
        HotkeyDisplayRow.Visibility = _isCapturingHotkey ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowHotkeyHint(string text, bool isError = false)
    {
        HotkeyCaptureHintText.Text = text;
        var brush = isError ? Res("RedTextBrush") : Res("TextSecondaryBrush");
        HotkeyCaptureHintText.Foreground = brush;
        HotkeyHintIcon.Foreground = brush;
        HotkeyHintIcon.Data = Geo(isError ? "IconAlertCircle" : "IconInfo");
        HotkeyHintRow.Visibility = Visibility.Visible;
    }

    private void HideHotkeyHint()
    {
        HotkeyCaptureHintText.Text = "";
        HotkeyHintRow.Visibility = Visibility.Collapsed;
    }

    private static bool IsModifierKey(Key key) => key is
        Key.LeftCtrl or Key.RightCtrl or
        Key.LeftAlt or Key.RightAlt or
        Key.LeftShift or Key.RightShift or
        Key.LWin or Key.RWin;

    /// <summary>
    /// Combines the held modifiers into the stored mask: Ctrl+Alt+Win gives 2 | 1 | 8 = 11.
    /// </summary>
    private static int GetModifierMask(ModifierKeys modifiers)
    {
        int mask = 0;
        if ((modifiers & ModifierKeys.Alt) != 0) mask |= ModAlt;
        if ((modifiers & ModifierKeys.Control) != 0) mask |= ModControl;
        if ((modifiers & ModifierKeys.Shift) != 0) mask |= ModShift;
        if ((modifiers & ModifierKeys.Windows) != 0) mask |= ModWin;
        return mask;
    }

    private void ApplyApiBaseUrlMode()
    {
        // The endpoint is fixed: the field is hidden and locked.
        ApiBaseUrlTextBox.Text = ProductionApiBaseUrl;
        ApiBaseUrlPanel.Visibility = Visibility.Collapsed;
        ApiBaseUrlTextBox.IsEnabled = false;
    }

    /// <summary>
    /// Derives the display from the update service's status text. A status of "Checking for
    /// updates..." gives the label "Checking for updates · " plus the version, and the footer
    /// "Checking for updates…". Statuses starting with "You are using" show the up-to-date icon.
    /// </summary>
    private void RefreshUpdateStatus()
    {
        var ready = _updateService?.IsUpdateReady == true;
        var status = _updateService?.Status ?? "";
        var upToDate = status.StartsWith("You are using", StringComparison.Ordinal);

        UpdateStatusLabel.Text = ready
            ? "Version " + _updateService!.AvailableVersion + " is ready to install"
            : string.IsNullOrEmpty(status) ? _versionText : status.TrimEnd('.') + " · " + _versionText;
        UpdateOkIcon.Visibility = upToDate && !ready ? Visibility.Visible : Visibility.Collapsed;
        InstallUpdateButton.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
        FooterInstallButton.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
        FooterUpdateText.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        FooterUpdateText.Text = upToDate ? "Up to date"
            : status.StartsWith("Dev mode", StringComparison.Ordinal) ? "Dev mode"
            : status.Replace("...", "…");
    }

    private void OnInstallUpdateClick(object sender, RoutedEventArgs e)
    {
        UpdateInstallRequested?.Invoke();
    }

    private void OnRecordButtonClick(object sender, RoutedEventArgs e)
    {
        RecordingToggleRequested?.Invoke();
    }

    private void OnOpenLastSessionClick(object sender, RoutedEventArgs e)
    {
        OpenLastSessionRequested?.Invoke();
    }

    private void OnOpenSessionsFolderClick(object sender, RoutedEventArgs e)
    {
        OpenSessionsFolderRequested?.Invoke();
    }

    private void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// DragMove is called only for the left button, as it requires that button to be pressed.
    /// </summary>
    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Opens the link through the shell and marks the event handled so the hyperlink does not also
    /// navigate; failures are only logged.
    /// </summary>
    private void OnManageApiKeysNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to open API key management link", ex);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Selects the footer's icon or dot, its colours and whether the error styling applies.
    /// </summary>
    private enum FooterTone
    {
        Ok = 0,
        Neutral = 1,
        Pending = 2,
        Uploading = 3,
        Error = 4,
        Offline = 5,
    }

    /// <summary>
    /// Selects the tile, dot and status colours used by ApplyTone for source displays.
    /// </summary>
    private enum Tone
    {
        Neutral = 0,
        Live = 1,
        Warning = 2,
        Error = 3,
    }
}
