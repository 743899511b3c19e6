/*
 * Runs a background loop that drains the upload queue. Each cycle first retries deleting local
 * files of finished jobs, then takes up to five due jobs, checks the server's health endpoint, and
 * uploads the jobs one at a time. A success writes the server response beside the audio, marks the
 * job done and deletes its local artifacts, while any exception marks the job for retry. Between
 * cycles the loop waits 30 seconds, or less when the queue's enqueue event releases the wake
 * semaphore.
 */
using System.Net.Http;
using MeetNotesRecorder.Core.Models;

namespace MeetNotesRecorder.Core.Services;

public class UploadWorker : IDisposable
  {
    private readonly IAppLogger _logger;
    private readonly UploadQueue _queue;
    private readonly Uploader _uploader;
    private readonly SettingsStore _settingsStore;

    private Task? _workerTask;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Initial count 0, maximum 1: any number of WakeUp calls before the next wait collapse into
    /// one early wake.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    // Server health state & next-check timing
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
    private static readonly HttpClient HealthClient = new() { Timeout = TimeSpan.FromSeconds(5) };
    private bool _lastHealthCheckFailed;
    private DateTime _nextPollAt;
    /// <summary>
    /// Written by the upload progress callback on the worker thread and read elsewhere through
    /// CurrentUpload; null when no upload is running.
    /// </summary>
    private volatile UploadProgress? _currentUpload;

    public bool IsServerUnreachable => _lastHealthCheckFailed;
    public DateTime NextPollAt => _nextPollAt;
    public UploadProgress? CurrentUpload => _currentUpload;

    public UploadWorker(IAppLogger logger, UploadQueue queue, Uploader uploader, SettingsStore settingsStore)
    {
      _logger = logger;
      _queue = queue;
      _uploader = uploader;
      _settingsStore = settingsStore;

      // React to new jobs instantly instead of waiting for the next poll tick.
      _queue.JobEnqueued += WakeUp;
    }

    // Called by UploadQueue.JobEnqueued; also safe to call directly.
    public void WakeUp()
    {
      try
      {
        // The count check avoids exceeding the maximum. The catches cover another caller releasing
        // between check and call, and an enqueue arriving after Dispose.
        if (_wake.CurrentCount == 0)
          _wake.Release();
      }
      catch (SemaphoreFullException) { /* already pending */ }
      catch (ObjectDisposedException) { }
    }

    public void Start()
    {
      _logger.Info("Upload worker starting (poll every 30s)");
      _workerTask = Task.Run(() => RunLoop(_cts.Token));
    }

    public void Stop()
    {
      _logger.Info("Upload worker stopping...");
      _cts.Cancel();
      try
      {
        // Waits at most 5 seconds. Cancellation during the initial delay ends the task as
        // cancelled, and the resulting AggregateException is swallowed.
        _workerTask?.Wait(TimeSpan.FromSeconds(5));
      }
      catch (AggregateException) { }
      _logger.Info("Upload worker stopped");
    }

    private async Task RunLoop(CancellationToken ct)
    {
      // Initial scan shortly after launch, then poll between scans.
      _nextPollAt = DateTime.UtcNow.AddSeconds(5);
      await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);

      while (!ct.IsCancellationRequested)
      {
        try
        {
          ProcessDueJobs();
        }
        catch (Exception ex)
        {
          _logger.Error("Upload worker error during processing", ex);
        }

        _nextPollAt = DateTime.UtcNow.Add(PollInterval);

        try
        {
          // Wait for either wake-up (JobEnqueued) or poll interval expiry - whichever comes first.
          var signaled = await _wake.WaitAsync(PollInterval, ct).ConfigureAwait(false);
          if (signaled)
            _logger.Info("Upload worker woken by new job");
        }
        catch (OperationCanceledException)
        {
          break;
        }
      }
    }

    /// <summary>
    /// An empty base URL counts as unreachable without touching the flag. Otherwise "/api/health"
    /// is appended after trimming trailing slashes, and only a 2xx response succeeds. Both error
    /// codes and exceptions fall to the failure path, and logging happens only when the state
    /// flips, so a long outage logs one warning.
    /// </summary>
    private bool IsServerReachable(Settings settings)
    {
      if (string.IsNullOrWhiteSpace(settings.ApiBaseUrl)) return false;
      try
      {
        var healthUrl = settings.ApiBaseUrl.TrimEnd('/') + "/api/health";
        var resp = HealthClient.GetAsync(healthUrl).GetAwaiter().GetResult();
        if (resp.IsSuccessStatusCode)
        {
          if (_lastHealthCheckFailed)
            _logger.Info("Server is reachable again, resuming uploads");
          _lastHealthCheckFailed = false;
          return true;
        }
      }
      catch
      {
        // Network error - server unreachable
      }
      if (!_lastHealthCheckFailed)
        _logger.Warn("Server unreachable, skipping upload cycle");
      _lastHealthCheckFailed = true;
      return false;
    }

    private void ProcessDueJobs()
    {
      // Runs before the due check, so cleanup still proceeds when nothing is due or the server is
      // down.
      ProcessCompletedJobCleanup();

      var jobs = _queue.GetDueJobs(5);
      if (jobs.Count == 0) return;

      var settings = _settingsStore.Current;
      // An unreachable server skips the whole batch without recording an attempt against any job.
      if (!IsServerReachable(settings))
      {
        return; // server unreachable, will retry next cycle
      }

      _logger.Info($"Upload worker found {jobs.Count} due job(s)");

      foreach (var job in jobs)
      {
        if (_cts.IsCancellationRequested) return;

        try
        {
          _logger.Info($"Processing upload job {job.Id} (session {job.SessionId}, attempt {job.Attempts + 1})");

          // Check file still exists
          if (!File.Exists(job.FilePath))
          {
            // A missing file counts as a failed attempt and is retried each interval like any
            // other failure.
            _logger.Warn($"Audio file missing for job {job.Id}: {job.FilePath}");
            _queue.MarkFailure(job.Id, $"File not found: {job.FilePath}");
            continue;
          }

          // Expose progress of the upload in flight.
          string response;
          try
          {
            // Blocks the worker thread until the upload finishes; the finally keeps CurrentUpload
            // from showing a finished or failed upload.
            response = _uploader.UploadAsync(job, settings, _queue, p => _currentUpload = p).GetAwaiter().GetResult();
          }
          finally
          {
            _currentUpload = null;
          }

          // Save server response next to audio
          var jobDir = Path.GetDirectoryName(job.FilePath);
          if (jobDir != null)
          {
            var responsePath = Path.Combine(jobDir, "server_response.json");
            // Overwrites any earlier server_response.json in that folder; an exception here is
            // recorded as a failure like an upload error.
            File.WriteAllText(responsePath, response);
            _logger.Info($"Server response saved to {responsePath}");
          }

          // Mark job as done
          _queue.MarkSuccess(job.Id, response);
          _logger.Info($"Upload succeeded for job {job.Id}");
          // A job whose files are not all deleted keeps an empty cleanup stamp and is retried by
          // ProcessCompletedJobCleanup next cycle.
          CleanupCompletedJobFiles(job);
        }
        catch (Exception ex)
        {
          _logger.Warn($"Upload failed for job {job.Id}: {ex.Message}");
          _queue.MarkFailure(job.Id, ex.Message);
        }
      }
    }


    private void ProcessCompletedJobCleanup()
    {
      List<UploadJob> jobs;
      try
      {
        jobs = _queue.GetJobsAwaitingLocalCleanup();
      }
      catch (Exception ex)
      {
        _logger.Warn($"Failed to load completed jobs awaiting local cleanup: {ex.Message}");
        return;
      }

      foreach (var job in jobs)
      {
        if (_cts.IsCancellationRequested) return;
        CleanupCompletedJobFiles(job);
      }
    }

    /// <summary>
    /// Deletes each artifact that exists and stamps the job cleaned only if none of the deletes
    /// threw. IO and access errors on one file are logged and the rest are still tried; any other
    /// exception also leaves the job for the next cycle.
    /// </summary>
    private void CleanupCompletedJobFiles(UploadJob job)
    {
      try
      {
        var artifacts = GetLocalAudioArtifacts(job.FilePath);
        var allDeleted = true;

        foreach (var artifactPath in artifacts)
        {
          try
          {
            if (!File.Exists(artifactPath)) continue;

            File.Delete(artifactPath);
            _logger.Info($"Deleted uploaded local audio file for job {job.Id}: {artifactPath}");
          }
          catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
          {
            allDeleted = false;
            _logger.Warn($"Failed to delete uploaded local audio file for job {job.Id}: {artifactPath}. Error: {ex.Message}");
          }
        }

        if (allDeleted)
        {
          _queue.MarkLocalFilesCleaned(job.Id);
        }
      }
      catch (Exception ex)
      {
        _logger.Warn($"Local cleanup failed for completed job {job.Id}; it will be retried. Error: {ex.Message}");
      }
    }

    /// <summary>
    /// Collects the recording's files: the audio itself, its ".upload.ogg" sibling (audio.wav gives
    /// audio.upload.ogg), fixed intermediate names in the same folder, and every existing
    /// *.rf64.wav there. The case-insensitive set drops duplicates, and a path with no directory
    /// yields only itself.
    /// </summary>
    internal static IReadOnlyCollection<string> GetLocalAudioArtifacts(string audioFilePath)
    {
      var artifacts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { audioFilePath };
      var directory = Path.GetDirectoryName(audioFilePath);
      if (string.IsNullOrWhiteSpace(directory)) return artifacts;

      var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(audioFilePath);
      artifacts.Add(Path.Combine(directory, $"{fileNameWithoutExtension}.upload.ogg"));
      artifacts.Add(Path.Combine(directory, "mic.wav"));
      artifacts.Add(Path.Combine(directory, "system-loopback.rf64.wav"));
      artifacts.Add(Path.Combine(directory, "system-loopback.wav"));

      if (Directory.Exists(directory))
      {
        foreach (var rf64Artifact in Directory.EnumerateFiles(directory, "*.rf64.wav"))
        {
          artifacts.Add(rf64Artifact);
        }
      }

      artifacts.Add(Path.Combine(directory, "system-loopback.rf64.wav.preparing"));
      artifacts.Add(Path.Combine(directory, "system-loopback.rf64.wav.segment.f32"));
      artifacts.Add(Path.Combine(directory, "mic.wav.preparing"));
      artifacts.Add(Path.Combine(directory, "mic.wav.segment.f32"));
      artifacts.Add(Path.Combine(directory, "audio.preparing.wav"));

      return artifacts;
    }

    public void Dispose()
    {
      // Unsubscribing first stops enqueues from touching the semaphore while it is being disposed.
      _queue.JobEnqueued -= WakeUp;
      Stop();
      _cts.Dispose();
      _wake.Dispose();
    }
  }
