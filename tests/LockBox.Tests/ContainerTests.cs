/*
 * Tests the core container service end to end. Every crypto profile must round-trip. Mixed layers
 * with compression, padding and split parts must open and verify. Damaged input must fail with the
 * expected localized message, and a failed or cancelled create must remove what it made. Each test
 * builds a fresh source tree through TestFiles, creates a container, then reopens and verifies it
 * with the same master password and with layer keys in creation order. Crash recovery is driven
 * through journal files under the local application data folder, which JournalTracking finds by
 * the path they track.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LockBox.Licensing;

namespace LockBox.Tests;

public class ContainerTests
{
    /// <summary>
    /// One theory case per registered profile, so a newly added profile is round-tripped without
    /// editing the test.
    /// </summary>
    public static TheoryData<string> ProfileIds => new(CryptoProfiles.All.Select(profile => profile.Id));

    [Theory]
    [MemberData(nameof(ProfileIds))]
    public async Task EveryProfileRoundTripsAndVerifies(string profileId)
    {
        using var files = new TestFiles();
        string source = files.MakeSource();
        string container = files.Path("box.lbx");
        await LockBoxContainerService.CreateContainerAsync(TestFiles.Request(source, container, (profileId, "layer key 1")));

        await LockBoxContainerService.OpenContainerAsync(new OpenContainerRequest
        {
            ContainerPath = container,
            OutputFolderPath = files.Path("out"),
            MasterPassword = "master pass",
            LayerKeysInOriginalOrder = ["layer key 1"]
        });
        // Tree compares relative paths and contents, so the extracted folder must match the source
        // exactly.
        Assert.Equal(TestFiles.Tree(source), TestFiles.Tree(files.Path("out")));

        ContainerVerificationResult result = await LockBoxContainerService.VerifyContainerAsync(new VerifyContainerRequest
        {
            ContainerPath = container,
            MasterPassword = "master pass",
            LayerKeysInOriginalOrder = ["layer key 1"]
        });
        // With no split size the container is a single part; the source holds two files.
        Assert.Equal((1, 2L), (result.PartCount, result.FileCount));
        // Algorithms lists the display name of each layer, one here.
        Assert.Equal([CryptoProfiles.GetById(profileId).DisplayName], result.Algorithms);
    }

    [Fact]
    public async Task MixedLayersWithCompressionPaddingAndPartsOpenAndVerify()
    {
        using var files = new TestFiles();
        string source = files.MakeSource();
        string container = files.Path("box.lbx");
        string[] keys = ["k1", "k2", "k3"];
        CreateContainerRequest request = TestFiles.Request(source, container,
            ("SerpentCtrHmacSha3-512-1024", keys[0]), ("AesGcm-256", keys[1]), ("TwofishCtrHmacSha512-512-512", keys[2]));
        await LockBoxContainerService.CreateContainerAsync(new CreateContainerRequest
        {
            SourceFolderPath = request.SourceFolderPath,
            OutputContainerPath = request.OutputContainerPath,
            MasterPassword = request.MasterPassword,
            Layers = request.Layers,
            CompressionEnabled = true,
            PaddingBytes = 5000,
            SplitPartSizeBytes = 3000,
            VerifyAfterCreate = true,
            LicenseEdition = LicenseEdition.Professional
        });
        // Parts are named box.lbx, box.lbx1, box.lbx2 and so on. A box.lbx2 shows that the
        // 3000-byte split produced at least three parts.
        Assert.True(File.Exists(container + "2"));
        // No part, the first included, exceeds the split size.
        Assert.All(Directory.GetFiles(files.Root, "box.lbx*"), part => Assert.True(new FileInfo(part).Length <= 3000));

        ContainerVerificationResult result = await LockBoxContainerService.VerifyContainerAsync(new VerifyContainerRequest
        {
            ContainerPath = container,
            MasterPassword = "master pass",
            LayerKeysInOriginalOrder = keys
        });
        // PartCount equals the number of files matching box.lbx*, so verification found every
        // part.
        Assert.Equal(Directory.GetFiles(files.Root, "box.lbx*").Length, result.PartCount);
        Assert.Equal(5000, result.PaddingBytes);
        // The reported padding matches the request, and the display text carries the padding note.
        Assert.Contains(Localization.Translate("VerifyPaddingNote"), result.ToDisplayText());

        await LockBoxContainerService.OpenContainerAsync(new OpenContainerRequest
        {
            ContainerPath = container,
            OutputFolderPath = files.Path("out"),
            MasterPassword = "master pass",
            LayerKeysInOriginalOrder = keys
        });
        Assert.Equal(TestFiles.Tree(source), TestFiles.Tree(files.Path("out")));
        // No .tmp working files remain in the root after create and open.
        Assert.Empty(Directory.GetFiles(files.Root, "*.tmp"));
    }

    [Fact]
    public async Task DamagedInputsAreRefusedWithTheirErrors()
    {
        using var files = new TestFiles();
        string source = files.MakeSource();
        string container = files.Path("box.lbx");
        CreateContainerRequest request = TestFiles.Request(source, container, ("AesCtrHmacSha512-512-512", "k1"), ("ChaCha20Poly1305-256", "k2"));
        await LockBoxContainerService.CreateContainerAsync(new CreateContainerRequest
        {
            SourceFolderPath = source,
            OutputContainerPath = container,
            MasterPassword = "master pass",
            Layers = request.Layers,
            SplitPartSizeBytes = 40_000,
            LicenseEdition = LicenseEdition.Standard
        });

        // Local helpers build open and verify requests against the same container and vary only
        // the password and keys.
        Task Open(string password, params string[] keys) => LockBoxContainerService.OpenContainerAsync(new OpenContainerRequest
        {
            ContainerPath = container,
            OutputFolderPath = files.Path("out"),
            MasterPassword = password,
            LayerKeysInOriginalOrder = keys
        });
        Task Verify(params string[] keys) => LockBoxContainerService.VerifyContainerAsync(new VerifyContainerRequest
        {
            ContainerPath = container,
            MasterPassword = "master pass",
            LayerKeysInOriginalOrder = keys
        });

        // A wrong master password fails on the metadata, with its own message distinct from the
        // layer error.
        var wrongMaster = await Assert.ThrowsAsync<InvalidDataException>(() => Open("wrong", "k1", "k2"));
        Assert.Equal(Localization.Translate("ErrorCannotDecryptMetadata"), wrongMaster.Message);
        string integrity = Localization.Translate("ErrorLayerIntegrityFailed");
        // A wrong key in either layer gives the same integrity message, for open and verify alike.
        Assert.Equal(integrity, (await Assert.ThrowsAsync<CryptographicException>(() => Open("master pass", "wrong", "k2"))).Message);
        Assert.Equal(integrity, (await Assert.ThrowsAsync<CryptographicException>(() => Verify("wrong", "k2"))).Message);
        Assert.Equal(integrity, (await Assert.ThrowsAsync<CryptographicException>(() => Verify("k1", "wrong"))).Message);
        // The failed opens created no output folder.
        Assert.False(Directory.Exists(files.Path("out")));

        // With the 40,000-byte split this container has exactly two parts, box.lbx and box.lbx1.
        // Flipping one bit 100 bytes before the end of the last part fails the integrity check.
        byte[] lastPart = File.ReadAllBytes(container + "1");
        lastPart[^100] ^= 1;
        File.WriteAllBytes(container + "1", lastPart);
        Assert.Equal(integrity, (await Assert.ThrowsAsync<CryptographicException>(() => Open("master pass", "k1", "k2"))).Message);
        Assert.Equal(integrity, (await Assert.ThrowsAsync<CryptographicException>(() => Verify("k1", "k2"))).Message);

        // Cutting ten bytes off the part is reported as a size mismatch, not an integrity failure,
        // and a missing part gives the same message.
        File.WriteAllBytes(container + "1", lastPart[..^10]);
        string size = Localization.Translate("ErrorContainerSizeMismatch");
        Assert.Equal(size, (await Assert.ThrowsAsync<InvalidDataException>(() => Open("master pass", "k1", "k2"))).Message);
        File.Delete(container + "1");
        Assert.Equal(size, (await Assert.ThrowsAsync<InvalidDataException>(() => Verify("k1", "k2"))).Message);
        // Only the first part and the source remain, so the failed opens and verifies wrote
        // nothing into the root.
        Assert.Equal(["box.lbx", "source"], Directory.GetFileSystemEntries(files.Root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task FailedOrCancelledCreateLeavesNothingBehind()
    {
        using var files = new TestFiles();
        string source = files.MakeSource();
        string container = files.Path("new", "box.lbx");
        using var cancel = new CancellationTokenSource();
        // SyncProgress calls back on the reporting thread, so cancellation fires at the first
        // report of 5 percent or more, partway through the create.
        var progress = new SyncProgress(report => { if (report.Percent >= 5) cancel.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LockBoxContainerService.CreateContainerAsync(
            TestFiles.Request(source, container, ("AesGcm-256", "k1")), progress, cancel.Token));
        // The folder 'new' did not exist before, so its absence shows the cancelled create removed
        // the directory it made.
        Assert.False(Directory.Exists(files.Path("new")));

        var missingProfile = TestFiles.Request(source, files.Path("box.lbx"), ("AesGcm-256", "k1"), ("NoSuchProfile", "k2"));
        // An unknown profile id in the second layer fails with NotSupportedException, leaving only
        // the source folder.
        await Assert.ThrowsAsync<NotSupportedException>(() => LockBoxContainerService.CreateContainerAsync(missingProfile));
        Assert.Equal(["source"], Directory.GetFileSystemEntries(files.Root).Select(Path.GetFileName));
    }

    [Fact]
    public void CrashedOperationIsRolledBackAtTheNextStart()
    {
        using var files = new TestFiles();
        File.WriteAllText(files.Path("kept.lbx"), "old");
        // Simulates a crashed create: the tracker journals the replacement of kept.lbx and the new
        // directory before each change is made, so recovery can restore "old" and delete "made".
        var tracker = OperationRecoveryService.CreateTracker(RecoverableOperationKind.Create);
        tracker.PrepareReplacement(files.Path("kept.lbx"));
        tracker.TrackCreatedFile(files.Path("kept.lbx"));
        File.WriteAllText(files.Path("kept.lbx"), "half written");
        tracker.TrackCreatedDirectory(files.Path("made"));
        Directory.CreateDirectory(files.Path("made"));
        // A second tracker stands for an operation still running in this process; its journal and
        // file must survive recovery.
        using var running = OperationRecoveryService.CreateTracker(RecoverableOperationKind.Open);
        running.TrackCreatedFile(files.Path("running.txt"));
        File.WriteAllText(files.Path("running.txt"), "still being written");

        // This process's id with another start time: the id of a writer that has ended, reused.
        string crashedJournal = JournalTracking(files.Path("kept.lbx"));
        var journal = JsonSerializer.Deserialize<RecoveryJournal>(File.ReadAllText(crashedJournal));
        journal.ProcessStartTime = journal.ProcessStartTime.Value.AddDays(-1);
        File.WriteAllText(crashedJournal, JsonSerializer.Serialize(journal));
        // Found while the running tracker is still open, so its journal exists at this point.
        string runningJournal = JournalTracking(files.Path("running.txt"));

        // Recovery handles only the journal whose owner looks ended: it restores kept.lbx, removes
        // the made directory and that journal, and leaves the running one alone.
        Assert.True(OperationRecoveryService.HasInterruptedOperations());
        OperationRecoveryService.RecoverInterruptedOperations();
        Assert.Equal("old", File.ReadAllText(files.Path("kept.lbx")));
        Assert.False(Directory.Exists(files.Path("made")));
        Assert.False(File.Exists(crashedJournal));
        Assert.True(File.Exists(runningJournal));
        Assert.True(File.Exists(files.Path("running.txt")));
        // Keeps the first tracker reachable to the end, so it cannot be collected and finalized
        // before recovery runs.
        GC.KeepAlive(tracker);
    }

    /// <summary>
    /// The journal that tracks the path; other tests' journals may come and go meanwhile.
    /// </summary>
    private static string JournalTracking(string createdPath) => Directory
        .EnumerateFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LockBox", "Recovery"), "*.json")
        .Single(path =>
        {
            // A file listed here may be deleted before it is read; a vanished file is treated as
            // no match.
            try
            {
                // The path is JSON-serialized first so that it matches the journal's escaping,
                // such as doubled backslashes in Windows paths. Single fails unless exactly one
                // journal matches.
                return File.ReadAllText(path).Contains(JsonSerializer.Serialize(createdPath));
            }
            catch (FileNotFoundException)
            {
                return false;
            }
        });

    /// <summary>
    /// Reports on the caller's thread, unlike Progress, so the test sees every report in order.
    /// </summary>
    private sealed class SyncProgress(Action<ContainerProgress> report) : IProgress<ContainerProgress>
    {
        public void Report(ContainerProgress value) => report(value);
    }
}
