/*
 * Describes scheduled container tasks: the settings a task is created from, a read-only snapshot
 * of its run state and history, and event arguments that carry one snapshot. All properties are
 * init-only, so neither definitions nor snapshots change after construction.
 */
namespace LockBox;

public sealed class ScheduledContainerTaskDefinition
{
    public string Name { get; init; } = "";
    public ContainerScheduleFrequency Frequency { get; init; }
    public DateTimeOffset StartAt { get; init; }
    public CreateContainerRequest Request { get; init; }
    public bool DeleteSourceContentsAfterSuccess { get; init; }
}

public sealed class ScheduledContainerTaskSnapshot
{
    public Guid Id { get; init; }
    public required string Name { get; init; }
    public ContainerScheduleFrequency Frequency { get; init; }
    public DateTimeOffset StartAt { get; init; }
    public DateTimeOffset? NextRunAt { get; init; }
    public DateTimeOffset? LastRunAt { get; init; }
    public DateTimeOffset? LastSuccessAt { get; init; }
    public DateTimeOffset? LastFailureAt { get; init; }
    public ScheduledContainerTaskState State { get; init; }
    public bool IsRunning { get; init; }
    public int SkippedRuns { get; init; }
    public string LastMessage { get; init; } = "";
    public string? LastError { get; init; }
    public string SourceFolderPath { get; init; } = "";
    public string OutputContainerPath { get; init; } = "";
    public bool DeleteSourceContentsAfterSuccess { get; init; }
}

public sealed class SchedulerTaskChangedEventArgs : EventArgs
{
    /// <summary>
    /// Wraps the snapshot without copying it; handlers read the same object that was passed in.
    /// </summary>
    public SchedulerTaskChangedEventArgs(ScheduledContainerTaskSnapshot task)
    {
        Task = task;
    }

    public ScheduledContainerTaskSnapshot Task { get; }
}
