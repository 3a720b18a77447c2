using App.Startup;

namespace LockBox;

/// <summary>
/// The edits of a plan. Each builds the next tree from the current one and hands it to Record, so
/// it can be undone.
/// </summary>
public sealed partial class ContainerEditPlan
{
    internal ContainerEditPlan(IReadOnlyList<ContainerBrowserItem> items, IReadOnlyList<ContainerFileStamp> originalParts)
    {
        OriginalParts = originalParts;
        RootPath = originalParts.Count > 0 ? originalParts[0].Path : "";
        _original = items.ToDictionary(
            item => item.EntryPath,
            item => new ContainerEditEntry(item, null) { ArchivePath = item.IsDirectory ? null : item.EntryPath },
            StringComparer.OrdinalIgnoreCase);
        _undoHistory = [];
        _entries = new Dictionary<string, ContainerEditEntry>(_original, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds a file, or a folder with everything in it, from disk into the folder entry
    /// parentEntryPath, or the root when it is null. A file already at that path is replaced.
    /// </summary>
    public void AddPath(string sourcePath, string? parentEntryPath)
    {
        string parent = string.IsNullOrEmpty(parentEntryPath) ? "" : parentEntryPath.TrimEnd('/') + "/";
        if (parent.Length > 0 && !(_entries.TryGetValue(parent, out var folder) && folder.Item.IsDirectory))
            throw new InvalidDataException(Localization.Translate("BrowserEditInvalidTree"));
        var next = new Dictionary<string, ContainerEditEntry>(_entries, StringComparer.OrdinalIgnoreCase);
        AddFromDisk(next, Path.GetFullPath(sourcePath), parent);
        Record(next);
    }

    /// <summary>
    /// Removes the entries, a folder with everything under it.
    /// </summary>
    public void Remove(IReadOnlyCollection<string> entryPaths)
    {
        var next = new Dictionary<string, ContainerEditEntry>(_entries, StringComparer.OrdinalIgnoreCase);
        foreach (string entryPath in entryPaths)
        {
            foreach (string key in next.Keys.Where(key => key.Equals(entryPath, StringComparison.OrdinalIgnoreCase)
                || (entryPath.EndsWith('/') && key.StartsWith(entryPath, StringComparison.OrdinalIgnoreCase))).ToList())
                next.Remove(key);
        }
        Record(next);
    }

    /// <summary>
    /// Renames or moves an entry, a folder with everything under it. The new parent must exist and
    /// nothing may stand at the new path.
    /// </summary>
    public void Rename(string entryPath, string newEntryPath)
    {
        if (!_entries.TryGetValue(entryPath, out var entry))
            throw new InvalidDataException(Localization.Translate("BrowserEditInvalidTree"));
        string oldPath = entry.Item.EntryPath;
        string newPath = entry.Item.IsDirectory ? newEntryPath.TrimEnd('/') + "/" : newEntryPath;
        ValidateEntryPath(newPath);
        string? newParent = ParentOf(newPath);
        if ((newParent is not null && !(_entries.TryGetValue(newParent, out var folder) && folder.Item.IsDirectory))
            || (entry.Item.IsDirectory && newPath.StartsWith(oldPath, StringComparison.OrdinalIgnoreCase) && newPath.Length > oldPath.Length)
            || (!newPath.Equals(oldPath, StringComparison.OrdinalIgnoreCase) && (_entries.ContainsKey(newPath) || _entries.ContainsKey(OtherKindPath(newPath)))))
            throw new InvalidDataException(Localization.Translate("BrowserEditInvalidTree"));

        var next = new Dictionary<string, ContainerEditEntry>(_entries, StringComparer.OrdinalIgnoreCase);
        foreach (ContainerEditEntry moved in _entries.Values.Where(candidate => candidate.Item.EntryPath.Equals(oldPath, StringComparison.OrdinalIgnoreCase)
            || (entry.Item.IsDirectory && candidate.Item.EntryPath.StartsWith(oldPath, StringComparison.OrdinalIgnoreCase))))
        {
            next.Remove(moved.Item.EntryPath);
            string path = newPath + moved.Item.EntryPath[oldPath.Length..];
            next[path] = moved with { Item = WithPath(moved.Item, path) };
        }
        Record(next);
    }

    private static void AddFromDisk(Dictionary<string, ContainerEditEntry> entries, string path, string parent)
    {
        ContainerFileStamp.EnsureNoLinks(path);
        string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        bool isDirectory = Directory.Exists(path);
        string entryPath = parent + name + (isDirectory ? "/" : "");
        ValidateEntryPath(entryPath);
        if (entries.ContainsKey(OtherKindPath(entryPath)))
            throw new InvalidDataException(Localization.Translate("BrowserEditInvalidTree"));

        ContainerFileStamp? stamp = isDirectory ? null : ContainerFileStamp.From(path);
        var item = new ContainerBrowserItem
        {
            EntryPath = entryPath,
            ParentPath = parent.Length > 0 ? parent : null,
            DisplayName = name,
            IsDirectory = isDirectory,
            Size = stamp?.Length ?? 0,
            LastWriteTime = isDirectory ? Directory.GetLastWriteTime(path) : File.GetLastWriteTime(path)
        };
        if (!isDirectory || !entries.ContainsKey(entryPath))
            entries[entryPath] = new ContainerEditEntry(item, stamp);
        if (isDirectory)
        {
            foreach (string child in Directory.EnumerateFileSystemEntries(path))
                AddFromDisk(entries, child, entryPath);
        }
    }

    private static string? ParentOf(string entryPath)
    {
        int index = entryPath.TrimEnd('/').LastIndexOf('/');
        return index >= 0 ? entryPath[..(index + 1)] : null;
    }

    /// <summary>
    /// The same name as the other kind: "a/" for "a", and "a" for "a/".
    /// </summary>
    private static string OtherKindPath(string entryPath)
        => entryPath.EndsWith('/') ? entryPath.TrimEnd('/') : entryPath + "/";

    private static ContainerBrowserItem WithPath(ContainerBrowserItem item, string entryPath) => new()
    {
        EntryPath = entryPath,
        ParentPath = ParentOf(entryPath),
        DisplayName = entryPath.TrimEnd('/').Split('/')[^1],
        IsDirectory = item.IsDirectory,
        Size = item.Size,
        CompressedSize = item.CompressedSize,
        LastWriteTime = item.LastWriteTime
    };
}
