using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LockBox;

/// <summary>
/// Generated layer keys and their key files: one file per layer, tied to the container's key set
/// and to the layer's fingerprint in the metadata.
/// </summary>
public static class KeyArchiveService
{
    public const string FileExtension = ".lbxkey";

    private const string FormatName = "LockBox.KeyFile";

    private const int RandomKeyBytes = 32;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// A generated key is Base64 of 32 random bytes, as LockBoxContainerService.GenerateKey makes.
    /// </summary>
    public static void ValidateRandomKey(string key)
    {
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(key ?? "");
        }
        catch (FormatException)
        {
            bytes = [];
        }

        if (bytes.Length != RandomKeyBytes)
            throw new InvalidOperationException(Localization.Translate("KeyModeInvalidKey"));
        CryptographicOperations.ZeroMemory(bytes);
    }

    public static bool IsFingerprint(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    public static string Fingerprint(string key)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

    public static IReadOnlyList<string> SaveKeyFiles(string containerPath, Guid keySetId, IReadOnlyList<string> keysInLayerOrder, string outputFolderPath)
    {
        Directory.CreateDirectory(outputFolderPath);
        var paths = new List<string>();
        for (int index = 0; index < keysInLayerOrder.Count; index++)
        {
            string path = Path.Combine(outputFolderPath, $"{Path.GetFileName(containerPath)}.layer{index + 1}{FileExtension}");
            File.WriteAllText(path, JsonSerializer.Serialize(new KeyFile
            {
                Format = FormatName,
                KeySetId = keySetId,
                LayerIndex = index + 1,
                Fingerprint = Fingerprint(keysInLayerOrder[index]),
                Key = keysInLayerOrder[index]
            }, JsonOptions));
            paths.Add(path);
        }
        return paths;
    }

    /// <summary>
    /// Returns the key of the layer with the given Index, refusing a file of another key set, of
    /// another layer or whose key does not match the layer's fingerprint.
    /// </summary>
    public static string LoadKeyFile(string keyFilePath, ContainerMetadata metadata, int layerIndex)
    {
        KeyFile? file;
        try
        {
            file = JsonSerializer.Deserialize<KeyFile>(File.ReadAllText(keyFilePath), JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(Localization.Translate("KeyArchiveMismatch"), ex);
        }

        EncryptionLayerMetadata? layer = metadata.Layers.FirstOrDefault(candidate => candidate.Index == layerIndex);
        if (file is null
            || file.Format != FormatName
            || !metadata.UsesRandomLayerKeys
            || file.KeySetId != metadata.KeySetId
            || file.LayerIndex != layerIndex
            || layer is null
            || string.IsNullOrEmpty(file.Key)
            || !string.Equals(Fingerprint(file.Key), layer.KeyFingerprint, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(Localization.Translate("KeyArchiveMismatch"));
        return file.Key;
    }

    private sealed class KeyFile
    {
        public string Format { get; set; } = "";
        public Guid KeySetId { get; set; }
        public int LayerIndex { get; set; }
        public string Fingerprint { get; set; } = "";
        public string Key { get; set; } = "";
    }
}
