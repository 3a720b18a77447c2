using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LockBox.Licensing;

namespace App.Startup;

internal static partial class LicenseCache
{
    /// <summary>
    /// Finds the first licence file on the candidate paths and checks it. The vendor's signing key
    /// is not part of these sources, so no signature can be confirmed: a licence file found is
    /// refused with an error and the program runs as Free.
    /// </summary>
    private static LicenseStatus A()
    {
        string deviceId = ComputeDeviceId();
        string path = GetCandidateLicensePaths().FirstOrDefault(File.Exists);
        if (path is null)
        {
            return new LicenseStatus(LicenseEdition.Free, deviceId, "", null, "");
        }

        LicensePayload payload = null;
        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new LicenseStatus(LicenseEdition.Free, deviceId, path, null, LockBox.Localization.Translate("LicenseFileUnreadable"));
        }

        return new LicenseStatus(LicenseEdition.Free, deviceId, path, payload, LockBox.Localization.Translate("LicenseSignatureInvalid"));
    }

    private static string ComputeDeviceId()
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
        return Convert.ToHexString(hash, 0, 10);
    }
}
