using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace LockBox;

public enum RecoverableOperationKind
{
    Create,
    Open,
    Export,
    Rewrite
}

/// <summary>
/// Keeps a journal on disk of what a running operation creates and replaces, so a failed or
/// cancelled operation is rolled back at once, and one cut off by a crash at the next start.
/// </summary>
public static class OperationRecoveryService
{
    private static readonly string JournalDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LockBox", "Recovery");

    public static RecoveryTracker CreateTracker(RecoverableOperationKind kind) => new(kind, JournalDirectory);

    public static bool HasInterruptedOperations() => InterruptedJournals().Any();

    /// <summary>
    /// Rolls back every operation whose journal was left behind by a process that has ended, and
    /// returns how many there were. A journal that cannot be read is removed, since nothing can be
    /// recovered from it.
    /// </summary>
    public static int RecoverInterruptedOperations()
    {
        int count = 0;
        foreach ((string journalPath, RecoveryJournal journal) in InterruptedJournals().ToList())
        {
            if (journal is not null)
                RecoveryTracker.RollBack(journal);
            RecoveryTracker.DeleteQuiet(journalPath);
            count++;
        }
        return count;
    }

    /// <summary>
    /// The journals whose writing process has ended; a journal that names no process counts as
    /// interrupted, and one that is gone when read (its operation completed) is passed over.
    /// </summary>
    private static IEnumerable<(string Path, RecoveryJournal Journal)> InterruptedJournals()
    {
        if (!Directory.Exists(JournalDirectory))
            yield break;
        foreach (string journalPath in Directory.EnumerateFiles(JournalDirectory, "*.json"))
        {
            RecoveryJournal journal = null;
            try
            {
                journal = JsonSerializer.Deserialize<RecoveryJournal>(File.ReadAllText(journalPath));
            }
            catch (FileNotFoundException)
            {
                continue;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
            }
            if (journal is null || !IsWriterRunning(journal))
                yield return (journalPath, journal);
        }
    }

    /// <summary>
    /// The writer runs when a process with its id is running and started when it did, so that an
    /// id the system has since reused is not taken for it.
    /// </summary>
    private static bool IsWriterRunning(RecoveryJournal journal)
    {
        if (journal.ProcessId is not int processId || journal.ProcessStartTime is not DateTime startTime)
            return false;
        try
        {
            using Process process = Process.GetProcessById(processId);
            return Math.Abs((process.StartTime.ToUniversalTime() - startTime).TotalSeconds) < 1;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }
}

internal sealed class RecoveryJournal
{
    public RecoverableOperationKind Kind { get; set; }
    public int? ProcessId { get; set; }
    public DateTime? ProcessStartTime { get; set; }
    public List<RecoveryJournalEntry> Created { get; set; } = [];
    public List<RecoveryJournalEntry> Replaced { get; set; } = [];
}

internal sealed class RecoveryJournalEntry
{
    public string Path { get; set; } = "";
    public bool IsDirectory { get; set; }
    public string BackupPath { get; set; } = "";
}

public sealed class RecoveryTracker : IDisposable
{
    private readonly RecoveryJournal _journal;
    private readonly string _journalPath;
    private bool _completed;
    private bool _disposed;

    internal RecoveryTracker(RecoverableOperationKind kind, string journalDirectory)
    {
        using Process current = Process.GetCurrentProcess();
        _journal = new RecoveryJournal { Kind = kind, ProcessId = current.Id, ProcessStartTime = current.StartTime.ToUniversalTime() };
        Directory.CreateDirectory(journalDirectory);
        _journalPath = Path.Combine(journalDirectory, Guid.NewGuid().ToString("N") + ".json");
        Save();
    }

    /// <summary>
    /// Records a folder the operation is about to create; a folder that already exists is not the
    /// operation's and is never removed.
    /// </summary>
    public void TrackCreatedDirectory(string path)
    {
        string fullPath = Path.GetFullPath(path);
        if (Directory.Exists(fullPath))
            return;
        _journal.Created.Add(new RecoveryJournalEntry { Path = fullPath, IsDirectory = true });
        Save();
    }

    public void TrackCreatedFile(string path)
    {
        _journal.Created.Add(new RecoveryJournalEntry { Path = Path.GetFullPath(path) });
        Save();
    }

    /// <summary>
    /// Moves an existing file aside so its path can be written; a rollback puts it back and
    /// Complete deletes it.
    /// </summary>
    public void PrepareReplacement(string path)
    {
        string fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
            return;
        var entry = new RecoveryJournalEntry { Path = fullPath, BackupPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".bak" };
        _journal.Replaced.Add(entry);
        Save();
        File.Move(fullPath, entry.BackupPath);
    }

    public void Complete()
    {
        foreach (RecoveryJournalEntry entry in _journal.Replaced)
            DeleteQuiet(entry.BackupPath);
        _completed = true;
        DeleteQuiet(_journalPath);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_completed)
            return;
        RollBack(_journal);
        DeleteQuiet(_journalPath);
    }

    /// <summary>
    /// Removes what was created, newest first, then restores what was replaced.
    /// </summary>
    internal static void RollBack(RecoveryJournal journal)
    {
        for (int index = journal.Created.Count - 1; index >= 0; index--)
        {
            RecoveryJournalEntry entry = journal.Created[index];
            try
            {
                if (entry.IsDirectory && Directory.Exists(entry.Path))
                    Directory.Delete(entry.Path, recursive: true);
                else if (!entry.IsDirectory)
                    DeleteQuiet(entry.Path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        foreach (RecoveryJournalEntry entry in journal.Replaced)
        {
            try
            {
                if (File.Exists(entry.BackupPath))
                {
                    DeleteQuiet(entry.Path);
                    File.Move(entry.BackupPath, entry.Path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    internal static void DeleteQuiet(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    private void Save() => File.WriteAllText(_journalPath, JsonSerializer.Serialize(_journal));
}
