/*
 * Tests license state and edition policies. With no license file the edition is Free and every
 * crypto profile is allowed. A file with a bad signature is reported with an error but grants
 * nothing. Policies must only add features as the edition rises, and a create request is refused
 * for a feature its stated edition's policy denies.
 */
using App.Startup;
using LockBox.Licensing;

namespace LockBox.Tests;

public class LicensingTests
{
    [Fact]
    public void StatusIsFreeWithoutAFileAndRefusesAFileFound()
    {
        // The license file is looked for beside the app's binaries. The finally block deletes it
        // and refreshes, so other tests see the Free state again.
        string licensePath = Path.Combine(AppContext.BaseDirectory, ".lockbox.license");
        try
        {
            LicenseStatus none = LicenseCache.Refresh();
            Assert.Equal((LicenseEdition.Free, "", ""), (none.Edition, none.LicensePath, none.Error));
            Assert.False(string.IsNullOrEmpty(LicenseCache.DeviceId));
            Assert.Equal(CryptoProfiles.All, LicenseCache.AllowedProfiles);
            Assert.All(CryptoProfiles.All, profile => Assert.True(LicenseCache.IsAllowed(profile)));

            // The file is bound to this device's id but carries a signature that cannot verify.
            File.WriteAllText(licensePath, $$"""{"edition":"Professional","deviceId":"{{none.DeviceId}}","signature":"AAAA"}""");
            // Current keeps the cached status until Refresh, so writing the file alone changes
            // nothing.
            Assert.Equal(LicenseEdition.Free, LicenseCache.Current.Edition);
            LicenseStatus found = LicenseCache.Refresh();
            Assert.Equal((LicenseEdition.Free, licensePath), (found.Edition, found.LicensePath));
            Assert.Equal(Localization.Translate("LicenseSignatureInvalid"), found.Error);
            // A refused license unlocks nothing, the browser included.
            Assert.False(found.Policy.AllowsContainerBrowser);
        }
        finally
        {
            File.Delete(licensePath);
            LicenseCache.Refresh();
        }
    }

    [Fact]
    public void EditionsAreOrderedAndEachPolicyOnlyAdds()
    {
        // Policies are taken in enum order; each step up may raise the layer limit but never lower
        // it, and never drops compression or the browser.
        LicensePolicy[] policies = Enum.GetValues<LicenseEdition>().Order().Select(LicensePolicies.Get).ToArray();
        Assert.Equal(LicenseEdition.Free, Enum.GetValues<LicenseEdition>().Min());
        for (int index = 1; index < policies.Length; index++)
        {
            Assert.True(policies[index].MaxEncryptionLayers >= policies[index - 1].MaxEncryptionLayers);
            Assert.True(policies[index].AllowsCompression || !policies[index - 1].AllowsCompression);
            Assert.True(policies[index].AllowsContainerBrowser || !policies[index - 1].AllowsContainerBrowser);
        }
        Assert.True(policies[0].MaxEncryptionLayers >= 1);
        // The highest edition reaches the service's maximum layer count.
        Assert.Equal(LockBoxContainerService.MaxLayerCount, policies[^1].MaxEncryptionLayers);
    }

    [Fact]
    public async Task FreeRequestIsRefusedWhatItsPolicyDeniesWhileAPaidEditionPasses()
    {
        using var files = new TestFiles();
        string source = files.MakeSource();
        CreateContainerRequest Compressed(LicenseEdition edition) => new()
        {
            SourceFolderPath = source,
            OutputContainerPath = files.Path("box.lbx"),
            MasterPassword = "master pass",
            Layers = [new EncryptionLayerRequest { Index = 1, AlgorithmId = "AesGcm-256", Key = "k1" }],
            CompressionEnabled = true,
            LicenseEdition = edition
        };

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => LockBoxContainerService.CreateContainerAsync(Compressed(LicenseEdition.Free)));
        // The message names the edition that refused compression, and nothing is written.
        Assert.Equal(Localization.Translate("LicenseRestrictionCompression", LicenseEditionLabels.EditionName(LicenseEdition.Free)), refused.Message);
        Assert.False(File.Exists(files.Path("box.lbx")));
        // Standard allows compression, so the same request creates the container.
        await LockBoxContainerService.CreateContainerAsync(Compressed(LicenseEdition.Standard));
        Assert.True(File.Exists(files.Path("box.lbx")));
    }
}
