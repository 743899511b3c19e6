/*
 * Keeps a durable queue of per-session upload jobs in a SQLite file, opening a fresh connection
 * for each call so the methods share no connection state. A job starts as 'pending' and due now.
 * GetDueJobs returns pending and retry rows whose time has passed. MarkFailure moves a row to
 * 'retry' one interval later, and MarkSuccess moves it to 'done' and clears its multipart
 * progress. Done rows are then listed for local cleanup until MarkLocalFilesCleaned stamps them.
 * Timestamps are stored as round-trip UTC text, so SQL comparisons and ORDER BY work in plain
 * string order.
 */
using MeetNotesRecorder.Core.Models;
using Microsoft.Data.Sqlite;

namespace MeetNotesRecorder.Core.Services;

public class UploadQueue
  {
    private readonly IAppLogger _logger;
    private readonly string _dbPath;
    private readonly string _connectionString;

    /// <summary>
    /// Fixed retry delay: every failure pushes nextAttemptAt this many minutes past the failure
    /// time, whatever the attempt count.
    /// </summary>
    public const int RetryIntervalMinutes = 1;

    /// <summary>
    /// Raised only after a new row is committed, not when Enqueue returns an existing job; handlers
    /// run synchronously on the enqueuing thread.
    /// </summary>
    public event Action? JobEnqueued;

    /// <summary>
    /// With no storageFolder the database lives under the local application data folder. The folder
    /// is created if missing and the schema is prepared before the constructor returns, so every
    /// other method can assume the jobs table exists.
    /// </summary>
    public UploadQueue(IAppLogger logger, string? storageFolder = null)
    {
      _logger = logger;

      var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      var folder = storageFolder ?? Path.Combine(appData, "MeetNotesRecorder");
      Directory.CreateDirectory(folder);

      _dbPath = Path.Combine(folder, "queue.db");
      _connectionString = $"Data Source={_dbPath}";

      InitializeDatabase();
    }

    /// <summary>
    /// CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so the EnsureColumnExists
    /// calls are what give an existing table lacking them the multipart and cleanup columns, with
    /// the same defaults as the full schema.
    /// </summary>
    private void InitializeDatabase()
    {
      using var conn = new SqliteConnection(_connectionString);
      conn.Open();
      using var cmd = conn.CreateCommand();
      cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS jobs (
                id TEXT PRIMARY KEY,
                sessionId TEXT NOT NULL,
                filePath TEXT NOT NULL,
                metadataPath TEXT NOT NULL,
                status TEXT NOT NULL DEFAULT 'pending',
                attempts INTEGER NOT NULL DEFAULT 0,
                nextAttemptAt TEXT NOT NULL,
                lastError TEXT NOT NULL DEFAULT '',
                multipartUploadSessionId TEXT NOT NULL DEFAULT '',
                multipartPartSizeBytes INTEGER NOT NULL DEFAULT 0,
                multipartUploadedPartsJson TEXT NOT NULL DEFAULT '{}',
                localFilesCleanedAt TEXT NOT NULL DEFAULT '',
                createdAt TEXT NOT NULL,
                updatedAt TEXT NOT NULL
            )";
      cmd.ExecuteNonQuery();
      EnsureColumnExists(conn, "jobs", "multipartUploadSessionId", "TEXT NOT NULL DEFAULT ''");
      EnsureColumnExists(conn, "jobs", "multipartPartSizeBytes", "INTEGER NOT NULL DEFAULT 0");
      EnsureColumnExists(conn, "jobs", "multipartUploadedPartsJson", "TEXT NOT NULL DEFAULT '{}'");
      EnsureColumnExists(conn, "jobs", "localFilesCleanedAt", "TEXT NOT NULL DEFAULT ''");

      // Reset any previously failed jobs at startup so they retry immediately
      using var resetCmd = conn.CreateCommand();
      // Matching rows are made due at this moment, so the first GetDueJobs after startup picks
      // them up.
      resetCmd.CommandText = @"
            UPDATE jobs
            SET status = 'retry',
                nextAttemptAt = $now,
                updatedAt = $now
            WHERE status = 'failed'";
      resetCmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
      resetCmd.ExecuteNonQuery();

      _logger.Info($"Upload queue DB initialized at {_dbPath}");
    }


    private static void EnsureColumnExists(SqliteConnection conn, string table, string column, string definition)
    {
      using var pragmaCmd = conn.CreateCommand();
      pragmaCmd.CommandText = $"PRAGMA table_info({table})";
      using var reader = pragmaCmd.ExecuteReader();
      while (reader.Read())
      {
        if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
          return;
      }

      using var alterCmd = conn.CreateCommand();
      alterCmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
      alterCmd.ExecuteNonQuery();
    }
  
  /// <summary>
  /// RoundtripKind keeps the 'Z' that ToString("o") writes for UTC values, so the parsed DateTime
  /// comes back with Kind Utc rather than converted to local time.
  /// </summary>
  private static DateTime ParseUtc(string dateStr) => DateTime.Parse(dateStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Idempotent per session: the lookup and the insert share one transaction. If a row for
    /// sessionId exists, its id is returned, the transaction is disposed without commit, and no
    /// event is raised. A new job gets a 32-character hex id ("N" format) and is due immediately.
    /// </summary>
    public string Enqueue(string sessionId, string filePath, string metadataPath)
    {
      var job = new UploadJob
      {
        Id = Guid.NewGuid().ToString("N"),
        SessionId = sessionId,
        FilePath = filePath,
        MetadataPath = metadataPath,
        Status = "pending",
        Attempts = 0,
        NextAttemptAt = DateTime.UtcNow,
        CreatedAt = DateTime.UtcNow,
        UpdatedAt = DateTime.UtcNow
      };

      using var conn = new SqliteConnection(_connectionString);
      conn.Open();
      using var tx = conn.BeginTransaction();
      using var existingCmd = conn.CreateCommand();
      existingCmd.Transaction = tx;
      existingCmd.CommandText = "SELECT id FROM jobs WHERE sessionId = $sessionId LIMIT 1";
      existingCmd.Parameters.AddWithValue("$sessionId", sessionId);
      var existingId = existingCmd.ExecuteScalar() as string;
      if (existingId != null)
      {
        return existingId;
      }

      using var cmd = conn.CreateCommand();
      cmd.Transaction = tx;
      // localFilesCleanedAt is left at its '' default, which is what keeps a finished job listed
      // for cleanup until it is stamped.
      cmd.CommandText = @"
            INSERT INTO jobs (id, sessionId, filePath, metadataPath, status, attempts, nextAttemptAt, lastError, multipartUploadSessionId, multipartPartSizeBytes, multipartUploadedPartsJson, createdAt, updatedAt)
            VALUES ($id, $sessionId, $filePath, $metadataPath, $status, $attempts, $nextAttemptAt, $lastError, $multipartUploadSessionId, $multipartPartSizeBytes, $multipartUploadedPartsJson, $createdAt, $updatedAt)";
      cmd.Parameters.AddWithValue("$id", job.Id);
      cmd.Parameters.AddWithValue("$sessionId", job.SessionId);
      cmd.Parameters.AddWithValue("$filePath", job.FilePath);
      cmd.Parameters.AddWithValue("$metadataPath", job.MetadataPath);
      cmd.Parameters.AddWithValue("$status", job.Status);
      cmd.Parameters.AddWithValue("$attempts", job.Attempts);
      cmd.Parameters.AddWithValue("$nextAttemptAt", job.NextAttemptAt.ToString("o"));
      cmd.Parameters.AddWithValue("$lastError", job.LastError);
      cmd.Parameters.AddWithValue("$multipartUploadSessionId", job.MultipartUploadSessionId);
      cmd.Parameters.AddWithValue("$multipartPartSizeBytes", job.MultipartPartSizeBytes);
      cmd.Parameters.AddWithValue("$multipartUploadedPartsJson", job.MultipartUploadedPartsJson);
      cmd.Parameters.AddWithValue("$createdAt", job.CreatedAt.ToString("o"));
      cmd.Parameters.AddWithValue("$updatedAt", job.UpdatedAt.ToString("o"));
      cmd.ExecuteNonQuery();
      tx.Commit();

      _logger.Info($"Upload job enqueued: id={job.Id}, sessionId={sessionId}");
      // Firing after commit means a listener that queries the queue at once already sees the new
      // row.
      JobEnqueued?.Invoke();
      return job.Id;
    }

    public bool ContainsSession(string sessionId)
    {
      using var conn = new SqliteConnection(_connectionString);
      conn.Open();
      using var cmd = conn.CreateCommand();
      cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM jobs WHERE sessionId = $sessionId)";
      cmd.Parameters.AddWithValue("$sessionId", sessionId);
      // EXISTS yields 0 or 1, so the result is true exactly when some job row has this session id.
      return Convert.ToInt32(cmd.ExecuteScalar()) != 0;
    }

    /// <summary>
    /// Returns at most limit due jobs, oldest created first. Both sides of &lt;= are "o"-format UTC
    /// strings of equal layout, so text order matches time order. For example, a job failed at
    /// 10:00 has nextAttemptAt 10:01 and is returned by any call at or after 10:01. Done rows are
    /// never returned.
    /// </summary>
    public List<UploadJob> GetDueJobs(int limit = 5)
    {
      var now = DateTime.UtcNow.ToString("o");
      var jobs = new List<UploadJob>();

      using var conn = new SqliteConnection(_connectionString);
      conn.Open();
      using var cmd = conn.CreateCommand();
      cmd.CommandText = @"
            SELECT id, sessionId, filePath, metadataPath, status, attempts, nextAttemptAt, lastError,
                   multipartUploadSessionId, multipartPartSizeBytes, multipartUploadedPartsJson, createdAt, updatedAt
            FROM jobs
            WHERE status IN ('pending', 'retry') AND nextAttemptAt <= $now
            ORDER BY createdAt ASC
            LIMIT $limit";
      cmd.Parameters.AddWithValue("$now", now);
      cmd.Parameters.AddWithValue("$limit", limit);

      using var reader = cmd.ExecuteReader();
      while (reader.Read())
      {
        jobs.Add(new UploadJob
        {
          Id = reader.GetString(0),
          SessionId = reader.GetString(1),
          FilePath = reader.GetString(2),
          MetadataPath = reader.GetString(3),
          Status = reader.GetString(4),
          Attempts = reader.GetInt32(5),
          NextAttemptAt = ParseUtc(reader.GetString(6)),
          LastError = reader.GetString(7),
          MultipartUploadSessionId = reader.GetString(8),
          MultipartPartSizeBytes = reader.GetInt32(9),
          MultipartUploadedPartsJson = reader.GetString(10),
          CreatedAt = ParseUtc(reader.GetString(11)),
          UpdatedAt = ParseUtc(reader.GetString(12))
        });
      }

      return jobs;
    }

    /// <summary>
    /// Clears lastError and all multipart fields, so a finished job keeps no resume state.
    /// </summary>
    public void MarkSuccess(string jobId, string serverResponseJson)
    {
      using var conn = new SqliteConnection(_connectionString);
      conn.Open();
      using var cmd = conn.CreateCommand();
      cmd.CommandText = @"
            UPDATE jobs
            SET status = 'done',
                lastError = '',
                multipartUploadSessionId = '',
                multipartPartSizeBytes = 0,
                multipartUploadedPartsJson = '{}',
                updatedAt = $now
            WHERE id = $id";
      cmd.Parameters.AddWithValue("$id", jobId);
      cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
      cmd.ExecuteNonQuery();

      _logger.Info($"Upload job marked as done: id={jobId}");
    }

    /// <summary>
    /// Only id, session and the two paths are read; the other UploadJob properties stay at their
    /// defaults, so these objects serve only to locate files. A row drops out once
    /// MarkLocalFilesCleaned sets localFilesCleanedAt.
    /// </summary>
    public List<UploadJob> GetJobsAwaitingLocalCleanup(int limit = 20)
    {
      var jobs = new List<UploadJob>();
      using var conn = new SqliteConnection(_connectionString);
      conn.Open();
      using var cmd = conn.CreateCommand();
      cmd.CommandText = @"
            SELECT id, sessionId, filePath, metadataPath
            FROM jobs
            WHERE status = 'done' AND localFilesCleanedAt = ''
            ORDER BY updatedAt ASC
            LIMIT $limit";
      cmd.Parameters.AddWithValue("$limit", limit);

      using var reader = cmd.ExecuteReader();
      while (reader.Read())
      {
        jobs.Add(new UploadJob
        {
          Id = reader.GetString(0),
          SessionId = reader.GetString(1),
          FilePath = reader.GetString(2),
          MetadataPath = reader.GetString(3),
          Status = "done"
        });
      }

      return jobs;
    }

    public void MarkLocalFilesCleaned(string jobId)
    {
      using var conn = new SqliteConnection(_connectionString);
      conn.Open();
      using var cmd = conn.CreateCommand();
      // The status condition means a job that is not 'done' is never stamped as cleaned.
      cmd.CommandText = @"
            UPDATE jobs
            SET localFilesCleanedAt = $now,
                updatedAt = $now
            WHERE id = $id AND status = 'done'";
      cmd.Parameters.AddWithValue("$id", jobId);
      cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
      cmd.ExecuteNonQuery();
      _logger.Info($"Local files marked as cleaned: id={jobId}");
    }

    /// <summary>
    /// Reads attempts, adds one, and sets the row to 'retry', due RetryIntervalMinutes from now,
    /// with the error text; for example, attempts 2 becomes 3 and the next try is one minute later.
    /// An unknown id reads as 0 attempts, and the UPDATE then matches no row. No attempt limit is
    /// applied.
    /// </summary>
    public void MarkFailure(string jobId, string error)
    {
      using var conn = new SqliteConnection(_connectionString);
      conn.Open();

      // Get current attempts & apply fixed backoff (1 minute)
      using var selectCmd = conn.CreateCommand();
      selectCmd.CommandText = "SELECT attempts FROM jobs WHERE id = $id";
      selectCmd.Parameters.AddWithValue("$id", jobId);
      var attemptsObj = selectCmd.ExecuteScalar();
      var attempts = attemptsObj != null ? Convert.ToInt32(attemptsObj) : 0;
      var newAttempts = attempts + 1;
      var nextAttempt = DateTime.UtcNow.AddMinutes(RetryIntervalMinutes);

      using var cmd = conn.CreateCommand();
      cmd.CommandText = @"
            UPDATE jobs
            SET status = 'retry', attempts = $attempts, nextAttemptAt = $nextAttemptAt, lastError = $error, updatedAt = $now
            WHERE id = $id";
      cmd.Parameters.AddWithValue("$id", jobId);
      cmd.Parameters.AddWithValue("$attempts", newAttempts);
      cmd.Parameters.AddWithValue("$nextAttemptAt", nextAttempt.ToString("o"));
      cmd.Parameters.AddWithValue("$error", error);
      cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
      cmd.ExecuteNonQuery();

      _logger.Info($"Upload job failed: id={jobId}, attempts={newAttempts}, nextAttempt={nextAttempt:HH:mm:ss}, error={error}");
    }

    public int GetPendingCount()
    {
      using var conn = new SqliteConnection(_connectionString);
      conn.Open();
      using var cmd = conn.CreateCommand();
      // Counts fresh and retrying jobs whether or not they are due yet.
      cmd.CommandText = "SELECT COUNT(*) FROM jobs WHERE status IN ('pending', 'retry')";
      return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// COALESCE turns the NULL that SUM returns on an empty table into 0. hasErrors is true when
    /// any retry row carries a non-empty lastError.
    /// </summary>
    public (int pending, int retry, int done, bool hasErrors) GetStats()
    {
      using var conn = new SqliteConnection(_connectionString);
      conn.Open();
      using var cmd = conn.CreateCommand();
      cmd.CommandText = @"
            SELECT
                COALESCE(SUM(CASE WHEN status = 'pending' THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN status = 'retry' THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN status = 'done' THEN 1 ELSE 0 END), 0),
                COALESCE(SUM(CASE WHEN status = 'retry' AND lastError != '' THEN 1 ELSE 0 END), 0)
            FROM jobs";
      using var reader = cmd.ExecuteReader();
      if (reader.Read())
      {
        return (reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetInt32(3) > 0);
      }
      return (0, 0, 0, false);
    }

    /// <summary>
    /// Earliest scheduled time among pending and retry jobs, which may already be past; returns
    /// null when no such job exists.
    /// </summary>
    public DateTime? GetNextRetryAt()
    {
      using var conn = new SqliteConnection(_connectionString);
      conn.Open();
      using var cmd = conn.CreateCommand();
      cmd.CommandText = @"
            SELECT nextAttemptAt FROM jobs
            WHERE status IN ('pending', 'retry')
            ORDER BY nextAttemptAt ASC
            LIMIT 1";
      var result = cmd.ExecuteScalar() as string;
      return result != null ? ParseUtc(result) : null;
    }

    /// <summary>
    /// Persists resume data for a multipart upload in progress as given. GetDueJobs returns these
    /// fields with the job, so a later attempt can read them.
    /// </summary>
    public void SaveMultipartState(string jobId, string uploadSessionId, int partSizeBytes, string uploadedPartsJson)
    {
      using var conn = new SqliteConnection(_connectionString);
      conn.Open();
      using var cmd = conn.CreateCommand();
      cmd.CommandText = @"
            UPDATE jobs
            SET multipartUploadSessionId = $uploadSessionId,
                multipartPartSizeBytes = $partSizeBytes,
                multipartUploadedPartsJson = $uploadedPartsJson,
                updatedAt = $now
            WHERE id = $id";
      cmd.Parameters.AddWithValue("$id", jobId);
      cmd.Parameters.AddWithValue("$uploadSessionId", uploadSessionId);
      cmd.Parameters.AddWithValue("$partSizeBytes", partSizeBytes);
      cmd.Parameters.AddWithValue("$uploadedPartsJson", uploadedPartsJson);
      cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
      cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Resets the multipart fields to the schema defaults, leaving status and attempts untouched.
    /// </summary>
    public void ClearMultipartState(string jobId)
    {
      using var conn = new SqliteConnection(_connectionString);
      conn.Open();
      using var cmd = conn.CreateCommand();
      cmd.CommandText = @"
            UPDATE jobs
            SET multipartUploadSessionId = '',
                multipartPartSizeBytes = 0,
                multipartUploadedPartsJson = '{}',
                updatedAt = $now
            WHERE id = $id";
      cmd.Parameters.AddWithValue("$id", jobId);
      cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
      cmd.ExecuteNonQuery();
    }
  }
