/*
 * Turns a folder into an encrypted container and back, and checks a container without writing its
 * contents to disk. Creation zips the folder into a temporary file and passes it through each
 * encryption layer into a fresh temporary file. The last of these goes with encrypted metadata to
 * WriteFinalContainer, and the result can then be split into numbered parts. Reading either joins
 * the parts into one file or streams across them, reads the metadata with the master password,
 * then removes the layers in reverse before extracting the ZIP or checking its CRCs. Each file and
 * folder made on the way is registered with a RecoveryTracker before it is created, so a failed
 * operation can be rolled back, and temporary files are deleted in finally blocks.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace LockBox;

/// <summary>
/// Create, open and verify: the public entry points and the steps between them and the layers.
/// </summary>
public static partial class LockBoxContainerService
{
    /// <summary>
    /// Runs the whole synchronous create on the thread pool and returns how long it took; a token
    /// already cancelled when Task.Run is called cancels the task without running it.
    /// </summary>
    public static Task<TimeSpan> CreateContainerAsync(
        CreateContainerRequest request,
        IProgress<ContainerProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => Task.Run(() => CreateContainer(request, progress, cancellationToken), cancellationToken);

    /// <summary>
    /// Thread-pool wrapper around OpenContainer with the same cancellation behaviour as
    /// CreateContainerAsync.
    /// </summary>
    public static Task OpenContainerAsync(
        OpenContainerRequest request,
        IProgress<ContainerProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => Task.Run(() => OpenContainer(request, progress, cancellationToken), cancellationToken);

    /// <summary>
    /// Zips the source folder, encrypts it layer by layer in Index order, then writes header,
    /// metadata, payload and padding, and splits the file into parts when asked. Everything made on
    /// the way is removed again if any step fails.
    /// </summary>
    private static TimeSpan CreateContainer(CreateContainerRequest request, IProgress<ContainerProgress>? progress, CancellationToken cancellationToken)
    {
        // Started before validation, so the returned time also covers validation and verifier
        // setup.
        var stopwatch = Stopwatch.StartNew();
        ValidateCreateRequest(request);
        // The request is validated before the destruction verifier is built, so a bad request
        // fails before any derivation work.
        BuildContainer(request, CreateDestructionPasswordVerifier(request.DestructionPassword), progress, cancellationToken);
        return stopwatch.Elapsed;
    }

    private static void BuildContainer(
        CreateContainerRequest request,
        DestructionVerifier? destructionVerifier,
        IProgress<ContainerProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Disposing the tracker without reaching Complete is what rolls back the files and folders
        // tracked below.
        using var recovery = OperationRecoveryService.CreateTracker(RecoverableOperationKind.Create);
        string outputPath = Path.GetFullPath(request.OutputContainerPath);
        string workingFolder = Path.GetDirectoryName(outputPath)!;
        // Folders are tracked from the drive root down before CreateDirectory, so the tracker can
        // tell which of them this call made and remove only those.
        TrackCreatedFolders(Path.GetPathRoot(workingFolder)!, workingFolder, recovery);
        Directory.CreateDirectory(workingFolder);
        var temporaryFiles = new List<string>();
        try
        {
            progress?.Report(new ContainerProgress(0, Localization.Translate("ProgressCreatingArchive")));
            // Only a path is reserved here; the zip call below creates the file.
            string current = NewTemporaryFile(workingFolder, temporaryFiles, recovery);
            ZipFile.CreateFromDirectory(
                request.SourceFolderPath,
                current,
                request.CompressionEnabled ? CompressionLevel.Optimal : CompressionLevel.NoCompression,
                includeBaseDirectory: false);
            // Kept separately because the metadata needs the unencrypted archive size, while
            // current is replaced by each layer's output.
            long archiveLength = new FileInfo(current).Length;

            // Layers run in ascending Index order, but the metadata renumbers them 1, 2, 3 by
            // position: requested indices 3 and 7 are stored as 1 and 2. Verification later passes
            // keys in this same sorted order.
            EncryptionLayerRequest[] layerRequests = request.Layers.OrderBy(layer => layer.Index).ToArray();
            var layers = new List<EncryptionLayerMetadata>();
            for (int index = 0; index < layerRequests.Length; index++)
            {
                CryptoProfile profile = CryptoProfiles.GetById(layerRequests[index].AlgorithmId);
                // A fresh salt and nonce per layer means two layers with the same key and
                // algorithm still get different keys and keystreams.
                byte[] salt = RandomNumberGenerator.GetBytes(MetadataSaltBytes);
                byte[] nonce = RandomNumberGenerator.GetBytes(profile.NonceBytes);
                // One derivation yields both keys: the first EncryptionKeyBytes bytes encrypt and
                // the rest authenticate. For example, 64 bytes of material with a 32-byte
                // encryption key give a 32-byte integrity key.
                byte[] material = DeriveMasterKeyMaterial(layerRequests[index].Key, salt, LayerKdfIterations, profile.RequiredKeyMaterialBytes);
                byte[] encryptionKey = material[..profile.EncryptionKeyBytes];
                byte[] integrityKey = material[profile.EncryptionKeyBytes..];
                string next = NewTemporaryFile(workingFolder, temporaryFiles, recovery);
                // Read before encryption so the metadata records this layer's input size, which is
                // the previous layer's output.
                long plainLength = new FileInfo(current).Length;
                try
                {
                    // Layer i of n reports from 5 + 75·i/n over a width of 75/n; with three layers
                    // the second layer covers 30 to 55, and all layers together fill 5 to 80.
                    EncryptLayer(current, next, encryptionKey, integrityKey, nonce, profile, index + 1,
                        CreateProgressReporter(progress, 5 + 75.0 * index / layerRequests.Length, 75.0 / layerRequests.Length, plainLength,
                            Localization.Translate("ProgressEncryptingLayer", index + 1, layerRequests.Length)),
                        cancellationToken);
                }
                finally
                {
                    // The two slices are separate copies of material, so all three arrays are
                    // cleared, even when encryption throws.
                    CryptographicOperations.ZeroMemory(material);
                    CryptographicOperations.ZeroMemory(encryptionKey);
                    CryptographicOperations.ZeroMemory(integrityKey);
                }

                layers.Add(new EncryptionLayerMetadata
                {
                    Index = index + 1,
                    AlgorithmId = profile.Id,
                    SaltBase64 = Convert.ToBase64String(salt),
                    NonceBase64 = Convert.ToBase64String(nonce),
                    KdfIterations = LayerKdfIterations,
                    PlainLength = plainLength,
                    CipherLength = new FileInfo(next).Length,
                    KeyFingerprint = request.UseRandomLayerKeys ? KeyArchiveService.Fingerprint(layerRequests[index].Key) : null
                });
                // Dropping the previous intermediate file at once keeps no more than two layer
                // files on disk during the loop.
                SafeDelete(current);
                current = next;
            }

            progress?.Report(new ContainerProgress(80, Localization.Translate("ProgressWritingMetadata")));
            var metadata = new ContainerMetadata
            {
                Version = request.UseRandomLayerKeys ? CurrentContainerVersion : ContainerCrypto.FormatVersion,
                CreatedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                SourceFolderName = new DirectoryInfo(request.SourceFolderPath).Name,
                CompressionEnabled = request.CompressionEnabled,
                ArchiveLength = archiveLength,
                PayloadLength = new FileInfo(current).Length,
                PaddingLength = request.PaddingBytes,
                SplitPartSizeBytes = request.SplitPartSizeBytes > 0 ? request.SplitPartSizeBytes : null,
                Layers = layers,
                UsesRandomLayerKeys = request.UseRandomLayerKeys,
                KeySetId = request.UseRandomLayerKeys ? request.KeySetId : Guid.Empty
            };
            // The metadata is encrypted with the master password only; the layer keys are needed
            // solely for the payload.
            WriteFinalContainer(
                outputPath,
                EncryptMetadata(metadata, request.MasterPassword),
                destructionVerifier,
                current,
                request.PaddingBytes,
                recovery,
                progress,
                cancellationToken);
            // Runs after the full container is written; SplitContainer returns early when no part
            // size is set or the file already fits in one part.
            SplitContainer(outputPath, request.SplitPartSizeBytes, recovery, cancellationToken);

            if (request.VerifyAfterCreate)
            {
                progress?.Report(new ContainerProgress(97, Localization.Translate("ProgressVerifying")));
                // Verification goes through outputPath, so it also finds and reads any parts that
                // were just split off.
                VerifyContainer(new VerifyContainerRequest
                {
                    ContainerPath = outputPath,
                    MasterPassword = request.MasterPassword,
                    LayerKeysInOriginalOrder = layerRequests.Select(layer => layer.Key).ToList()
                }, null, cancellationToken);
            }

            // Complete comes after verification, so a verification failure still rolls back the
            // container and its parts.
            recovery.Complete();
            // The source goes only once the container is complete and kept.
            if (request.DeleteSourceFolderAfterSuccess)
                DeleteSourceFolder(request.SourceFolderPath);
            progress?.Report(new ContainerProgress(100, Localization.Translate("ProgressContainerCreated")));
        }
        finally
        {
            // The final payload file is among these, so it is removed once WriteFinalContainer has
            // copied it into the container.
            foreach (string path in temporaryFiles) SafeDelete(path);
        }
    }

    /// <summary>
    /// Deletes recursively, taking every file and subfolder with it.
    /// </summary>
    public static void DeleteSourceFolder(string folderPath) => Directory.Delete(folderPath, recursive: true);

    /// <summary>
    /// Cuts the written container into parts of the given size: the first part keeps the
    /// container's name and the rest are numbered from 1 (box.lbx, box.lbx1, box.lbx2...).
    /// </summary>
    private static void SplitContainer(string outputPath, long partSize, RecoveryTracker recovery, CancellationToken cancellationToken)
    {
        // No split is needed when the size is not positive or the file is no larger than one part.
        if (partSize <= 0 || new FileInfo(outputPath).Length <= partSize)
            return;
        // The first part is the original file: bytes past partSize are copied out and then cut
        // off, so the file is opened for writing too.
        using var input = new FileStream(outputPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        input.Position = partSize;
        // The buffer is never larger than a part, so small part sizes do not allocate a full
        // BufferSize buffer.
        byte[] buffer = new byte[(int)Math.Min(BufferSize, partSize)];
        // A 25 MB container with 10 MB parts gives part 1 with bytes 10–20 MB, part 2 with 20–25
        // MB, and then the first file is truncated to 10 MB.
        for (int partNumber = 1; input.Position < input.Length; partNumber++)
        {
            string partPath = GetSplitPartPath(outputPath, partNumber);
            recovery.TrackCreatedFile(partPath);
            // CreateNew throws if a file with the part's name already exists, and the path is
            // tracked first so rollback removes whatever was written.
            using var output = new FileStream(partPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            for (long remaining = Math.Min(partSize, input.Length - input.Position); remaining > 0;)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                output.Write(buffer, 0, read);
                remaining -= read;
            }
        }
        // Truncation comes last, so the original bytes stay in place until every part has been
        // written.
        input.SetLength(partSize);
    }

    /// <summary>
    /// The first part and every part numbered after it without a gap, in order.
    /// </summary>
    private static IReadOnlyList<string> GetContainerParts(string containerPath)
    {
        string firstPart = Path.GetFullPath(containerPath);
        var parts = new List<string> { firstPart };
        // Counting stops at the first missing number, so with parts 1, 2 and 4 on disk, part 4 is
        // ignored.
        for (int partNumber = 1; File.Exists(GetSplitPartPath(firstPart, partNumber)); partNumber++)
            parts.Add(GetSplitPartPath(firstPart, partNumber));
        return parts;
    }

    /// <summary>
    /// Gives one file that holds the whole container: the path itself, or for a split container
    /// its parts joined into a temporary file, which is added to temporaryFiles.
    /// </summary>
    private static string PrepareContainerForReading(
        string containerPath,
        List<string> temporaryFiles,
        IProgress<ContainerProgress>? progress,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<string> parts = GetContainerParts(containerPath);
        // An unsplit container is read in place and adds nothing to temporaryFiles.
        if (parts.Count == 1)
            return parts[0];

        // The joined copy sits beside the first part, and it is listed before it is created so the
        // caller's cleanup deletes a partly written copy too.
        string joinedPath = Path.Combine(Path.GetDirectoryName(parts[0])!, $".lockbox-{Guid.NewGuid():N}.tmp");
        temporaryFiles.Add(joinedPath);
        using var input = new MultiPartReadStream(parts);
        using var output = new FileStream(joinedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // Joining fills the 0 to 4 percent band of the progress bar, ahead of decryption.
        CopyWithProgress(input, output, CreateProgressReporter(progress, 0, 4, input.Length, Localization.Translate("ProgressJoiningParts")), cancellationToken);
        return joinedPath;
    }

    private static string NewTemporaryFile(string folder, List<string> temporaryFiles, RecoveryTracker recovery)
    {
        // A new GUID per call keeps names unique in the folder; nothing is created on disk here.
        string path = Path.Combine(folder, $".lockbox-{Guid.NewGuid():N}.tmp");
        // Listed in both places: temporaryFiles for cleanup at the end of the operation, and
        // recovery for rollback if the operation fails.
        recovery.TrackCreatedFile(path);
        temporaryFiles.Add(path);
        return path;
    }

    /// <summary>
    /// Reads the metadata (where the destruction password is caught), cuts the payload out and
    /// removes the layers outermost first, each authenticated before it is decrypted. The archive
    /// is a temporary file unless keepArchive is set.
    /// </summary>
    private static DecryptedArchive DecryptContainerToArchive(
        string containerPath,
        string masterPassword,
        IReadOnlyList<string>? layerKeys,
        string workingFolder,
        List<string> temporaryFiles,
        bool keepArchive,
        RecoveryTracker recovery,
        IProgress<ContainerProgress>? progress,
        CancellationToken cancellationToken)
    {
        string containerFile = PrepareContainerForReading(containerPath, temporaryFiles, progress, cancellationToken);
        // The joined file from PrepareContainerForReading is not yet known to the tracker, so each
        // listed path is registered here.
        foreach (string path in temporaryFiles)
            recovery.TrackCreatedFile(path);
        ContainerMetadataReadResult read = ReadAndParseMetadata(containerFile, masterPassword, containerPath, progress, cancellationToken);
        EncryptionLayerMetadata[] layers = read.Metadata.Layers.OrderBy(layer => layer.Index).ToArray();
        // A null key list counts as empty, so it succeeds only for a container with no layers.
        IReadOnlyList<string> keys = layerKeys ?? [];
        // The count is checked before any payload is copied, so a wrong number of keys fails
        // without writing layer files.
        if (layers.Length != keys.Count)
            throw new InvalidDataException(Localization.Translate("ErrorKeysCountMismatch"));

        string current = NewTemporaryFile(workingFolder, temporaryFiles, recovery);
        // The payload is copied out on its own from the offset the metadata read returned, so
        // decryption starts with the outermost layer's ciphertext alone.
        ExtractPayload(containerFile, current, read.PayloadOffset, read.Metadata.PayloadLength, progress, cancellationToken);
        // Index runs from the last layer down to the first, undoing encryption in reverse. step
        // counts upward so progress runs from 8 to 88 percent; with two layers the outer layer
        // covers 8–48 and the inner 48–88.
        for (int index = layers.Length - 1; index >= 0; index--)
        {
            string next = NewTemporaryFile(workingFolder, temporaryFiles, recovery);
            int step = layers.Length - 1 - index;
            DecryptLayer(current, next, keys[index], layers[index], CryptoProfiles.GetById(layers[index].AlgorithmId),
                CreateProgressReporter(progress, 8 + 80.0 * step / layers.Length, 80.0 / layers.Length, layers[index].CipherLength,
                    Localization.Translate("ProgressDecryptingLayer", step + 1, layers.Length)),
                cancellationToken);
            SafeDelete(current);
            current = next;
        }

        // Removing the archive from temporaryFiles keeps it from being deleted when the caller
        // cleans up; the recovery tracker still holds it.
        if (keepArchive)
            temporaryFiles.Remove(current);
        return new DecryptedArchive(current, read.Metadata);
    }

    private static void ExtractArchive(
        string archivePath,
        string outputFolder,
        RecoveryTracker recovery,
        IProgress<ContainerProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        int done = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string entryPath = NormalizeBrowserPath(entry.FullName);
            // Entries whose path normalizes to empty are skipped, yet they still count toward
            // progress.
            if (entryPath.Length > 0)
                ExtractEntry(entry, entryPath, outputFolder, recovery, cancellationToken);
            // Extraction fills 90 to 100 percent; the count is read inside the loop, so it is at
            // least 1 there.
            progress?.Report(new ContainerProgress(90 + 10.0 * ++done / archive.Entries.Count, Localization.Translate("ProgressExtractingArchive")));
        }
    }

    /// <summary>
    /// Writes one archive entry under the output folder. Folders and files it makes are tracked,
    /// and a file already there is set aside so a rollback can put it back.
    /// </summary>
    private static void ExtractEntry(
        ZipArchiveEntry entry,
        string entryPath,
        string outputFolder,
        RecoveryTracker recovery,
        CancellationToken cancellationToken)
    {
        string destination = GetExtractionDestination(outputFolder, entryPath);
        // Entries ending in a slash are folders: only their chain of folders is created and
        // tracked.
        if (entryPath.EndsWith('/'))
        {
            TrackCreatedFolders(outputFolder, destination, recovery);
            Directory.CreateDirectory(destination);
            return;
        }

        string folder = Path.GetDirectoryName(destination)!;
        TrackCreatedFolders(outputFolder, folder, recovery);
        Directory.CreateDirectory(folder);
        // Any file already at the destination is prepared for replacement first, because the
        // CreateNew open below throws if a file is still at that path.
        recovery.PrepareReplacement(destination);
        recovery.TrackCreatedFile(destination);
        using (Stream input = entry.Open())
        using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            CopyWithProgress(input, output, _ => { }, cancellationToken);
        // The file takes the entry's stored time, converted to local time, rather than the
        // extraction time.
        File.SetLastWriteTime(destination, entry.LastWriteTime.LocalDateTime);
    }

    /// <summary>
    /// Decrypts the container as a stream and checks every archive entry against its CRC; nothing
    /// is written to disk.
    /// </summary>
    private static ContainerVerificationResult VerifyContainer(VerifyContainerRequest request, IProgress<ContainerProgress>? progress, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.ContainerPath) || !File.Exists(request.ContainerPath))
            throw new InvalidOperationException(Localization.Translate("ServiceChooseExistingContainer"));
        if (string.IsNullOrWhiteSpace(request.MasterPassword))
            throw new InvalidOperationException(Localization.Translate("ServiceEnterMasterPassword"));

        IReadOnlyList<string> parts = GetContainerParts(request.ContainerPath);
        ContainerMetadata metadata;
        // The metadata is read through a stream across the parts, so a split container is never
        // joined onto disk for verification.
        using (var stream = new MultiPartReadStream(parts))
            metadata = ReadAndParseMetadata(stream, request.MasterPassword, request.ContainerPath, progress, cancellationToken).Metadata;
        progress?.Report(new ContainerProgress(5, Localization.Translate("ProgressVerifying")));
        long fileCount;
        // Missing layer keys become an empty list, which only matches a container with no layers.
        using (Stream archive = CreateDecryptedArchiveStream(parts, request.MasterPassword, request.LayerKeysInOriginalOrder ?? [], cancellationToken))
        {
            try
            {
                fileCount = VerifyArchiveEntries(archive, metadata.ArchiveLength, progress, cancellationToken);
            }
            catch (InvalidDataException)
            {
                // A wrong key on an HMAC layer only shows at the layer's end; reading on lets
                // its tag check report that rather than the garbled archive.
                archive.CopyTo(Stream.Null);
                throw;
            }
            catch (AuthenticationTagMismatchException ex)
            {
                // A tag mismatch from the entry walk is reported as a layer integrity failure,
                // keeping the original as the inner exception.
                throw new CryptographicException(Localization.Translate("ErrorLayerIntegrityFailed"), ex);
            }
        }

        progress?.Report(new ContainerProgress(100, Localization.Translate("VerifyReportValid")));
        return new ContainerVerificationResult
        {
            ContainerName = Path.GetFileName(request.ContainerPath),
            PartCount = parts.Count,
            Algorithms = metadata.Layers.OrderBy(layer => layer.Index).Select(layer => CryptoProfiles.GetById(layer.AlgorithmId).DisplayName).ToList(),
            FileCount = fileCount,
            PaddingBytes = metadata.PaddingLength
        };
    }

    /// <summary>
    /// Walks the ZIP's local entries in order, inflates each and compares its CRC-32 and size,
    /// then reads to the end so every layer checks its final tag. Returns the number of files.
    /// </summary>
    private static long VerifyArchiveEntries(Stream archive, long archiveLength, IProgress<ContainerProgress>? progress, CancellationToken cancellationToken)
    {
        using var reader = new BinaryReader(archive, Encoding.UTF8, leaveOpen: true);
        byte[] buffer = new byte[81920];
        long fileCount = 0;
        long consumed = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A value other than the entry signature ends the walk. Only the two accepted end
            // signatures stop it normally; any other value counts as damage.
            uint signature = reader.ReadUInt32();
            if (signature != 0x04034b50)
            {
                if (signature != 0x02014b50 && signature != 0x06054b50)
                    throw new InvalidDataException(Localization.Translate("ErrorArchiveDamaged"));
                break;
            }

            // The version and the time/date fields are skipped; only flags, method, CRC, sizes and
            // lengths are used.
            reader.ReadUInt16();
            ushort flags = reader.ReadUInt16();
            ushort method = reader.ReadUInt16();
            reader.ReadUInt32();
            uint expectedCrc = reader.ReadUInt32();
            long compressedSize = reader.ReadUInt32();
            long size = reader.ReadUInt32();
            int nameLength = reader.ReadUInt16();
            int extraLength = reader.ReadUInt16();
            string name = Encoding.UTF8.GetString(ReadExactly(reader, nameLength));
            byte[] extra = ReadExactly(reader, extraLength);
            // A Zip64 field holds the sizes that do not fit in 32 bits, uncompressed size first.
            for (int position = 0; position + 4 <= extra.Length; position += 4 + BitConverter.ToUInt16(extra, position + 2))
            {
                if (BitConverter.ToUInt16(extra, position) != 1)
                    continue;
                int field = position + 4;
                if (size == uint.MaxValue) { size = BitConverter.ToInt64(extra, field); field += 8; }
                if (compressedSize == uint.MaxValue) compressedSize = BitConverter.ToInt64(extra, field);
            }
            // The walk needs the sizes in the header to find the next entry, so entries whose
            // sizes follow their data (flag bit 3) and methods other than stored (0) or deflate
            // (8) are rejected.
            if ((flags & 8) != 0 || method is not (0 or 8))
                throw new InvalidDataException(Localization.Translate("ErrorArchiveDamaged"));
            NormalizeBrowserPath(name);

            // The bounded reader is not disposed, since that would close the archive stream.
            var data = new LimitedReadStream(archive, compressedSize);
            // leaveOpen keeps the bounded stream usable after the deflate stream is disposed, so
            // its leftover bytes can still be drained.
            Stream content = method == 8 ? new DeflateStream(data, CompressionMode.Decompress, leaveOpen: true) : data;
            // The CRC starts at all ones and is inverted before the compare, as the ZIP CRC-32 is
            // defined.
            uint crc = 0xFFFFFFFFu;
            long length = 0;
            int read;
            while ((read = content.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int index = 0; index < read; index++)
                    crc = VerificationCrcTable[(crc ^ buffer[index]) & 0xFF] ^ (crc >> 8);
                length += read;
            }
            if (method == 8)
                content.Dispose();
            // Deflate may stop before the entry's compressed bytes run out; draining moves the
            // archive stream to the next header.
            while (data.Read(buffer, 0, buffer.Length) > 0)
            {
            }
            // Both the CRC and the inflated length must match the header, so a file cut short with
            // a matching CRC still fails.
            if ((crc ^ 0xFFFFFFFFu) != expectedCrc || length != size)
                throw new InvalidDataException(Localization.Translate("ErrorArchiveEntryDamaged", name));
            // Folder entries end with a slash and are not counted as files.
            if (!name.EndsWith('/'))
                fileCount++;
            // The fixed header is the 30 bytes read above (4+2+2+2+4+4+4+4+2+2), then the name,
            // extra field and compressed data.
            consumed += 30 + nameLength + extraLength + compressedSize;
            // Max(1, …) stops a zero archive length from dividing by zero; progress runs from 5 to
            // 100.
            progress?.Report(new ContainerProgress(5 + 95.0 * consumed / Math.Max(1, archiveLength), Localization.Translate("ProgressVerifying")));
        }

        // The remaining bytes past the first non-entry signature are read and discarded.
        while (archive.Read(buffer, 0, buffer.Length) > 0)
        {
        }
        return fileCount;
    }

    /// <summary>
    /// Every part is overwritten in place with its own content encrypted under a key nobody keeps,
    /// then deleted.
    /// </summary>
    private static void DestroyContainerFiles(string containerPath, IProgress<ContainerProgress>? progress, CancellationToken cancellationToken)
    {
        foreach (string part in GetExistingSplitParts(containerPath))
        {
            progress?.Report(new ContainerProgress(0, Localization.Translate("ProgressDestroyingContainer")));
            // Disk space is checked per part for the encrypted copy, before anything is written
            // for that part.
            EnsureEnoughDiskSpace(part, RequiredCryptoExpansionBytes(new FileInfo(part).Length));
            string scrambledPath = part + ".destroy.tmp";
            // Any leftover scrambled file from an earlier run is removed first.
            SafeDelete(scrambledPath);
            try
            {
                EncryptWithRandomKey(part, scrambledPath, _ => { }, cancellationToken);
                // The part is opened without truncation, so the copy writes the encrypted bytes
                // over its content from the start before the file is deleted.
                using (var scrambled = new FileStream(scrambledPath, FileMode.Open, FileAccess.Read, FileShare.None))
                using (var target = new FileStream(part, FileMode.Open, FileAccess.Write, FileShare.None))
                    scrambled.CopyTo(target);
                File.Delete(part);
            }
            finally
            {
                // The scrambled copy is removed even when encryption or overwriting fails, in
                // which case the part itself is left where it is.
                SafeDelete(scrambledPath);
            }
        }
    }
}
