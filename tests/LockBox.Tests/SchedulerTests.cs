/*
 * Tests the container scheduler. It holds task definitions, runs those that are due when TickAsync
 * is called, and tracks each task's state, run times, skipped runs and last error. Every scheduler
 * here gets a fixed clock and autoStart false, so runs happen only on explicit ticks. Some tests
 * pass a runner delegate that counts calls, blocks or throws instead of creating a container.
 * Tasks can also be exported to a password-protected tasks file and imported, with licensing
 * applied again under the importer's edition.
 */
using LockBox.Licensing;

namespace LockBox.Tests;

public class SchedulerTests
{
    /// <summary>
    /// The fixed instant every clock returns; start times and expected run times are offsets from
    /// it.
    /// </summary>
    private static readonly DateTimeOffset T = new(2030, 1, 15, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a named definition. deleteContents asks the scheduler to empty the source folder
    /// after a successful run.
    /// </summary>
    private static ScheduledContainerTaskDefinition Definition(CreateContainerRequest request, ContainerScheduleFrequency frequency, DateTimeOffset startAt, bool deleteContents = false) => new()
    {
        Name = "nightly",
        Frequency = frequency,
        StartAt = startAt,
        Request = request,
        DeleteSourceContentsAfterSuccess = deleteContents
    };

    [Fact]
    public async Task DueTaskMakesAContainerThatOpensAndLaterTaskWaits()
    {
        using var files = new TestFiles();
        string source = files.MakeSource();
        var expected = TestFiles.Tree(source);
        // Uses the real runner with work files under "work"; nothing runs until TickAsync.
        using var scheduler = new ContainerSchedulerService(now: () => T, tempRootPath: files.Path("work"), autoStart: false);
        var states = new List<ScheduledContainerTaskState>();
        // Records the state carried by each change event, in order.
        scheduler.TaskChanged += (_, e) => states.Add(e.Task.State);
        Guid due = scheduler.AddTask(Definition(TestFiles.Request(source, files.Path("box.lbx"), ("AesGcm-256", "k1")), ContainerScheduleFrequency.Once, T, deleteContents: true));
        Guid later = scheduler.AddTask(Definition(TestFiles.Request(source, files.Path("later.lbx"), ("AesGcm-256", "k1")), ContainerScheduleFrequency.Once, T.AddHours(1)));

        // One tick runs the task due at T and leaves the one due an hour later.
        await scheduler.TickAsync();

        var ran = scheduler.Tasks.Single(task => task.Id == due);
        // A Once task that succeeded has no next run, and LastSuccessAt is the clock's time.
        Assert.Equal((ScheduledContainerTaskState.Succeeded, (DateTimeOffset?)T, (DateTimeOffset?)null, (string?)null), (ran.State, ran.LastSuccessAt, ran.NextRunAt, ran.LastError));
        // Each AddTask raises Scheduled; the run then raises Running and Succeeded.
        Assert.Equal([ScheduledContainerTaskState.Scheduled, ScheduledContainerTaskState.Scheduled, ScheduledContainerTaskState.Running, ScheduledContainerTaskState.Succeeded], states);
        // The source folder is emptied but kept, and the work folder is left empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(source));
        Assert.Empty(Directory.EnumerateFileSystemEntries(files.Path("work")));
        var waiting = scheduler.Tasks.Single(task => task.Id == later);
        Assert.Equal((ScheduledContainerTaskState.Scheduled, (DateTimeOffset?)null), (waiting.State, waiting.LastRunAt));
        Assert.False(File.Exists(files.Path("later.lbx")));

        await LockBoxContainerService.OpenContainerAsync(new OpenContainerRequest
        {
            ContainerPath = files.Path("box.lbx"),
            OutputFolderPath = files.Path("out"),
            MasterPassword = "master pass",
            LayerKeysInOriginalOrder = ["k1"]
        });
        // Compared with the tree captured before the source was emptied.
        Assert.Equal(expected, TestFiles.Tree(files.Path("out")));
    }

    [Fact]
    public async Task RepeatingTaskCountsSkippedRunsAndPlansTheNext()
    {
        using var files = new TestFiles();
        string source = files.MakeSource();
        DateTimeOffset now = T;
        int runs = 0;
        // The runner only counts calls and returns at once; the clock reads the local now, so the
        // test can move time.
        using var scheduler = new ContainerSchedulerService((_, _, _) => { runs++; return Task.FromResult(TimeSpan.Zero); }, () => now, files.Path("work"), autoStart: false);
        CreateContainerRequest request = TestFiles.Request(source, files.Path("box.lbx"), ("AesGcm-256", "k1"));
        scheduler.AddTask(Definition(request, ContainerScheduleFrequency.Hourly, T));
        // A repeating task whose start has passed begins at its next occurrence.
        Guid late = scheduler.AddTask(Definition(request, ContainerScheduleFrequency.Hourly, T.AddMinutes(-90)));
        // Hourly from T-90 min gives occurrences at T-90, T-30 and T+30; the first not before the
        // clock's T is T+30.
        Assert.Equal(T.AddMinutes(30), scheduler.Tasks.Single(task => task.Id == late).NextRunAt);

        await scheduler.TickAsync();
        // The first tick runs task 0 once and plans T+1h with nothing skipped; the late task is
        // not yet due.
        Assert.Equal((1, (DateTimeOffset?)T.AddHours(1), 0), (runs, scheduler.Tasks[0].NextRunAt, scheduler.Tasks[0].SkippedRuns));

        now = T.AddMinutes(210);
        // At T+210 min task 0 has missed T+1h, T+2h and T+3h. It runs once, counts two as skipped
        // and plans T+4h. The late task also runs, so runs goes from 1 to 3.
        await scheduler.TickAsync();
        Assert.Equal((3, (DateTimeOffset?)T.AddHours(4), 2), (runs, scheduler.Tasks[0].NextRunAt, scheduler.Tasks[0].SkippedRuns));
        Assert.Equal(ScheduledContainerTaskState.Succeeded, scheduler.Tasks[0].State);
    }

    [Fact]
    public async Task RunningTaskCannotBeRemoved()
    {
        using var files = new TestFiles();
        var gate = new TaskCompletionSource<TimeSpan>();
        using var scheduler = new ContainerSchedulerService((_, _, _) => gate.Task, () => T, files.Path("work"), autoStart: false);
        Guid id = scheduler.AddTask(Definition(TestFiles.Request(files.MakeSource(), files.Path("box.lbx"), ("AesGcm-256", "k1")), ContainerScheduleFrequency.Once, T));

        // Not awaited: the runner waits on gate, so the task stays running and removal is refused.
        Task tick = scheduler.TickAsync();
        Assert.True(scheduler.Tasks[0].IsRunning);
        Assert.False(scheduler.RemoveTask(id));

        // Releasing the gate lets the run finish, after which removal succeeds and no tasks
        // remain.
        gate.SetResult(TimeSpan.Zero);
        await tick;
        Assert.True(scheduler.RemoveTask(id));
        Assert.False(scheduler.HasTasks);
    }

    [Fact]
    public async Task FailedRunRecordsItsErrorAndKeepsTheSource()
    {
        using var files = new TestFiles();
        string source = files.MakeSource();
        var before = TestFiles.Tree(source);
        // The runner throws, so every run fails.
        using var scheduler = new ContainerSchedulerService((_, _, _) => throw new IOException("disk gone"), () => T, files.Path("work"), autoStart: false);
        scheduler.AddTask(Definition(TestFiles.Request(source, files.Path("box.lbx"), ("AesGcm-256", "k1")), ContainerScheduleFrequency.Daily, T, deleteContents: true));

        await scheduler.TickAsync();

        var task = scheduler.Tasks[0];
        // The exception's message becomes LastError, and the running flag is cleared.
        Assert.Equal((ScheduledContainerTaskState.Failed, "disk gone", (DateTimeOffset?)T, (DateTimeOffset?)null, false), (task.State, task.LastError, task.LastFailureAt, task.LastSuccessAt, task.IsRunning));
        // A failed daily task is still planned for the next day.
        Assert.Equal(T.AddDays(1), task.NextRunAt);
        // The source contents are kept because the run failed, and the work folder is left empty.
        Assert.Equal(before, TestFiles.Tree(source));
        Assert.Empty(Directory.EnumerateFileSystemEntries(files.Path("work")));
    }

    [Fact]
    public void DirectTasksRefuseDeletingTheSourceFolderOnRepeatImportedOnesMay()
    {
        using var files = new TestFiles();
        CreateContainerRequest plain = TestFiles.Request(files.MakeSource(), files.Path("box.lbx"), ("AesGcm-256", "k1"));
        var request = new CreateContainerRequest
        {
            SourceFolderPath = plain.SourceFolderPath,
            OutputContainerPath = plain.OutputContainerPath,
            MasterPassword = plain.MasterPassword,
            Layers = plain.Layers,
            DeleteSourceFolderAfterSuccess = true
        };
        using var scheduler = new ContainerSchedulerService(now: () => T, autoStart: false);

        // Deleting the whole source folder is refused for a repeating task added directly but
        // allowed for a Once task. Import accepts the repeating one, even under Free, and returns
        // how many were added.
        var refused = Assert.Throws<InvalidOperationException>(() => scheduler.AddTask(Definition(request, ContainerScheduleFrequency.Daily, T)));
        Assert.Equal(Localization.Translate("SchedulerRecurringDeleteSourceFolder"), refused.Message);
        scheduler.AddTask(Definition(request, ContainerScheduleFrequency.Once, T));
        Assert.Equal(1, scheduler.AddImportedTasks([Definition(request, ContainerScheduleFrequency.Daily, T)], LicenseEdition.Free));
    }

    [Fact]
    public void ExportedTasksImportWithTheImportersEdition()
    {
        using var files = new TestFiles();
        // Four layers, so an edition with a lower layer cap refuses this task on import.
        CreateContainerRequest plain = TestFiles.Request(files.MakeSource(), files.Path("box.lbx"), ("AesGcm-256", "k1"), ("AesGcm-256", "k2"), ("AesGcm-256", "k3"), ("AesGcm-256", "k4"));
        using var exporter = new ContainerSchedulerService(now: () => T, autoStart: false);
        exporter.AddTask(Definition(new CreateContainerRequest
        {
            SourceFolderPath = plain.SourceFolderPath,
            OutputContainerPath = plain.OutputContainerPath,
            MasterPassword = plain.MasterPassword,
            Layers = plain.Layers,
            CompressionEnabled = true,
            VerifyAfterCreate = true,
            LicenseEdition = LicenseEdition.Professional
        }, ContainerScheduleFrequency.Weekly, T, deleteContents: true));
        string path = files.Path("jobs" + ScheduledTasksFileService.FileExtension);
        // Saved under a file password; the file holds the full request, keys included.
        ScheduledTasksFileService.Save(path, "file pass", exporter.ExportTaskDefinitions());

        using var importer = new ContainerSchedulerService(now: () => T, autoStart: false);
        // Loading and importing both take the importer's edition, here Standard.
        Assert.Equal(1, importer.AddImportedTasks(ScheduledTasksFileService.Load(path, "file pass", LicenseEdition.Standard), LicenseEdition.Standard));
        var original = exporter.ExportTaskDefinitions()[0];
        var imported = importer.ExportTaskDefinitions()[0];
        Assert.Equal((original.Name, original.Frequency, original.StartAt, true), (imported.Name, imported.Frequency, imported.StartAt, imported.DeleteSourceContentsAfterSuccess));
        // The imported request keeps paths, password and options but takes the importer's edition
        // in place of Professional.
        Assert.Equal((original.Request.SourceFolderPath, original.Request.OutputContainerPath, original.Request.MasterPassword, true, true, LicenseEdition.Standard),
            (imported.Request.SourceFolderPath, imported.Request.OutputContainerPath, imported.Request.MasterPassword, imported.Request.CompressionEnabled, imported.Request.VerifyAfterCreate, imported.Request.LicenseEdition));
        // Layer keys come back from the file in their original order.
        Assert.Equal(["k1", "k2", "k3", "k4"], imported.Request.Layers.Select(layer => layer.Key));

        var free = Assert.Throws<InvalidOperationException>(() => importer.AddImportedTasks(ScheduledTasksFileService.Load(path, "file pass", LicenseEdition.Free), LicenseEdition.Free));
        // Under Free, loading and importing the same file refuses the four-layer task with the
        // layer-count message.
        Assert.Equal(Localization.Translate("LicenseRestrictionLayerCount", 3, LicenseEditionLabels.EditionName(LicenseEdition.Free)), free.Message);
    }

    [Fact]
    public void TasksFileRefusesWrongPasswordForeignOrMissingFileAndGeneratedKeys()
    {
        using var files = new TestFiles();
        CreateContainerRequest plain = TestFiles.Request(files.MakeSource(), files.Path("box.lbx"), ("AesGcm-256", "k1"));
        string path = files.Path("jobs.lbxjobs");
        ScheduledTasksFileService.Save(path, "file pass", [Definition(plain, ContainerScheduleFrequency.Once, T)]);
        // A well-formed JSON file carrying another format name.
        File.WriteAllText(files.Path("foreign.lbxjobs"), "{\"format\":\"Other\",\"version\":1}");

        // A wrong password, a foreign format and a missing file each fail with their own message.
        Assert.Equal(Localization.Translate("SchedulerImportWrongPassword"), Assert.Throws<InvalidDataException>(() => ScheduledTasksFileService.Load(path, "wrong", LicenseEdition.Free)).Message);
        Assert.Equal(Localization.Translate("SchedulerImportInvalidFile"), Assert.Throws<InvalidDataException>(() => ScheduledTasksFileService.Load(files.Path("foreign.lbxjobs"), "file pass", LicenseEdition.Free)).Message);
        Assert.Equal(Localization.Translate("SchedulerImportFileMissing"), Assert.Throws<FileNotFoundException>(() => ScheduledTasksFileService.Load(files.Path("none.lbxjobs"), "file pass", LicenseEdition.Free)).Message);
        // Saving requires a non-empty file password.
        Assert.Equal(Localization.Translate("SchedulerSavePasswordRequired"), Assert.Throws<InvalidOperationException>(() => ScheduledTasksFileService.Save(files.Path("new.lbxjobs"), "", [Definition(plain, ContainerScheduleFrequency.Once, T)])).Message);

        var generated = new CreateContainerRequest
        {
            SourceFolderPath = plain.SourceFolderPath,
            OutputContainerPath = plain.OutputContainerPath,
            MasterPassword = plain.MasterPassword,
            Layers = plain.Layers,
            UseRandomLayerKeys = true
        };
        // Requests that use generated random keys cannot be saved as scheduled tasks.
        Assert.Equal(Localization.Translate("KeyModeNoScheduler"), Assert.Throws<InvalidOperationException>(() => ScheduledTasksFileService.Save(files.Path("new.lbxjobs"), "file pass", [Definition(generated, ContainerScheduleFrequency.Once, T)])).Message);
        // Only the first save and the foreign file exist, so neither refused save left a file, not
        // even a partial one.
        Assert.Equal(["foreign.lbxjobs", "jobs.lbxjobs"], Directory.GetFiles(files.Root, "*.lbxjobs*").Select(file => Path.GetFileName(file)).Order());
    }
}
