using System.IO.Compression;
using App.Startup;

namespace LockBox;

/// <summary>
/// The container browser: a container decrypted to an archive in a temp folder, its tree, the
/// extraction of what is selected, and the rewrite of an edited tree into a new container.
/// </summary>
public static partial class LockBoxContainerService
{
    public static Task<ContainerBrowseSession> BrowseContainerAsync(
        BrowseContainerRequest request,
        IProgress<ContainerProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => Task.Run(() => BrowseContainer(request, progress, cancellationToken), cancellationToken);

    public static Task ExtractSelectedBrowserItemsAsync(
        ContainerBrowseSession session,
        IReadOnlyCollection<string> entryPaths,
        string outputFolderPath,
        IProgress<ContainerProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => Task.Run(() => ExtractSelectedBrowserItems(session, entryPaths, outputFolderPath, progress, cancellationToken), cancellationToken);

    private static ContainerBrowseSession BrowseContainer(BrowseContainerRequest request, IProgress<ContainerProgress>? progress, CancellationToken cancellationToken)
    {
        ValidateBrowseRequest(request);
        using var recovery = OperationRecoveryService.CreateTracker(RecoverableOperationKind.Open);
        string tempFolder = Path.Combine(Path.GetTempPath(), "LockBox", "Browse", Guid.NewGuid().ToString("N"));
        recovery.TrackCreatedDirectory(tempFolder);
        Directory.CreateDirectory(tempFolder);
        var temporaryFiles = new List<string>();
        try
        {
            DecryptedArchive decrypted = DecryptContainerToArchive(request.ContainerPath, request.MasterPassword, request.LayerKeysInOriginalOrder,
                tempFolder, temporaryFiles, true, recovery, progress, cancellationToken);
            var items = new Dictionary<string, ContainerBrowserItem>(StringComparer.Ordinal);
            using (ZipArchive archive = ZipFile.OpenRead(decrypted.ArchivePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string entryPath = NormalizeBrowserPath(entry.FullName);
                    if (entryPath.Length == 0)
                        continue;
                    AddMissingParentDirectories(items, entryPath);
                    if (entryPath.EndsWith('/'))
                        AddDirectoryItem(items, entryPath);
                    else
                        items[entryPath] = new ContainerBrowserItem
                        {
                            EntryPath = entryPath,
                            ParentPath = GetBrowserParent(entryPath),
                            DisplayName = GetBrowserName(entryPath),
                            Size = entry.Length,
                            CompressedSize = entry.CompressedLength,
                            LastWriteTime = entry.LastWriteTime
                        };
                }
            }

            recovery.Complete();
            return new ContainerBrowseSession
            {
                TempDirectoryPath = tempFolder,
                ArchivePath = decrypted.ArchivePath,
                Metadata = decrypted.Metadata,
                Items = items.Values.OrderBy(item => item.EntryPath, StringComparer.Ordinal).ToList()
            };
        }
        finally
        {
            foreach (string path in temporaryFiles) SafeDelete(path);
        }
    }

    private static void AddDirectoryItem(Dictionary<string, ContainerBrowserItem> result, string entryPath)
    {
        if (!result.ContainsKey(entryPath))
            result[entryPath] = new ContainerBrowserItem
            {
                EntryPath = entryPath,
                ParentPath = GetBrowserParent(entryPath),
                DisplayName = GetBrowserName(entryPath),
                IsDirectory = true
            };
    }

    /// <summary>
    /// Writes every archive entry that is selected or lies in a selected folder; a selected folder
    /// with nothing in it is still made.
    /// </summary>
    private static void ExtractPaths(
        ZipArchive archive,
        IReadOnlyCollection<string> selectedPaths,
        IReadOnlyList<ContainerBrowserItem> items,
        string outputFolder,
        RecoveryTracker recovery,
        IProgress<ContainerProgress>? progress,
        CancellationToken cancellationToken)
    {
        var itemMap = items.ToDictionary(item => item.EntryPath, StringComparer.Ordinal);
        var selected = new HashSet<string>(selectedPaths, StringComparer.Ordinal);
        foreach (string folder in selected.Where(path => itemMap[path].IsDirectory))
        {
            string destination = GetExtractionDestination(outputFolder, folder);
            TrackCreatedFolders(outputFolder, destination, recovery);
            Directory.CreateDirectory(destination);
        }

        var entries = archive.Entries
            .Select(entry => (Entry: entry, Path: NormalizeBrowserPath(entry.FullName)))
            .Where(entry => entry.Path.Length > 0 && IsSelectedPath(entry.Path, selected, itemMap))
            .ToList();
        for (int index = 0; index < entries.Count; index++)
        {
            ExtractEntry(entries[index].Entry, entries[index].Path, outputFolder, recovery, cancellationToken);
            progress?.Report(new ContainerProgress(100.0 * (index + 1) / entries.Count, Localization.Translate("ProgressExtractingArchive")));
        }
    }

    private static IReadOnlyList<ContainerFileStamp> CaptureContainerParts(string containerPath)
        => GetContainerParts(containerPath).Select(part => ContainerFileStamp.From(part)).ToList();

    /// <summary>
    /// Lays the edited tree out in a temp folder (kept archive entries under their new paths, added
    /// files copied and checked against their stamps), packs it with the original container's
    /// layers, keys, options and destruction verifier into the new path, and checks that the new
    /// container holds exactly the plan's tree. The original is only read.
    /// </summary>
    private static ContainerRewriteResult RewriteContainerCore(
        RewriteContainerRequest request,
        ContainerEditEntry[] entries,
        bool changed,
        IProgress<ContainerProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (!changed)
            throw new InvalidOperationException(Localization.Translate("BrowserEditNoChanges"));
        IReadOnlyList<ContainerFileStamp> parts = request.Changes.OriginalParts;
        string outputPath = Path.GetFullPath(request.OutputContainerPath);
        CheckCreateRewriteOutput(outputPath, parts, entries);
        foreach (ContainerFileStamp part in parts)
            part.VerifyUnchanged(cancellationToken);
        foreach (ContainerEditEntry entry in entries)
            entry.Source?.VerifyUnchanged(cancellationToken);

        using var recovery = OperationRecoveryService.CreateTracker(RecoverableOperationKind.Rewrite);
        string workFolder = Path.Combine(Path.GetTempPath(), "LockBox", "Rewrite", Guid.NewGuid().ToString("N"));
        string stagingFolder = Path.Combine(workFolder, "tree");
        recovery.TrackCreatedDirectory(workFolder);
        Directory.CreateDirectory(stagingFolder);
        var temporaryFiles = new List<string>();
        try
        {
            DecryptedArchive original = DecryptContainerToArchive(request.ContainerPath, request.MasterPassword, request.LayerKeysInOriginalOrder,
                workFolder, temporaryFiles, false, recovery, progress, cancellationToken);
            using (ZipArchive archive = ZipFile.OpenRead(original.ArchivePath))
            {
                foreach (ContainerEditEntry entry in entries.OrderBy(entry => entry.Item.EntryPath, StringComparer.Ordinal))
                {
                    string destination = GetExtractionDestination(stagingFolder, entry.Item.EntryPath);
                    if (entry.Item.IsDirectory)
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    if (entry.Source is not null)
                    {
                        File.Copy(entry.Source.Path, destination);
                        if (!ContainerFileStamp.From(destination, cancellationToken).MatchesStamp(entry.Source))
                            throw new IOException(Localization.Translate("BrowserEditSourceChanged"));
                        continue;
                    }

                    ZipArchiveEntry archived = archive.GetEntry(entry.ArchivePath!)
                        ?? throw new InvalidDataException(Localization.Translate("BrowserEditInvalidTree"));
                    using (Stream input = archived.Open())
                    using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        CopyWithProgress(input, output, _ => { }, cancellationToken);
                    File.SetLastWriteTime(destination, archived.LastWriteTime.LocalDateTime);
                }
            }

            ContainerMetadata metadata = original.Metadata;
            var layers = metadata.Layers.OrderBy(layer => layer.Index).ToList();
            var createRequest = new CreateContainerRequest
            {
                SourceFolderPath = stagingFolder,
                OutputContainerPath = outputPath,
                MasterPassword = request.MasterPassword,
                Layers = layers.Select((layer, index) => new EncryptionLayerRequest
                {
                    Index = layer.Index,
                    AlgorithmId = layer.AlgorithmId,
                    Key = request.LayerKeysInOriginalOrder[index]
                }).ToList(),
                UseRandomLayerKeys = metadata.UsesRandomLayerKeys,
                KeySetId = metadata.UsesRandomLayerKeys ? metadata.KeySetId : Guid.Empty,
                CompressionEnabled = metadata.CompressionEnabled,
                PaddingBytes = metadata.PaddingLength,
                SplitPartSizeBytes = metadata.SplitPartSizeBytes ?? 0,
                LicenseEdition = request.LicenseEdition
            };
            ValidateCreateRequest(createRequest);
            recovery.TrackCreatedFile(outputPath);
            try
            {
                BuildContainer(createRequest, ReadHeaderDestructionVerifier(parts[0].Path), progress, cancellationToken);
            }
            finally
            {
                foreach (string part in GetContainerParts(outputPath).Skip(1))
                    recovery.TrackCreatedFile(part);
            }

            var verifyRequest = new VerifyContainerRequest
            {
                ContainerPath = outputPath,
                MasterPassword = request.MasterPassword,
                LayerKeysInOriginalOrder = request.LayerKeysInOriginalOrder
            };
            ContainerVerificationResult verification = VerifyContainer(verifyRequest, null, cancellationToken);
            using (ContainerBrowseSession written = BrowseContainer(new BrowseContainerRequest
            {
                ContainerPath = outputPath,
                MasterPassword = request.MasterPassword,
                LayerKeysInOriginalOrder = request.LayerKeysInOriginalOrder,
                LicenseEdition = request.LicenseEdition
            }, null, cancellationToken))
            {
                if (!UsesSameItems(entries.Select(entry => entry.Item).ToList(), written.Items))
                    throw new InvalidDataException(Localization.Translate("BrowserEditVerifyFailed"));
            }

            recovery.Complete();
            return new ContainerRewriteResult
            {
                OutputContainerPath = outputPath,
                Verification = verification,
                OriginalParts = parts,
                NewParts = CaptureContainerParts(outputPath)
            };
        }
        finally
        {
            foreach (string path in temporaryFiles) SafeDelete(path);
            try
            {
                if (Directory.Exists(workFolder))
                    Directory.Delete(workFolder, recursive: true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// The destruction verifier from a container's header, so a rewrite keeps its destruction
    /// password.
    /// </summary>
    private static DestructionVerifier? ReadHeaderDestructionVerifier(string containerPath)
    {
        using var stream = new FileStream(containerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(stream);
        ReadExactly(reader, Magic.Length);
        int version = reader.ReadInt32();
        reader.ReadInt32();
        return version == CurrentContainerVersion ? ReadDestructionPasswordVerifier(reader) : null;
    }
}
