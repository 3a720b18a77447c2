/*
 * Holds the plain data that describes an encrypted container, its encryption layers, progress
 * reports, a metadata read result and browsable archive entries. Most types only carry values.
 * ContainerProgress keeps its percent within 0 to 100. ContainerBrowseSession ties an extracted
 * archive and its item list to a temporary directory, which it removes when disposed.
 */
namespace LockBox;

public sealed class ContainerMetadata
{
    /// <summary>
    /// New metadata starts with the current ContainerCrypto.FormatVersion unless a setter assigns a
    /// different number.
    /// </summary>
    public int Version { get; set; } = ContainerCrypto.FormatVersion;
    public string CreatedUtc { get; set; } = "";
    public string SourceFolderName { get; set; } = "";
    public bool CompressionEnabled { get; set; }
    public long ArchiveLength { get; set; }
    public long PayloadLength { get; set; }
    public long PaddingLength { get; set; }
    public long? SplitPartSizeBytes { get; set; }
    public List<EncryptionLayerMetadata> Layers { get; set; } = [];
    public bool UsesRandomLayerKeys { get; set; }
    /// <summary>
    /// Each new instance gets its own random Guid, so two freshly created metadata objects never
    /// share a key set id unless one is assigned.
    /// </summary>
    public Guid KeySetId { get; set; } = Guid.NewGuid();
}

public sealed class EncryptionLayerMetadata
{
    public int Index { get; set; }
    public string AlgorithmId { get; set; } = "";
    public string SaltBase64 { get; set; } = "";
    public string NonceBase64 { get; set; } = "";
    public int KdfIterations { get; set; }
    public long PlainLength { get; set; }
    public long CipherLength { get; set; }
    public string KeyFingerprint { get; set; }
}

public sealed class ContainerProgress
{
    public ContainerProgress(double percent, string message)
    {
        // Out-of-range values are pinned to the nearest bound: 120 becomes 100 and -5 becomes 0.
        Percent = Math.Clamp(percent, 0, 100);
        Message = message;
    }

    public double Percent { get; }
    public string Message { get; }
}

public sealed class ContainerMetadataReadResult
{
    public required ContainerMetadata Metadata { get; init; }
    public required long PayloadOffset { get; init; }
}

public sealed class ContainerBrowserItem
{
    public required string EntryPath { get; init; }
    public string? ParentPath { get; init; }
    public required string DisplayName { get; init; }
    public bool IsDirectory { get; init; }
    public long Size { get; init; }
    public long CompressedSize { get; init; }
    public DateTimeOffset? LastWriteTime { get; init; }
}

public sealed class ContainerBrowseSession : IDisposable
{
    public required string TempDirectoryPath { get; init; }
    public required string ArchivePath { get; init; }
    public required ContainerMetadata Metadata { get; init; }
    public required IReadOnlyList<ContainerBrowserItem> Items { get; init; }

    /// <summary>
    /// Deletes the temporary directory and everything under it. Any exception is swallowed, so
    /// disposing never fails, but files that could not be removed stay on disk.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (Directory.Exists(TempDirectoryPath))
            {
                Directory.Delete(TempDirectoryPath, recursive: true);
            }
        }
        catch
        {
        }
    }
}
