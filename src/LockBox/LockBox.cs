/*
 * Holds the request and result shapes for creating, verifying, opening and browsing containers,
 * and an edit plan that tracks staged container entries against the original set with bounded
 * undo. ContainerEditPlan keeps three things: the original entries, the current entries and a
 * history of earlier entry dictionaries. Record pushes the current dictionary onto the history and
 * swaps in a new one, and Undo pops it back. Checkpoints flatten both into arrays and rebuild them
 * keyed case-insensitively by entry path. ContainerFileStamp detects a source file changing after
 * stamping, and EnsureNoLinks walks a path upward rejecting reparse points.
 */
using App.Startup;

#pragma warning disable CS1591

namespace LockBox
{
    public sealed class CreateContainerRequest
    {
        public required string SourceFolderPath { get; init; }
        public required string OutputContainerPath { get; init; }
        public required string MasterPassword { get; init; }
        /// <summary>
        /// Not required, so it stays null unless an initializer sets it.
        /// </summary>
        public IReadOnlyList<EncryptionLayerRequest> Layers { get; init; }
        public Guid KeySetId { get; init; }
        public bool CompressionEnabled { get; init; }
        public long PaddingBytes { get; init; }
        public long SplitPartSizeBytes { get; init; }
        public string? DestructionPassword { get; init; }
        public LockBox.Licensing.LicenseEdition LicenseEdition { get; init; }
        /// <summary>
        /// Delete the source folder after the container is created.
        /// </summary>
        public bool DeleteSourceFolderAfterSuccess { get; init; }
        public bool VerifyAfterCreate { get; init; }
        public bool UseRandomLayerKeys { get; init; }
    }

    public sealed class VerifyContainerRequest
    {
        public required string ContainerPath { get; init; }
        public required string MasterPassword { get; init; }
        public IReadOnlyList<string>? LayerKeysInOriginalOrder { get; init; }
    }

    public sealed class ContainerVerificationResult
    {
        public required string ContainerName { get; init; }
        public required int PartCount { get; init; }
        public IReadOnlyList<string> Algorithms { get; init; }
        public required long FileCount { get; init; }
        public long PaddingBytes { get; init; }

        public string ToDisplayText()
        {
            // Report order is container, parts and metadata, then one line per layer, then archive
            // and file count, an optional padding note, and finally the validity line.
            var lines = new List<string>
            {
                Localization.Translate("VerifyReportContainer", ContainerName),
                Localization.Translate("VerifyReportParts", PartCount),
                Localization.Translate("VerifyReportMetadata")
            };

            // Algorithms must be set before this is called, because the loop reads its Count;
            // layers are shown 1-based, so index 0 prints as layer 1.
            for (var layer = 0; layer < Algorithms.Count; layer++)
            {
                lines.Add(Localization.Translate("VerifyReportLayer", layer + 1, Algorithms[layer]));
            }

            lines.Add(Localization.Translate("VerifyReportArchive"));
            lines.Add(Localization.Translate("VerifyReportFiles", FileCount));
            // The padding note appears only for a positive byte count; zero or negative values
            // omit it.
            if (PaddingBytes > 0)
            {
                lines.Add(Localization.Translate("VerifyPaddingNote"));
            }
            lines.Add(Localization.Translate("VerifyReportValid"));
            return string.Join(Environment.NewLine, lines);
        }
    }

    public sealed class OpenContainerRequest
    {
        public required string ContainerPath { get; init; }
        public required string OutputFolderPath { get; init; }
        public required string MasterPassword { get; init; }
        public IReadOnlyList<string>? LayerKeysInOriginalOrder { get; init; }
    }

    public sealed class BrowseContainerRequest
    {
        public required string ContainerPath { get; init; }
        public required string MasterPassword { get; init; }
        public IReadOnlyList<string>? LayerKeysInOriginalOrder { get; init; }
        public LockBox.Licensing.LicenseEdition LicenseEdition { get; init; }
    }

    public sealed class EncryptionLayerRequest
    {
        public int Index { get; init; }
        public required string AlgorithmId { get; init; }
        public required string Key { get; init; }
    }

    public sealed partial class ContainerEditPlan
    {
        public const int UndoLimit = 10;
        /// <summary>
        /// Baseline entries for HasChanges and Reset; Reset copies this dictionary, while the
        /// current entries are replaced with new dictionaries.
        /// </summary>
        private readonly Dictionary<string, ContainerEditEntry> _original;
        /// <summary>
        /// Ordered oldest first, because Record trims index 0 and Undo takes the last element.
        /// </summary>
        private readonly List<Dictionary<string, ContainerEditEntry>> _undoHistory;
        private Dictionary<string, ContainerEditEntry> _entries;

        internal IReadOnlyList<ContainerFileStamp> OriginalParts { get; }
        public string RootPath { get; }
        public int UndoCount => _undoHistory.Count;
        public bool CanUndo => UndoCount > 0;

        /// <summary>
        /// A change is a differing count, a current key absent from the original, or the same key
        /// whose Source is a different object by reference. An entry keeping its key and Source but
        /// with a new Item does not count.
        /// </summary>
        public bool HasChanges => _entries.Count != _original.Count ||
            _entries.Any(entry => !_original.TryGetValue(entry.Key, out var originalEntry) ||
                !ReferenceEquals(entry.Value.Source, originalEntry.Source));

        /// <summary>
        /// Builds a fresh array on each access, sorted ordinally by EntryPath, so ordering is
        /// case-sensitive even though lookups are not.
        /// </summary>
        public IReadOnlyList<ContainerBrowserItem> Items => _entries.Values
            .Select(entry => entry.Item)
            .OrderBy(entry => entry.EntryPath, StringComparer.Ordinal)
            .ToArray();

        /// <summary>
        /// Stores the current plan before mutation and enforces the bounded undo depth.
        /// </summary>
        private void Record(Dictionary<string, ContainerEditEntry> before)
        {
            // When the passed dictionary has the same keys mapped to the same entry objects,
            // nothing is recorded, so no-op edits do not use up undo slots.
            if (before.Count == _entries.Count && before.All(entry =>
                _entries.TryGetValue(entry.Key, out var current) && ReferenceEquals(current, entry.Value)))
            {
                return;
            }

            _undoHistory.Add(_entries);
            // With ten levels stored, an eleventh push makes the count 11 and drops the oldest
            // level, keeping the depth at UndoLimit.
            if (_undoHistory.Count > UndoLimit)
            {
                _undoHistory.RemoveAt(0);
            }
            // The passed dictionary becomes the current entries, and the previous current
            // dictionary is now the newest undo level.
            _entries = before;
        }

        public bool Undo()
        {
            if (!CanUndo)
            {
                return false;
            }

            // Restores the newest history level and removes it, so repeated calls step back one
            // recorded edit at a time.
            _entries = _undoHistory[^1];
            _undoHistory.RemoveAt(_undoHistory.Count - 1);
            return true;
        }

        public void Reset()
        {
            // Copies the original with a case-insensitive comparer; clearing the history means
            // undo cannot step back past a reset.
            _entries = new Dictionary<string, ContainerEditEntry>(_original, StringComparer.OrdinalIgnoreCase);
            _undoHistory.Clear();
        }

        internal ContainerEditEntry[] SnapshotEntries() => _entries.Values.ToArray();
        /// <summary>
        /// The dictionaries are flattened into new arrays, while the entry records inside them are
        /// the same objects.
        /// </summary>
        internal ContainerEditCheckpoint CreateCheckpoint() => new(SnapshotEntries(), _undoHistory
            .Select(entries => entries.Values.ToArray()).ToArray());

        internal void RestoreCheckpoint(ContainerEditCheckpoint checkpoint)
        {
            // Keys are rebuilt from each entry's EntryPath; ToDictionary throws if two entries
            // differ only by letter case.
            _entries = checkpoint.Entries.ToDictionary(
                entry => entry.Item.EntryPath,
                StringComparer.OrdinalIgnoreCase);
            _undoHistory.Clear();
            _undoHistory.AddRange(checkpoint.UndoHistory.Select(entries => entries.ToDictionary(
                entry => entry.Item.EntryPath,
                StringComparer.OrdinalIgnoreCase)));
        }

        internal IReadOnlyList<ContainerBrowserItem> OriginalItems =>
            _original.Values.Select(entry => entry.Item).ToArray();

        /// <summary>
        /// Rejects edit-plan paths that could normalize outside the containing folder on
        /// any platform when rebuilding or extracting a staged container tree.
        /// </summary>
        internal static void ValidateEntryPath(string value)
        {
            // Trailing slashes are trimmed first, so "a/b/" is checked as "a/b". "a//b" yields an
            // empty part, and "" yields one empty part; both are rejected, as are "." and "..".
            var parts = value.TrimEnd('/').Split('/');
            // Backslash, colon, trailing spaces or dots, and reserved device names are rejected
            // even where the current platform's invalid-character list allows them.
            if (parts.Length == 0 || parts.Any(part =>
                string.IsNullOrWhiteSpace(part) || part == "." || part == ".." ||
                part.EndsWith(' ') || part.EndsWith('.') ||
                part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                part.Contains('\\') || part.Contains(':') || ReservedWindowsName(part)))
            {
                throw new InvalidDataException(Localization.Translate("BrowserEditInvalidTree"));
            }
        }

        private static bool ReservedWindowsName(string part)
        {
            // Only the text before the first dot is checked, so "nul.txt" gives "NUL". "COM1" is
            // reserved (four characters, prefix COM, digit 1 to 9), "COM0" is not, and "LPT10" is
            // too long to match. Superscript one, two and three also count as digits.
            var name = part.Split('.')[0].ToUpperInvariant();
            return name is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
                name.Length == 4 && (name.StartsWith("COM", StringComparison.Ordinal) ||
                    name.StartsWith("LPT", StringComparison.Ordinal)) &&
                    ((name[3] >= '1' && name[3] <= '9') || name[3] is '\u00b2' or '\u00b3' or '\u00b9');
        }
    }
}

namespace App.Startup
{
    /// <summary>
    /// One staged entry, pairing its browser item with the stamp of the file it came from, if any.
    /// </summary>
    internal sealed record ContainerEditEntry(LockBox.ContainerBrowserItem Item,
        ContainerFileStamp? Source)
    {
        /// <summary>
        /// The entry's path in the original archive; null for what was added from disk.
        /// </summary>
        public string? ArchivePath { get; init; }
    }
    /// <summary>
    /// A plan snapshot: the current entries plus one array per undo level, oldest first.
    /// </summary>
    internal sealed record ContainerEditCheckpoint(ContainerEditEntry[] Entries,
        ContainerEditEntry[][] UndoHistory);
    internal sealed partial record ContainerFileStamp(string Path, long Length, string Hash)
    {
        /// <summary>
        /// Confirms both bytes and size so accidental changes after preflight are detected.
        /// </summary>
        internal bool MatchesStamp(ContainerFileStamp other) =>
            Length == other.Length && Hash == other.Hash;

        /// <summary>
        /// Re-reads the source and fails if it no longer matches this stamp.
        /// </summary>
        internal void VerifyUnchanged(CancellationToken cancellationToken = default)
        {
            // Builds a fresh stamp from the file at Path and compares only length and hash, not
            // the path.
            if (!MatchesStamp(From(Path, cancellationToken)))
            {
                throw new IOException(LockBox.Localization.Translate("BrowserEditSourceChanged"));
            }
        }

        /// <summary>
        /// Refuses direct or inherited symbolic links anywhere along the absolute path.
        /// </summary>
        internal static void EnsureNoLinks(string path)
        {
            // Starts at the full path and climbs through each parent until GetDirectoryName
            // returns null at the root. GetAttributes throws if any level does not exist.
            for (var current = System.IO.Path.GetFullPath(path);
                !string.IsNullOrEmpty(current);
                current = System.IO.Path.GetDirectoryName(current))
            {
                // The ReparsePoint flag covers symbolic links and other reparse points such as
                // junctions.
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException(LockBox.Localization.Translate("BrowserEditLinks"));
                }
            }
        }
    }
}
