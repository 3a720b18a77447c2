/*
 * Keeps a list of scheduled container-creation tasks in memory, guarded by one lock, and runs a
 * timer that hands work to a background tick. Callers can add, import, export and remove tasks,
 * and they only ever read tasks as copied snapshots. State updates and removals are published
 * through TaskChanged with a fresh snapshot, raised after the lock is released. ValidateRequest
 * checks a request against its structure and its license edition's policy. EnsureEnoughSpace sizes
 * the source with EstimateFolderSize and checks free space on the working and output drives. A
 * timer tick is skipped while an earlier one is still flagged as running, and Dispose stops the
 * timer.
 */
using LockBox.Licensing;

namespace LockBox;

public sealed partial class ContainerSchedulerService : IDisposable
{
    /// <summary>
    /// An extra 128 MiB (134,217,728 bytes) is added on top of the estimated source size in every
    /// disk-space requirement that EnsureEnoughSpace computes.
    /// </summary>
    private const long SafetyMarginBytes = 128L * 1024L * 1024L;

    /// <summary>
    /// Guards _tasks and the mutable fields of each ScheduledTask; the public reads copy data out
    /// while holding it.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<ScheduledTask> _tasks = [];
    /// <summary>
    /// The clock source, which the constructor lets the caller replace; it defaults to local
    /// DateTimeOffset.Now.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly string _tempRootPath;
    /// <summary>
    /// Does the actual container creation and yields a TimeSpan; the caller may swap it, and it
    /// defaults to LockBoxContainerService.CreateContainerAsync.
    /// </summary>
    private readonly Func<CreateContainerRequest, IProgress<ContainerProgress>?, CancellationToken, Task<TimeSpan>> _createContainerAsync;
    /// <summary>
    /// Null when the service is built with autoStart false, so nothing polls and Dispose has no
    /// timer to stop.
    /// </summary>
    private readonly Timer? _timer;
    private bool _disposed;
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically in OnTimerTick, so overlapping timer callbacks do not
    /// start a second tick.
    /// </summary>
    private int _timerTickRunning;

    public ContainerSchedulerService(
        Func<CreateContainerRequest, IProgress<ContainerProgress>?, CancellationToken, Task<TimeSpan>>? createContainerAsync = null,
        Func<DateTimeOffset>? now = null,
        string? tempRootPath = null,
        bool autoStart = true,
        TimeSpan? pollInterval = null)
    {
        _createContainerAsync = createContainerAsync ?? LockBoxContainerService.CreateContainerAsync;
        _now = now ?? (() => DateTimeOffset.Now);
        // A null, empty or whitespace argument falls back to a LockBox/Scheduler folder under the
        // system temp path.
        _tempRootPath = string.IsNullOrWhiteSpace(tempRootPath)
            ? Path.Combine(Path.GetTempPath(), "LockBox", "Scheduler")
            : tempRootPath;
        if (autoStart)
        {
            TimeSpan interval = pollInterval ?? TimeSpan.FromSeconds(30);
            // The due time and the period are both the interval, so the first tick fires one
            // interval after construction (30 seconds by default) and then repeats at that
            // spacing.
            _timer = new Timer(OnTimerTick, null, interval, interval);
        }
    }

    /// <summary>
    /// Raised after _sync is released, on the thread that made the change, and it carries a
    /// snapshot rather than the live task.
    /// </summary>
    public event EventHandler<SchedulerTaskChangedEventArgs>? TaskChanged;

    public IReadOnlyList<ScheduledContainerTaskSnapshot> Tasks
    {
        get
        {
            lock (_sync)
            {
                // Snapshots are built while the lock is held, so no task is read in the middle of
                // an update; each call returns a new list.
                return _tasks.Select(Snapshot).ToList();
            }
        }
    }

    public bool HasTasks
    {
        get
        {
            lock (_sync)
            {
                return _tasks.Count > 0;
            }
        }
    }

    /// <summary>
    /// Tasks added through this public method never allow a recurring action, whereas imports pass
    /// true.
    /// </summary>
    public Guid AddTask(ScheduledContainerTaskDefinition definition)
        => AddTask(definition, allowRecurringAction: false);

    public int AddImportedTasks(IEnumerable<ScheduledContainerTaskDefinition> definitions, LicenseEdition licenseEdition)
    {
        ThrowIfDisposed();
        int count = 0;
        foreach (ScheduledContainerTaskDefinition definition in definitions)
        {
            // Each definition is first rebuilt with its request tied to the given license edition
            // and then added. If any add throws, the loop stops, the exception propagates and no
            // count is returned; tasks already added are not rolled back here.
            AddTask(CloneForEdition(definition, licenseEdition), allowRecurringAction: true);
            count++;
        }

        return count;
    }

    public IReadOnlyList<ScheduledContainerTaskDefinition> ExportTaskDefinitions()
    {
        ThrowIfDisposed();
        lock (_sync)
        {
            // The export keeps only the definition fields, so the id, run times, state, skip count
            // and messages are not carried over.
            return _tasks.Select(task => new ScheduledContainerTaskDefinition
            {
                Name = task.Name,
                Frequency = task.Frequency,
                StartAt = task.StartAt,
                Request = CloneRequest(task.Request),
                DeleteSourceContentsAfterSuccess = task.DeleteSourceContentsAfterSuccess
            }).ToList();
        }
    }

    public bool RemoveTask(Guid id)
    {
        ScheduledTask? removedTask = null;
        lock (_sync)
        {
            int index = _tasks.FindIndex(task => task.Id == id);
            // A running task cannot be removed; both that case and an unknown id return false
            // without raising an event.
            if (index < 0 || _tasks[index].IsRunning)
            {
                return false;
            }

            removedTask = _tasks[index];
            _tasks.RemoveAt(index);
        }

        // The event fires after leaving the lock, so subscriber code never runs while _sync is
        // held.
        RaiseTaskChanged(removedTask);
        return true;
    }

    /// <summary>
    /// Any value outside the listed cases falls back to the Once key.
    /// </summary>
    public static string FrequencyLocalizationKey(ContainerScheduleFrequency frequency)
        => frequency switch
        {
            ContainerScheduleFrequency.Once => "ScheduleFrequencyOnce",
            ContainerScheduleFrequency.Every30Minutes => "ScheduleFrequencyEvery30Minutes",
            ContainerScheduleFrequency.Hourly => "ScheduleFrequencyHourly",
            ContainerScheduleFrequency.Every2Hours => "ScheduleFrequencyEvery2Hours",
            ContainerScheduleFrequency.Every3Hours => "ScheduleFrequencyEvery3Hours",
            ContainerScheduleFrequency.Every6Hours => "ScheduleFrequencyEvery6Hours",
            ContainerScheduleFrequency.Every9Hours => "ScheduleFrequencyEvery9Hours",
            ContainerScheduleFrequency.Every12Hours => "ScheduleFrequencyEvery12Hours",
            ContainerScheduleFrequency.Every18Hours => "ScheduleFrequencyEvery18Hours",
            ContainerScheduleFrequency.Daily => "ScheduleFrequencyDaily",
            ContainerScheduleFrequency.Every2Days => "ScheduleFrequencyEvery2Days",
            ContainerScheduleFrequency.Every3Days => "ScheduleFrequencyEvery3Days",
            ContainerScheduleFrequency.Every5Days => "ScheduleFrequencyEvery5Days",
            ContainerScheduleFrequency.Weekly => "ScheduleFrequencyWeekly",
            ContainerScheduleFrequency.Every2Weeks => "ScheduleFrequencyEvery2Weeks",
            ContainerScheduleFrequency.Monthly => "ScheduleFrequencyMonthly",
            ContainerScheduleFrequency.Every2Months => "ScheduleFrequencyEvery2Months",
            ContainerScheduleFrequency.Every3Months => "ScheduleFrequencyEvery3Months",
            ContainerScheduleFrequency.Every6Months => "ScheduleFrequencyEvery6Months",
            ContainerScheduleFrequency.Every9Months => "ScheduleFrequencyEvery9Months",
            ContainerScheduleFrequency.Yearly => "ScheduleFrequencyYearly",
            _ => "ScheduleFrequencyOnce"
        };

    /// <summary>
    /// Returns 0 for a blank or missing folder. Files that vanish or cannot be read during
    /// enumeration, and subfolders that cannot be listed, are skipped, so the result is a
    /// best-effort lower bound, and it saturates at long.MaxValue instead of overflowing.
    /// </summary>
    public static long EstimateFolderSize(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return 0;
        }

        long total = 0;
        // Setting AttributesToSkip to 0 overrides the default that skips hidden and system files,
        // so those files count toward the size too.
        foreach (string file in Directory.EnumerateFiles(folderPath, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
        {
            try
            {
                // Example: files of 10 and 20 bytes give a total of 30.
                total = SafeAdd(total, new FileInfo(file).Length);
            }
            catch
            {
            }
        }

        return total;
    }

    public void Dispose()
    {
        // Repeated calls do nothing; the flag is also read by OnTimerTick and ThrowIfDisposed.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _timer?.Dispose();
    }

    /// <summary>
    /// Copies the definition field by field but rebuilds its request through CloneRequest with the
    /// given edition, so imported tasks carry the importer's edition.
    /// </summary>
    private static ScheduledContainerTaskDefinition CloneForEdition(ScheduledContainerTaskDefinition definition, LicenseEdition licenseEdition)
        => new()
        {
            Name = definition.Name,
            Frequency = definition.Frequency,
            StartAt = definition.StartAt,
            Request = CloneRequest(definition.Request, null, licenseEdition),
            DeleteSourceContentsAfterSuccess = definition.DeleteSourceContentsAfterSuccess
        };

    /// <summary>
    /// The checks run in a fixed order and the first failure throws, so a request with several
    /// problems reports only the earliest one. Most failures are InvalidOperationException with a
    /// localized message.
    /// </summary>
    private static void ValidateRequest(CreateContainerRequest request)
    {
        LockBoxContainerService.ValidateFolderForCreate(request.SourceFolderPath);
        if (string.IsNullOrWhiteSpace(request.OutputContainerPath))
        {
            throw new InvalidOperationException(Localization.Translate("ServiceChooseContainerPath"));
        }

        if (string.IsNullOrWhiteSpace(request.MasterPassword))
        {
            throw new InvalidOperationException(Localization.Translate("ServiceEnterMasterPassword"));
        }

        if (LockBoxContainerService.IsPathInsideFolder(request.OutputContainerPath, request.SourceFolderPath))
        {
            throw new InvalidOperationException(Localization.Translate("ServiceContainerInsideSource"));
        }

        LicensePolicy policy = LicensePolicies.Get(request.LicenseEdition);
        int layerCount = request.Layers.Count;
        // An empty layer list fails here, before any edition check runs.
        if (layerCount is < 1 or > LockBoxContainerService.MaxLayerCount)
        {
            throw new InvalidOperationException(Localization.Translate("ServiceLayerCountInvalid", LockBoxContainerService.MaxLayerCount));
        }

        // The edition's limit can be tighter than the global maximum, so a request within
        // MaxLayerCount can still fail here.
        if (layerCount > policy.MaxEncryptionLayers)
        {
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionLayerCount", policy.MaxEncryptionLayers, LicenseEditionLabels.EditionName(request.LicenseEdition)));
        }

        if (request.CompressionEnabled && !policy.AllowsCompression)
        {
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionCompression", LicenseEditionLabels.EditionName(request.LicenseEdition)));
        }

        if (request.PaddingBytes > 0 && !policy.AllowsCryptoPadding)
        {
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionPadding", LicenseEditionLabels.EditionName(request.LicenseEdition)));
        }

        if (request.SplitPartSizeBytes > 0 && !policy.AllowsContainerSplitting)
        {
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionContainerSplit", LicenseEditionLabels.EditionName(request.LicenseEdition)));
        }

        if (!string.IsNullOrWhiteSpace(request.DestructionPassword) && !policy.AllowsContainerDestruction)
        {
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionContainerDestruction", LicenseEditionLabels.EditionName(request.LicenseEdition)));
        }

        // The destruction and master passwords must differ. The comparison is ordinal, so two
        // values that differ only in case pass.
        if (!string.IsNullOrWhiteSpace(request.DestructionPassword) && string.Equals(request.MasterPassword, request.DestructionPassword, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(Localization.Translate("ErrorDestructionPasswordMatchesMaster"));
        }

        // The edition checks above only look at values greater than zero, so negative values get
        // past them and are caught here.
        if (request.PaddingBytes < 0)
        {
            throw new InvalidOperationException(Localization.Translate("ServicePaddingNegative"));
        }

        if (request.SplitPartSizeBytes < 0)
        {
            throw new InvalidOperationException(Localization.Translate("ServiceSplitSizeNegative"));
        }

        for (int i = 0; i < request.Layers.Count; i++)
        {
            if (string.IsNullOrWhiteSpace(request.Layers[i].Key))
            {
                // The index in the message is one-based: the third layer (i = 2) reports 3.
                throw new InvalidOperationException(Localization.Translate("ServiceEnterKeyIteration", i + 1));
            }

            // Ids are matched case-insensitively. An unknown id throws NotSupportedException from
            // GetById instead of the InvalidOperationException used elsewhere.
            CryptoProfile profile = CryptoProfiles.GetById(request.Layers[i].AlgorithmId);
            if (request.LicenseEdition < profile.MinimumEdition)
            {
                throw new InvalidOperationException(Localization.Translate("LicenseRestrictionAlgorithm", profile.DisplayName, LicenseEditionLabels.EditionName(request.LicenseEdition)));
            }
        }
    }

    private static void EnsureEnoughSpace(CreateContainerRequest request, string workingDirectory)
    {
        // Worked example: a 1 GiB source with no padding or splitting needs 1 GiB + 128 MiB on the
        // working drive and the same on the output drive. With splitting on, the output need grows
        // by another 1 GiB, to 2 GiB + 128 MiB.
        long sourceBytes = EstimateFolderSize(request.SourceFolderPath);
        long requiredTemp = SafeAdd(sourceBytes, SafetyMarginBytes);
        long requiredOutput = SafeAdd(SafeAdd(sourceBytes, request.PaddingBytes), SafetyMarginBytes);
        if (request.SplitPartSizeBytes > 0)
        {
            requiredOutput = SafeAdd(requiredOutput, sourceBytes);
        }

        // The working drive is checked first, so if both drives are short the error names the
        // source-copy purpose.
        EnsureAvailableSpace(workingDirectory, requiredTemp, Localization.Translate("SchedulerDiskSpaceSourceCopy"));
        EnsureAvailableSpace(request.OutputContainerPath, requiredOutput, Localization.Translate("SchedulerDiskSpaceContainerOutput"));
    }

    private static void EnsureAvailableSpace(string anyPathOnDrive, long requiredBytes, string purpose)
    {
        // The path need not exist, because only its root is used; for example, a full path under
        // C:\ resolves to the C:\ drive.
        string root = Path.GetPathRoot(Path.GetFullPath(anyPathOnDrive));
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new InvalidOperationException(Localization.Translate("ServiceCannotDetermineContainerFolder"));
        }

        DriveInfo drive = new(root);
        // A shortfall throws IOException, unlike the validation errors, and the message includes
        // the required and available sizes.
        if (drive.AvailableFreeSpace < requiredBytes)
        {
            throw new IOException(Localization.Translate("ErrorNotEnoughSchedulerSpace", purpose, drive.Name, LockBoxContainerService.FormatBytes(requiredBytes), LockBoxContainerService.FormatBytes(drive.AvailableFreeSpace)));
        }
    }

    private void OnTimerTick(object? state)
    {
        // Exchange stores 1 and returns the old value. An old value of 1 means a tick is still
        // flagged as running, so this callback does nothing and the flag stays set.
        if (_disposed || Interlocked.Exchange(ref _timerTickRunning, 1) == 1)
        {
            return;
        }

        // The work goes to the thread pool without being awaited, so the timer callback returns at
        // once; the flag set above is not cleared here.
        _ = Task.Run(TickAsync);
    }

    /// <summary>
    /// The state, message and error are written together under the lock, so readers never see a mix
    /// of old and new values; the event follows outside the lock.
    /// </summary>
    private void UpdateTaskState(ScheduledTask task, ScheduledContainerTaskState state, string message, string error)
    {
        lock (_sync)
        {
            task.State = state;
            task.LastMessage = message;
            task.LastError = error;
        }

        RaiseTaskChanged(task);
    }

    private void RaiseTaskChanged(ScheduledTask task)
    {
        TaskChanged?.Invoke(this, new SchedulerTaskChangedEventArgs(Snapshot(task)));
    }

    /// <summary>
    /// Copies the task's own fields plus only the source and output paths of its request. The rest
    /// of the request, including the passwords and layer keys, is not exposed.
    /// </summary>
    private static ScheduledContainerTaskSnapshot Snapshot(ScheduledTask task)
        => new()
        {
            Id = task.Id,
            Name = task.Name,
            Frequency = task.Frequency,
            StartAt = task.StartAt,
            NextRunAt = task.NextRunAt,
            LastRunAt = task.LastRunAt,
            LastSuccessAt = task.LastSuccessAt,
            LastFailureAt = task.LastFailureAt,
            State = task.State,
            IsRunning = task.IsRunning,
            SkippedRuns = task.SkippedRuns,
            LastMessage = task.LastMessage,
            LastError = task.LastError,
            SourceFolderPath = task.Request.SourceFolderPath,
            OutputContainerPath = task.Request.OutputContainerPath,
            DeleteSourceContentsAfterSuccess = task.DeleteSourceContentsAfterSuccess
        };

    private static long SafeAdd(long total, long value)
    {
        // Comparing against long.MaxValue - value avoids computing a sum that would overflow; for
        // example, total = long.MaxValue - 5 with value = 10 returns long.MaxValue.
        if (total > long.MaxValue - value)
        {
            return long.MaxValue;
        }

        return total + value;
    }

    /// <summary>
    /// Empties the directory but keeps it: the top-level files are deleted first, then each
    /// subfolder recursively. Any failure propagates to the caller.
    /// </summary>
    private static void ClearDirectory(string directory)
    {
        foreach (string file in Directory.EnumerateFiles(directory))
        {
            File.Delete(file);
        }

        foreach (string child in Directory.EnumerateDirectories(directory))
        {
            Directory.Delete(child, recursive: true);
        }
    }

    /// <summary>
    /// Unlike ClearDirectory, this removes the folder itself and swallows every error, so a failed
    /// cleanup never throws from here.
    /// </summary>
    private static void CleanupWorkingDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch
        {
        }
    }

    private static string SafeFileName(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes '_'; for example, "a/b" becomes "a_b". Which
        // characters are invalid depends on the platform.
        string safe = new(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        // An empty or whitespace result yields "source", so a non-blank name always comes back.
        return string.IsNullOrWhiteSpace(safe) ? "source" : safe;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ContainerSchedulerService));
        }
    }

    /// <summary>
    /// The mutable runtime record for one task. The init-only fields are fixed at creation, while
    /// state and messages change over time and are written under _sync in UpdateTaskState.
    /// </summary>
    private sealed class ScheduledTask
    {
        public Guid Id { get; init; }
        public string Name { get; init; } = "";
        public ContainerScheduleFrequency Frequency { get; init; }
        public DateTimeOffset StartAt { get; init; }
        public DateTimeOffset? NextRunAt { get; set; }
        public DateTimeOffset? LastRunAt { get; set; }
        public DateTimeOffset? LastSuccessAt { get; set; }
        public DateTimeOffset? LastFailureAt { get; set; }
        public ScheduledContainerTaskState State { get; set; }
        public bool IsRunning { get; set; }
        public int SkippedRuns { get; set; }
        public string LastMessage { get; set; } = "";
        public string LastError { get; set; }
        public CreateContainerRequest Request { get; init; } = null!;
        public bool DeleteSourceContentsAfterSuccess { get; init; }
    }
}
