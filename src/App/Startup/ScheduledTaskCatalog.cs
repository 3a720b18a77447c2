/*
 * Supplies a best-effort file delete and indented web-style JSON settings for a saved catalog of
 * scheduled container tasks, plus the snapshot shape it stores.
 */
using System.Text.Json;

namespace App.Startup;

internal static class ScheduledTaskCatalog
{
    /// <summary>
    /// A missing file is skipped, and any exception from the check or the delete is swallowed, so
    /// callers cannot tell whether the removal happened.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
}

internal sealed class ScheduledTaskCatalogSnapshot
{
    public DateTimeOffset SavedAt { get; set; }

    public IReadOnlyList<LockBox.ScheduledContainerTaskSnapshot> Tasks { get; set; } = Array.Empty<LockBox.ScheduledContainerTaskSnapshot>();
}
