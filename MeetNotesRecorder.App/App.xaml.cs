/*
 * Runs a tray-resident recorder: it allows only one running instance, builds the settings,
 * session, device, recording, upload and update services at startup, and wires them to a tray
 * icon, context menu, global hotkey and settings window. Start and stop requests from the menu,
 * hotkey and window all end in StartRecording or StopRecording. RecorderService raises
 * RecordingStopped, which puts the finished audio on the UploadQueue for UploadWorker to send.
 * RecordingStateService.StateChanged drives menu visibility, the tray icon and a one-second
 * tooltip timer. Stop tasks collect in _audioPreparation so that update install, Exit and OnExit
 * can wait for them before teardown.
 */
using MeetNotesRecorder.App.Services;
using MeetNotesRecorder.App.Windows;
using MeetNotesRecorder.Core.Models;
using MeetNotesRecorder.Core.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Velopack;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace MeetNotesRecorder.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Chain of every pending stop task. It starts completed, so waiting with nothing recorded
        /// returns at once. StopRecording folds each new stop into it with WhenAll, so one Wait
        /// covers all earlier stops and surfaces a fault from any of them.
        /// </summary>
        private Task _audioPreparation = Task.CompletedTask;

        /// <summary>
        /// Fixed names, so a second launch opens the same kernel objects as the first: the mutex
        /// detects it and the event wakes the first instance.
        /// </summary>
        private const string MutexName = "MeetNotesRecorder_SingleInstance";
        private const string EventName = "MeetNotesRecorder_ShowSettings";

        private Mutex? _singleInstanceMutex;
        private EventWaitHandle? _showSettingsEvent;
        private Thread? _signalListenerThread;
        private System.Windows.Forms.NotifyIcon? _notifyIcon;
        private IAppLogger? _logger;
        private SettingsStore? _settingsStore;
        private RecordingStateService? _recordingState;
        private HotkeyService? _hotkeyService;
        private DispatcherTimer? _tooltipTimer;

        private RecorderService? _recorderService;
        private SessionStore? _sessionStore;
        private DeviceService? _deviceService;
        private CancelledRecordingStore? _cancelledRecordings;
        private DispatcherTimer? _retentionTimer;
        private UploadQueue? _uploadQueue;
        private Uploader? _uploader;
        private UploadWorker? _uploadWorker;

        private System.Windows.Forms.ToolStripLabel? _recordingHeaderItem;
        private System.Windows.Forms.ToolStripMenuItem? _startItem;
        private System.Windows.Forms.ToolStripMenuItem? _stopItem;
        private System.Windows.Forms.ToolStripMenuItem? _cancelItem;
        private System.Windows.Forms.ToolStripSeparator? _updateSeparator;
        private System.Windows.Forms.ToolStripMenuItem? _updateItem;
        private SettingsWindow? _settingsWindow;
        private UpdateService? _updateService;
        private System.Drawing.Icon? _iconIdle;
        private System.Drawing.Icon? _iconRecording;

        /// <summary>
        /// WPF and the WinForms tray components both need a single-threaded apartment on the UI
        /// thread.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Runs before the App object or the single-instance mutex exists, so the update
            // library handles its own startup hooks before any UI or instance check.
            VelopackApp.Build().Run();

            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // ── Single-instance via named mutex ──────────────────────
            _singleInstanceMutex = new Mutex(true, MutexName, out var createdNew);
            // createdNew is false when another process already holds the mutex.
            if (!createdNew)
            {
                // This instance does not own the mutex, so it must not release it on exit
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;

                // Another instance is already running – signal it to show settings
                try
                {
                    var wh = EventWaitHandle.OpenExisting(EventName);
                    wh.Set();
                }
                catch { /* ignore – other instance might not have the event yet */ }
                // Returning here creates no logger, services or tray icon. OnExit still runs, and
                // its null checks skip every unset field. StopRecordingAndWait finds no recording
                // and waits on an already completed task.
                Shutdown();
                return;
            }

            // Create the auto-reset event so the 2nd instance can signal us
            _showSettingsEvent = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);

            // Background thread that listens for the "show settings" signal
            _signalListenerThread = new Thread(ListenForShowSettingsSignal) { IsBackground = true };
            // Started before the services exist. A signal that arrives during startup blocks in
            // Dispatcher.Invoke until the UI thread finishes OnStartup.
            _signalListenerThread.Start();
            // ─────────────────────────────────────────────────────────

            base.OnStartup(e);

            // Created after the mutex check, so a second instance writes nothing to the log.
            _logger = new FileLogger();
            _logger.Info("=== Application starting ===");

            // Any exception while building the services ends in the message box and Shutdown
            // below.
            try
            {
                _settingsStore = new SettingsStore(_logger);
                // Must run before anything reads Current, because AutoDetectMicIfNeeded, the
                // hotkey and the update URL all read the loaded values.
                _settingsStore.Load();

                _sessionStore = new SessionStore(_logger);
                _deviceService = new DeviceService(_logger);
                _recorderService = new RecorderService(_logger, _sessionStore);
                // Subscribed before any recording can start, so no stop or error event is missed.
                _recorderService.RecordingError += OnRecordingError;
                _recorderService.RecordingStopped += OnRecordingStopped;

                _uploadQueue = new UploadQueue(_logger);
                _cancelledRecordings = new CancelledRecordingStore(_sessionStore, _uploadQueue, _logger);
                // Defaults to empty so a failed recovery still reaches ReportRecovered, which
                // returns at once on zero items.
                IReadOnlyList<CancelledRecording> recovered = Array.Empty<CancelledRecording>();
                try
                {
                    recovered = _cancelledRecordings.RecoverInterrupted(DateTime.UtcNow);
                }
                catch (Exception recoverEx)
                {
                    _logger.Error("Interrupted recording recovery failed", recoverEx);
                }
                // Unlike the timer tick, this first cleanup is not wrapped here. If it throws,
                // startup ends through the outer catch.
                _cancelledRecordings.CleanupExpired(DateTime.UtcNow);
                // Runs on the dispatcher thread every 15 minutes. The tick logs failures instead
                // of throwing, so the next tick tries again.
                _retentionTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
                _retentionTimer.Tick += (_, _) =>
                {
                    try { _cancelledRecordings.CleanupExpired(DateTime.UtcNow); }
                    catch (Exception ex) { _logger.Error("Retention cleanup failed; will retry", ex); }
                };
                _retentionTimer.Start();
                // The ffmpeg path is resolved once for the uploader. StartRecording and the
                // settings window resolve it again each time.
                _uploader = new Uploader(_logger, ResolveFfmpegPath());
                _uploadWorker = new UploadWorker(_logger, _uploadQueue, _uploader, _settingsStore);
                // Started only after the queue and settings exist. It is stopped through Dispose
                // on Exit and in OnExit.
                _uploadWorker.Start();

                _recordingState = new RecordingStateService(_logger);
                // The handler touches the tray menu items, but no recording can start before
                // InitializeTrayIcon has created them.
                _recordingState.StateChanged += OnRecordingStateChanged;

                // Load custom icons from embedded resources
                _iconIdle = LoadIconFromResource("Resources/icon_tray.ico");
                // Loaded before InitializeTrayIcon because the tray icon starts with _iconIdle.
                _iconRecording = LoadIconFromResource("Resources/icon_recording.ico");

                // Runs before the tray and hotkey exist, so a detected mic is saved before any
                // recording can be started.
                AutoDetectMicIfNeeded();
                InitializeTrayIcon();
                InitializeHotkey();
                InitializeTooltipTimer();

                // Created after InitializeTrayIcon because OnUpdateStatusChanged writes to the
                // update menu items.
                _updateService = new UpdateService(_logger);
                _updateService.StatusChanged += OnUpdateStatusChanged;

                // Must come after every service exists, because OnSettingsClick passes them all to
                // the window with null-forgiving operators.
                if (_settingsStore.Current.ShowSettingsOnStartup)
                {
                    OnSettingsClick(null!, EventArgs.Empty);
                }

                // Runs after the settings window may have opened, so the message can appear there
                // as well as in the tray balloon.
                ReportRecovered(recovered);

                _logger.Info("Application started successfully. Tray icon visible.");

                // Check for updates in background
                var apiBaseUrl = _settingsStore.Current.ApiBaseUrl.TrimEnd('/');
                if (!string.IsNullOrEmpty(apiBaseUrl))
                {
                    // Fire-and-forget. Any result comes back only through StatusChanged, which
                    // shows the update menu item.
                    _ = _updateService.CheckAndDownloadAsync(apiBaseUrl + "/updates");
                }
            }
            catch (Exception ex)
            {
                // _logger is assigned before the try, so it is set here.
                _logger!.Error("Fatal startup error", ex);
                MessageBox.Show(
                    $"Application failed to start:\n\n{ex.Message}\n\nCheck logs in %LOCALAPPDATA%\\MeetNotesRecorder\\logs\\app.log",
                    "AutoRecall",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <summary>
        /// Checks the tools/ffmpeg subfolder first, then the executable's folder. If neither file
        /// exists it still returns the first candidate, so a missing ffmpeg fails wherever the path
        /// is used, not here.
        /// </summary>
        private static string ResolveFfmpegPath()
        {
            var exeDir = AppContext.BaseDirectory;
            var candidates = new[]
            {
                Path.Combine(exeDir, "tools", "ffmpeg", "ffmpeg.exe"),
                Path.Combine(exeDir, "ffmpeg.exe"),
            };
            foreach (var c in candidates)
                if (File.Exists(c)) return c;
            return candidates[0];
        }

        // ── Recording ──────────────────────────────────────────────────

        private void StartRecording()
        {
            // Resolved on every start, so an ffmpeg placed after launch is picked up.
            var ffmpegPath = ResolveFfmpegPath();
            _recorderService!.StartRecording(_settingsStore!.Current, ffmpegPath);
            // If the recorder has no session id after starting, the state service is not started
            // and the menu stays idle.
            if (_recorderService.Sources.SessionId is not { } sessionId) return;
            // The elapsed delegate lets the tooltip read the recorder's live duration instead of a
            // copy.
            _recordingState!.Start(sessionId, _recorderService.StartedAt, () => _recorderService.Elapsed);
        }

        private void StopRecording()
        {
            try
            {
                // Not awaited. The UI returns at once while the recorder finishes writing audio.
                Task stopTask = _recorderService!.StopRecordingAsync();
                _audioPreparation = Task.WhenAll(_audioPreparation, stopTask);
            }
            catch (Exception ex)
            {
                _logger!.Error("Unhandled error while stopping recording", ex);
                OnRecordingError(ex);
            }
            finally
            {
                // The state is cleared only when the recorder really stopped. If stopping threw
                // while it kept running, the menu still shows Stop and Cancel.
                if (!_recorderService!.IsRecording) _recordingState!.Stop();
            }
        }

        private void StopRecordingAndWait()
        {
            // Stops only a live recording. Either way it then waits for all stop tasks started
            // earlier.
            if (_recordingState?.IsRecording == true) StopRecording();
            // Blocks the UI thread until every queued stop finishes. Wait wraps failures in an
            // AggregateException, which is logged here and not rethrown.
            try { _audioPreparation.Wait(); }
            catch (Exception ex) { _logger!.Error("Audio preparation failed during shutdown", ex); }
        }

        /// <summary>
        /// The cancel itself does not happen here. This opens or activates the window and asks it
        /// to confirm, and the window later raises RecordingCancelConfirmed, which leads to
        /// ConfirmCancelRecording.
        /// </summary>
        private void RequestCancelRecording()
        {
            if (!_recordingState!.IsRecording) return;
            OnSettingsClick(null!, EventArgs.Empty);
            _settingsWindow?.ShowCancelConfirmation();
        }

        private void ConfirmCancelRecording(string sessionId)
        {
            // Comparing the session id drops a confirmation for a recording that has already ended
            // or been replaced by a newer one.
            if (!_recordingState!.IsRecording || _recorderService!.Sources.SessionId != sessionId) return;
            try
            {
                _recorderService.CancelRecording();
                // Feedback goes to the open window if there is one, otherwise to a four-second
                // balloon. Clicking the balloon opens the unsent list.
                if (_settingsWindow is not null) _settingsWindow.ShowRecordingCancelled();
                else _notifyIcon!.ShowBalloonTip(4000, "Recording cancelled", "Kept on this PC for 7 days. Open AutoRecall > Unsent to send or delete it.", System.Windows.Forms.ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                _logger!.Error("Unhandled error while cancelling recording", ex);
                OnRecordingError(ex);
            }
            finally
            {
                // As in StopRecording, the state is cleared only once the recorder reports it is
                // no longer recording.
                if (!_recorderService!.IsRecording) _recordingState!.Stop();
            }
        }

        /// <summary>
        /// Single entry point for the hotkey and the window's record button.
        /// </summary>
        private void ToggleRecording()
        {
            if (_recordingState!.IsRecording)
                StopRecording();
            else
                StartRecording();
        }

        private void OnRecordingStopped(string sessionId, string audioPath)
        {
            try
            {
                // The session folder is the audio file's parent, and the metadata path comes from
                // that folder.
                var sessionFolder = Path.GetDirectoryName(audioPath)!;
                var metadataPath = SessionStore.GetMetadataFilePath(sessionFolder);

                // If enqueueing throws, the last-session folder is not updated, and the failure is
                // only logged with no message box.
                _uploadQueue!.Enqueue(sessionId, audioPath, metadataPath);
                _sessionStore!.SaveLastSessionFolder(sessionFolder);
                _logger!.Info("Upload job enqueued for session " + sessionId);
            }
            catch (Exception ex)
            {
                _logger!.Error("Failed to enqueue upload job", ex);
            }
        }

        private void OnRecordingError(Exception ex)
        {
            _logger!.Error("Recording error", ex);
            // BeginInvoke marshals onto the UI thread without blocking the caller, because the
            // error may be raised off the UI thread and the dialog is modal.
            Dispatcher.BeginInvoke(() =>
                MessageBox.Show(
                    $"Recording failed:\n\n{ex.Message}",
                    "AutoRecall",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error));
        }

        private void ReportRecovered(IReadOnlyList<CancelledRecording> recovered)
        {
            // Rounds to minutes from 60 seconds up. For example, 150 s gives Math.Round(2.5) = 2
            // (round to even), shown as '2 min', and 45.4 s gives '45 s'.
            static string Length(double seconds) => seconds >= 60 ? $"{Math.Round(seconds / 60)} min" : $"{Math.Round(seconds)} s";
            if (recovered.Count == 0) return;
            // For several recordings the durations are summed before formatting. For example, 90 s
            // + 45 s = 135 s, and Math.Round(2.25) gives '2 min'.
            string message;
            if (recovered.Count == 1)
            {
                var startedLocal = recovered[0].Metadata.StartedAt.ToLocalTime();
                // A recording from today shows only the time. Older ones use the culture's short
                // date and time pattern 'g'.
                var when = startedLocal.Date == DateTime.Today ? startedLocal.ToString("HH:mm") : startedLocal.ToString("g");
                message = $"The recording from {when} was interrupted. {Length(recovered[0].Metadata.DurationSeconds)} was saved and has not been sent.";
            }
            else message = $"{recovered.Count} interrupted recordings ({Length(recovered.Sum(x => x.Metadata.DurationSeconds))}) were saved and have not been sent.";
            // Goes to the window only if it is already open. The balloon is always shown.
            _settingsWindow?.ShowUnsentRecordings(message);
            // Clicking this eight-second balloon reaches the BalloonTipClicked handler, which
            // opens the unsent list.
            _notifyIcon!.ShowBalloonTip(8000, "Recording recovered", message + " Click to send or delete it.", System.Windows.Forms.ToolTipIcon.Info);
        }

        // ── Tray icon ──────────────────────────────────────────────────

        private void InitializeTrayIcon()
        {
            _notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = _iconIdle,
                Text = "AutoRecall - Idle",
                Visible = true
            };

            // One handler serves every balloon, both cancelled and recovered, and always opens the
            // window on its unsent list.
            _notifyIcon.BalloonTipClicked += (_, _) =>
                Dispatcher.Invoke(() =>
                {
                    OnSettingsClick(null!, EventArgs.Empty);
                    _settingsWindow?.ShowUnsentRecordings();
                });

            // Only a left click opens the window. A right click shows the ContextMenuStrip
            // assigned below.
            _notifyIcon.MouseClick += (_, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                    Dispatcher.Invoke(() => OnSettingsClick(null!, EventArgs.Empty));
            };

            var menu = new System.Windows.Forms.ContextMenuStrip
            {
                Renderer = new System.Windows.Forms.ToolStripProfessionalRenderer(
                    new TrayMenuColors()) { RoundedEdges = true },
                Font = new System.Drawing.Font("Segoe UI", 9.5f),
                ForeColor = TrayMenuColors.Text,
                Padding = new System.Windows.Forms.Padding(2, 4, 2, 4)
            };
            // Hidden until recording starts. UpdateTooltip writes its text with the elapsed time.
            _recordingHeaderItem = new System.Windows.Forms.ToolStripLabel
            {
                Font = new System.Drawing.Font(menu.Font, System.Drawing.FontStyle.Bold),
                Image = CreateDotImage(TrayMenuColors.Green),
                Padding = new System.Windows.Forms.Padding(0, 4, 0, 6),
                Available = false
            };
            _startItem = CreateMenuItem("Start recording", (_, _) =>
            {
                _logger!.Info("Start recording requested via menu");
                StartRecording();
            }, bold: true);
            // In WinForms a single '&' marks a mnemonic, so '&&' renders one literal ampersand.
            _stopItem = CreateMenuItem("Stop && upload", (_, _) =>
            {
                _logger!.Info("Stop recording requested via menu");
                StopRecording();
            }, bold: true);
            // Stop and Cancel start hidden. OnRecordingStateChanged swaps them with Start.
            _stopItem.Available = false;
            _cancelItem = CreateMenuItem("Cancel recording…", (_, _) =>
            {
                _logger!.Info("Cancel recording requested via menu");
                RequestCancelRecording();
            });
            _cancelItem.Available = false;
            // Stays hidden until OnUpdateStatusChanged sees an update ready.
            _updateItem = CreateMenuItem("Install update && restart", OnUpdateItemClick, bold: true);
            _updateItem.ForeColor = TrayMenuColors.Accent;
            _updateItem.Available = false;
            _updateSeparator = new System.Windows.Forms.ToolStripSeparator { Available = false };

            menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[]
            {
                _recordingHeaderItem,
                _startItem,
                _stopItem,
                _cancelItem,
                new System.Windows.Forms.ToolStripSeparator(),
                CreateMenuItem("Open AutoRecall", OnSettingsClick, bold: true),
                CreateMenuItem("Open last session", OnOpenLastSessionClick),
                CreateMenuItem("Open sessions folder", OnOpenSessionsFolderClick),
                _updateSeparator,
                _updateItem,
                new System.Windows.Forms.ToolStripSeparator(),
                CreateMenuItem("Exit", OnExitClick)
            });

            // Refreshed on every open, because the hotkey can be changed in the settings window. A
            // disabled hotkey shows no shortcut text.
            menu.Opening += (_, e) =>
            {
                var settings = _settingsStore!.Current;
                var hotkeyLabel = settings.HotkeyEnabled ? HotkeyService.FormatHotkey(settings.HotkeyModifiers, settings.HotkeyVirtualKey) : "";
                _startItem!.ShortcutKeyDisplayString = hotkeyLabel;
                _stopItem!.ShortcutKeyDisplayString = hotkeyLabel;
                // Refreshes the header's elapsed time, which may be almost a second stale between
                // timer ticks.
                UpdateTooltip();
            };

            _notifyIcon.ContextMenuStrip = menu;

            // Local function that captures menu, so bold items take their font from the menu's
            // font.
            System.Windows.Forms.ToolStripMenuItem CreateMenuItem(string text, EventHandler onClick, bool bold = false)
            {
                var item = new System.Windows.Forms.ToolStripMenuItem(text)
                {
                    Padding = new System.Windows.Forms.Padding(4, 3, 4, 3)
                };
                if (bold) item.Font = new System.Drawing.Font(menu.Font, System.Drawing.FontStyle.Bold);
                item.Click += onClick;
                return item;
            }
        }

        /// <summary>
        /// Colour table for the professional renderer. It gives a white background and image
        /// margin, and uses one hover colour for every selected and pressed gradient stop, so items
        /// show a flat highlight. The public colours are also used for menu text, the update item
        /// and the recording dot.
        /// </summary>
        private sealed class TrayMenuColors : System.Windows.Forms.ProfessionalColorTable
        {
            public static readonly System.Drawing.Color Text = System.Drawing.Color.FromArgb(26, 36, 68);
            public static readonly System.Drawing.Color Accent = System.Drawing.Color.FromArgb(75, 67, 201);
            public static readonly System.Drawing.Color Green = System.Drawing.Color.FromArgb(46, 176, 98);
            private static readonly System.Drawing.Color Hover = System.Drawing.Color.FromArgb(241, 240, 250);
            private static readonly System.Drawing.Color Border = System.Drawing.Color.FromArgb(226, 223, 236);
            private static readonly System.Drawing.Color Divider = System.Drawing.Color.FromArgb(236, 234, 243);

            public override System.Drawing.Color ToolStripDropDownBackground => System.Drawing.Color.White;
            public override System.Drawing.Color ImageMarginGradientBegin => System.Drawing.Color.White;
            public override System.Drawing.Color ImageMarginGradientMiddle => System.Drawing.Color.White;
            public override System.Drawing.Color ImageMarginGradientEnd => System.Drawing.Color.White;
            public override System.Drawing.Color MenuBorder => Border;
            public override System.Drawing.Color MenuItemBorder => Hover;
            public override System.Drawing.Color MenuItemSelected => Hover;
            public override System.Drawing.Color MenuItemSelectedGradientBegin => Hover;
            public override System.Drawing.Color MenuItemSelectedGradientEnd => Hover;
            public override System.Drawing.Color MenuItemPressedGradientBegin => Hover;
            public override System.Drawing.Color MenuItemPressedGradientEnd => Hover;
            public override System.Drawing.Color SeparatorDark => Divider;
            public override System.Drawing.Color SeparatorLight => System.Drawing.Color.White;
        }

        /// <summary>
        /// Draws an 8×8 circle centred in a transparent 16×16 bitmap, from 4 to 12 on each axis.
        /// The bitmap is returned to the caller, which keeps it as the header image.
        /// </summary>
        private static Bitmap CreateDotImage(System.Drawing.Color color)
        {
            var bitmap = new Bitmap(16, 16);
            using var g = Graphics.FromImage(bitmap);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(color);
            g.FillEllipse(brush, 4, 4, 8, 8);
            return bitmap;
        }

        // ── Hotkey ─────────────────────────────────────────────────────

        private void InitializeHotkey()
        {
            _hotkeyService = new HotkeyService(_logger);
            // Marshals onto the dispatcher thread before toggling, since the recording and tray
            // objects belong to the UI thread.
            _hotkeyService.HotkeyPressed += () => Dispatcher.Invoke(ToggleRecording);

            if (!_settingsStore!.Current.HotkeyEnabled)
            {
                // When the hotkey is off, the service is told to disable, and no registration is
                // attempted.
                _hotkeyService.Disable();
                return;
            }

            // If the saved combination cannot be registered, the service falls back to its default
            // combination.
            if (!_hotkeyService.Register(_settingsStore.Current.HotkeyModifiers, _settingsStore.Current.HotkeyVirtualKey))
            {
                _hotkeyService.RegisterDefault();
            }
        }

        // ── Tooltip timer ──────────────────────────────────────────────

        private void InitializeTooltipTimer()
        {
            // Created stopped. OnRecordingStateChanged starts it when recording begins and stops
            // it when recording ends.
            _tooltipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _tooltipTimer.Tick += (_, _) => UpdateTooltip();
        }

        private void OnRecordingStateChanged()
        {
            // Start is shown only when idle, and the header, Stop and Cancel only while recording.
            bool recording = _recordingState!.IsRecording;
            _recordingHeaderItem!.Available = recording;
            _startItem!.Available = !recording;
            _stopItem!.Available = recording;
            _cancelItem!.Available = recording;

            if (recording)
            {
                _notifyIcon!.Icon = _iconRecording;
                _tooltipTimer!.Start();
                // Called once right away so the tooltip does not show the idle text for the first
                // second.
                UpdateTooltip();
            }
            else
            {
                _notifyIcon!.Icon = _iconIdle;
                _tooltipTimer!.Stop();
                _notifyIcon.Text = "AutoRecall - Idle";
            }
        }

        private void UpdateTooltip()
        {
            if (!_recordingState!.IsRecording) return;
            var elapsed = _recordingState.Elapsed;
            // Uses the TimeSpan hours component, so 1 h 2 min 5 s shows as '01:02:05'. The hours
            // field holds only 0–23, so a day or more wraps.
            var formatted = elapsed.ToString(@"hh\:mm\:ss");
            _notifyIcon!.Text = "AutoRecall - Recording " + formatted;
            _recordingHeaderItem!.Text = "Recording   " + formatted;
        }

        // ── Auto mic setup ─────────────────────────────────────────────

        private void AutoDetectMicIfNeeded()
        {
            var configuredMic = _settingsStore!.Current.MicDeviceName;
            // The ffmpeg device list is used only to check that a saved microphone is present.
            var availableMics = _deviceService!.ListMicDevices(ResolveFfmpegPath());
            // A saved microphone is kept even when it is absent, with only a warning, so a
            // temporarily unplugged device keeps its setting.
            if (!string.IsNullOrWhiteSpace(configuredMic))
            {
                if (!availableMics.Contains(configuredMic))
                    _logger!.Warn("Configured microphone is unavailable: " + configuredMic + ". Keeping the saved selection.");
                return;
            }

            // With no saved choice, the system default microphone is used, and both its name and
            // id are persisted.
            var mic = _deviceService.GetMicrophones().Default;
            var micName = mic?.Name ?? "";
            if (!string.IsNullOrEmpty(micName))
            {
                _settingsStore.Current.MicDeviceName = micName;
                _settingsStore.Current.MicDeviceId = mic!.Id;
                _settingsStore.Save();
                _logger!.Info("Auto-configured mic: " + micName);
            }
            else
            {
                _logger!.Warn("No microphone devices detected. Configure one in Settings.");
            }
        }

        // ── Menu handlers ──────────────────────────────────────────────

        private void OnSettingsClick(object sender, EventArgs e)
        {
            // Keeps one window: a loaded window is only brought to the front.
            if (_settingsWindow is { IsLoaded: true })
            {
                _settingsWindow.Activate();
                return;
            }

            _logger!.Info("Opening Settings window");
            var ffmpegPath = ResolveFfmpegPath();
            _settingsWindow = new SettingsWindow(
                _settingsStore!, _deviceService!, ffmpegPath, _logger!, _uploadQueue!, _recordingState!, _uploadWorker!, _updateService!, _hotkeyService!, _recorderService!, _cancelledRecordings!);
            // Cancel confirmation, record toggle and update install are marshalled onto the UI
            // thread before they reach the recording and update code.
            _settingsWindow.RecordingCancelConfirmed += id => Dispatcher.Invoke(() => ConfirmCancelRecording(id));
            _settingsWindow.OpenLastSessionRequested += () => OnOpenLastSessionClick(null!, EventArgs.Empty);
            _settingsWindow.OpenSessionsFolderRequested += () => OnOpenSessionsFolderClick(null!, EventArgs.Empty);
            _settingsWindow.RecordingToggleRequested += () => Dispatcher.Invoke(ToggleRecording);
            _settingsWindow.UpdateInstallRequested += () => Dispatcher.Invoke(() => OnUpdateItemClick(null!, EventArgs.Empty));
            // Clearing the field lets the next click create a new window and makes the
            // _settingsWindow?. calls elsewhere skip a closed one.
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
            _settingsWindow.Activate();
        }

        private void OnUpdateStatusChanged()
        {
            // Invoke marshals onto the UI thread, since StatusChanged may fire from the background
            // update check. The separator always follows the item's visibility.
            Dispatcher.Invoke(() =>
            {
                _updateItem!.Available = _updateService!.IsUpdateReady;
                _updateSeparator!.Available = _updateService.IsUpdateReady;
            });
        }

        private void OnUpdateItemClick(object? sender, EventArgs e)
        {
            // Guards the window's install request as well as the menu item.
            if (!_updateService!.IsUpdateReady) return;
            // Asks only while recording. Any answer but Yes leaves the recording running and
            // cancels the update.
            if (_recordingState!.IsRecording && MessageBox.Show(
                "A recording is in progress. Stop recording and update?",
                "AutoRecall update",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // Stops recording and waits for all audio preparation before the update restarts the
            // process, so pending stop work finishes first.
            StopRecordingAndWait();
            _updateService.ApplyAndRestart();
        }

        private void OnOpenLastSessionClick(object sender, EventArgs e)
        {
            var folder = _sessionStore!.GetLastSessionFolder();
            // A null folder means no last session is known, so an information box is shown
            // instead.
            if (folder is not null)
            {
                _logger!.Info("Opening last session folder: " + folder);
                Process.Start("explorer.exe", folder);
            }
            else
            {
                MessageBox.Show("No recent session found.", "AutoRecall", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void OnOpenSessionsFolderClick(object sender, EventArgs e)
        {
            var folder = _sessionStore!.SessionsRoot;
            // Created on demand so Explorer has a folder to open on first use.
            Directory.CreateDirectory(folder);
            _logger!.Info("Opening sessions folder: " + folder);
            Process.Start("explorer.exe", folder);
        }

        private void OnExitClick(object sender, EventArgs e)
        {
            // Recording is stopped and its stop work waited for before the upload worker is
            // disposed. Shutdown then triggers OnExit for the remaining teardown.
            StopRecordingAndWait();
            _logger!.Info("=== Application exiting ===");
            _uploadWorker!.Dispose();
            _hotkeyService!.Dispose();
            _notifyIcon!.Visible = false;
            _notifyIcon.Dispose();
            Shutdown();
        }

        private void ListenForShowSettingsSignal()
        {
            // The loop ends when OnExit clears the field.
            while (_showSettingsEvent != null)
            {
                try
                {
                    _showSettingsEvent.WaitOne();
                    Dispatcher.Invoke(() => OnSettingsClick(null!, EventArgs.Empty));
                }
                catch
                {
                    // Any exception, such as a wait on a disposed handle at exit, ends the
                    // listener thread.
                    break;
                }
            }
        }

        private static System.Drawing.Icon LoadIconFromResource(string resourcePath)
        {
            // A pack URI for a resource compiled into this application. If the resource is
            // missing, the call throws, and during startup that ends in the fatal-error path.
            var uri = new Uri($"pack://application:,,,/{resourcePath}", UriKind.Absolute);
            var stream = Application.GetResourceStream(uri).Stream;
            return new System.Drawing.Icon(stream);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Waits for any recording stop first, so audio work finishes before the worker and
            // other services are disposed.
            StopRecordingAndWait();
            _retentionTimer?.Stop();
            // Set releases the listener from WaitOne before the handle is disposed, and clearing
            // the field ends its loop.
            _showSettingsEvent?.Set();
            _showSettingsEvent?.Dispose();
            _showSettingsEvent = null;
            // The field is null in a second instance, so only the owning instance releases the
            // mutex, on the UI thread that created it.
            _singleInstanceMutex?.ReleaseMutex();
            _singleInstanceMutex?.Dispose();
            _uploadWorker?.Dispose();
            _hotkeyService?.Dispose();
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }
            base.OnExit(e);
        }
    }
}
