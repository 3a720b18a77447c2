/*
 * Holds one license status for the whole process. The first read of Current fills it from A, and
 * later reads reuse it until Refresh replaces it. DeviceId, CurrentPolicy and AllowedProfiles are
 * all derived from that single cached status.
 */
using LockBox.Licensing;

namespace App.Startup;

internal sealed record LicenseStatus(LicenseEdition Edition, string DeviceId, string LicensePath, LockBox.Licensing.LicensePayload? Payload, string Error)
{
    public LicensePolicy Policy => LicensePolicies.Get(Edition);
}

internal static partial class LicenseCache
{
    private const string LicenseFileName = ".lockbox.license";
    private static LicenseStatus? cachedStatus;

    public static LicenseStatus Current => cachedStatus ??= A();

    public static string DeviceId => Current.DeviceId;

    public static LockBox.Licensing.LicensePolicy CurrentPolicy => Current.Policy;

    public static IReadOnlyList<LockBox.CryptoProfile> AllowedProfiles => LockBox.CryptoProfiles.ForEdition(Current.Edition);

    public static LicenseStatus Refresh()
    {
        cachedStatus = A();
        return cachedStatus;
    }

    /// <summary>
    /// This relies on edition ordering: a profile is allowed when the current edition equals or
    /// exceeds the profile's minimum edition.
    /// </summary>
    public static bool IsAllowed(LockBox.CryptoProfile profile) => Current.Edition >= profile.MinimumEdition;

    private static IEnumerable<string> GetCandidateLicensePaths() => LicensePathFinder.CandidateLicensePaths(LicenseFileName);
}
