/*
 * Tests two key features. A destruction password, entered in place of the master password, deletes
 * every part of a container, while the real master password keeps working. Random layer keys are
 * saved to key files and loaded back. Loading a key file checks its layer index and key set
 * against the container metadata read with the master password.
 */
using LockBox.Licensing;

namespace LockBox.Tests;

public class KeysAndDestructionTests
{
    [Fact]
    public async Task DestructionPasswordWipesEveryPartWhileTheMasterPasswordStillOpens()
    {
        using var files = new TestFiles();
        string source = files.MakeSource();
        string container = files.Path("box.lbx");
        await LockBoxContainerService.CreateContainerAsync(new CreateContainerRequest
        {
            SourceFolderPath = source,
            OutputContainerPath = container,
            MasterPassword = "master pass",
            Layers = [new EncryptionLayerRequest { Index = 1, AlgorithmId = "AesGcm-256", Key = "k1" }],
            DestructionPassword = "destroy now",
            SplitPartSizeBytes = 40_000,
            LicenseEdition = LicenseEdition.Professional
        });
        // The 40,000-byte split makes a second part, so the wipe is shown to cover every part.
        Assert.True(File.Exists(container + "1"));

        // The metadata still reads with the master password, so the destruction password did not
        // replace it.
        ContainerMetadataReadResult read = await LockBoxContainerService.ReadVerificationMetadataAsync(container, "master pass");
        Assert.Equal("source", read.Metadata.SourceFolderName);

        // Opening with the destruction password wipes the container and reports completion by
        // throwing, not by returning.
        var wiped = await Assert.ThrowsAsync<ContainerDestructionTriggeredException>(() => LockBoxContainerService.OpenContainerAsync(new OpenContainerRequest
        {
            ContainerPath = container,
            OutputFolderPath = files.Path("out"),
            MasterPassword = "destroy now",
            LayerKeysInOriginalOrder = ["k1"]
        }));
        Assert.Equal(Localization.Translate("ContainerDestructionCompleted"), wiped.Message);
        // No part is left, and no output folder was made.
        Assert.Empty(Directory.GetFiles(files.Root, "box.lbx*"));
        Assert.False(Directory.Exists(files.Path("out")));
    }

    [Fact]
    public async Task RandomKeysAreSavedAsKeyFilesAndOpenFromThem()
    {
        using var files = new TestFiles();
        string source = files.MakeSource();
        string container = files.Path("box.lbx");
        Guid keySetId = Guid.NewGuid();
        // With UseRandomLayerKeys every layer key must come from GenerateKey, so the typed key is
        // refused with KeyModeInvalidKey.
        string[] keys = [LockBoxContainerService.GenerateKey(), LockBoxContainerService.GenerateKey()];
        CreateContainerRequest Request(string firstKey) => new()
        {
            SourceFolderPath = source,
            OutputContainerPath = container,
            MasterPassword = "master pass",
            Layers = [new EncryptionLayerRequest { Index = 1, AlgorithmId = "ChaCha20Poly1305-256", Key = firstKey },
                new EncryptionLayerRequest { Index = 2, AlgorithmId = "SerpentCtrHmacSha512-512-512", Key = keys[1] }],
            UseRandomLayerKeys = true,
            KeySetId = keySetId
        };

        var invalid = await Assert.ThrowsAsync<InvalidOperationException>(() => LockBoxContainerService.CreateContainerAsync(Request("typed key")));
        Assert.Equal(Localization.Translate("KeyModeInvalidKey"), invalid.Message);

        await LockBoxContainerService.CreateContainerAsync(Request(keys[0]));
        // Key files are saved per layer in key order and tagged with keySetId.
        IReadOnlyList<string> keyFiles = KeyArchiveService.SaveKeyFiles(container, keySetId, keys, files.Path("keys"));
        ContainerMetadata metadata = (await LockBoxContainerService.ReadVerificationMetadataAsync(container, "master pass")).Metadata;
        // The metadata is version 2 and carries the key set id given at create.
        Assert.Equal((2, keySetId), (metadata.Version, metadata.KeySetId));
        // Each key file is loaded for the layer it was saved for, counting layers from 1.
        string[] loaded = [KeyArchiveService.LoadKeyFile(keyFiles[0], metadata, 1), KeyArchiveService.LoadKeyFile(keyFiles[1], metadata, 2)];
        await LockBoxContainerService.OpenContainerAsync(new OpenContainerRequest
        {
            ContainerPath = container,
            OutputFolderPath = files.Path("out"),
            MasterPassword = "master pass",
            LayerKeysInOriginalOrder = loaded
        });
        Assert.Equal(TestFiles.Tree(source), TestFiles.Tree(files.Path("out")));

        string mismatch = Localization.Translate("KeyArchiveMismatch");
        // Loading a file for the wrong layer, or one saved under another key set id, fails with
        // the same mismatch message.
        Assert.Equal(mismatch, Assert.Throws<InvalidDataException>(() => KeyArchiveService.LoadKeyFile(keyFiles[1], metadata, 1)).Message);
        IReadOnlyList<string> otherSet = KeyArchiveService.SaveKeyFiles(container, Guid.NewGuid(), keys, files.Path("other"));
        Assert.Equal(mismatch, Assert.Throws<InvalidDataException>(() => KeyArchiveService.LoadKeyFile(otherSet[0], metadata, 1)).Message);
    }
}
