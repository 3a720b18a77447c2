namespace LockBox.Licensing;

/// <summary>
/// Editions in ascending order; callers compare them with &gt;= and &lt;.
/// </summary>
public enum LicenseEdition
{
    Free,
    Standard,
    Professional
}

public sealed class LicensePolicy
{
    public int MaxEncryptionLayers { get; init; }
    public bool AllowsCompression { get; init; }
    public bool AllowsCryptoPadding { get; init; }
    public bool AllowsContainerSplitting { get; init; }
    public bool AllowsContainerDestruction { get; init; }
    public bool AllowsContainerBrowser { get; init; }
    public bool AllowsStrongAlgorithms { get; init; }
}

public static class LicensePolicies
{
    private static readonly LicensePolicy Free = new()
    {
        MaxEncryptionLayers = 3,
        AllowsStrongAlgorithms = true
    };

    private static readonly LicensePolicy Standard = new()
    {
        MaxEncryptionLayers = 10,
        AllowsCompression = true,
        AllowsCryptoPadding = true,
        AllowsContainerSplitting = true,
        AllowsStrongAlgorithms = true
    };

    private static readonly LicensePolicy Professional = new()
    {
        MaxEncryptionLayers = 20,
        AllowsCompression = true,
        AllowsCryptoPadding = true,
        AllowsContainerSplitting = true,
        AllowsContainerDestruction = true,
        AllowsContainerBrowser = true,
        AllowsStrongAlgorithms = true
    };

    /// <summary>
    /// An edition above the known ones gets the highest policy, anything below gets Free.
    /// </summary>
    public static LicensePolicy Get(LicenseEdition edition) => edition switch
    {
        >= LicenseEdition.Professional => Professional,
        LicenseEdition.Standard => Standard,
        _ => Free
    };
}

public static class LicenseEditionLabels
{
    public static string EditionName(LicenseEdition edition) => Localization.Translate("LicenseEdition" + edition);
}

/// <summary>
/// The content of a licence file. The signature is checked against the vendor's key.
/// </summary>
public sealed class LicensePayload
{
    public LicenseEdition Edition { get; set; }
    public string DeviceId { get; set; } = "";
    public string LicensedTo { get; set; } = "";
    public string Signature { get; set; } = "";
}

public static class LicensePathFinder
{
    /// <summary>
    /// The program folder first, then the user's application data and home folders.
    /// </summary>
    public static IEnumerable<string> CandidateLicensePaths(string fileName)
    {
        yield return Path.Combine(AppContext.BaseDirectory, fileName);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LockBox", fileName);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), fileName);
    }
}
