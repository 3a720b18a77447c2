/*
 * Exports scheduled container tasks to a password-protected file and imports them again. Save maps
 * each task into a plain record, serializes the list to JSON and derives a 256-bit key with
 * PBKDF2-SHA512 from a random salt. It then encrypts with AES-GCM under fixed associated data and
 * writes an outer JSON envelope that holds the KDF settings and the base64 salt, nonce, tag and
 * ciphertext. Load checks the envelope header against the same constants, then decrypts, checks
 * the payload version and maps the records back. The caller's license edition is attached to each
 * task. Load reports failures as InvalidDataException with a localized message.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LockBox.Licensing;

namespace LockBox;

public static class ScheduledTasksFileService
{
    public const string FileExtension = ".lbxjobs";

    private const string FormatName = "LockBox.ScheduledTasks";

    private const int FormatVersion = 1;

    /// <summary>
    /// Written to the envelope and required to match exactly on Load, so changing it makes every
    /// earlier file be rejected as invalid.
    /// </summary>
    private const int KdfIterations = 350_000;

    private const int SaltBytes = 32;

    /// <summary>
    /// A 12-byte nonce and a 16-byte tag are the usual AES-GCM sizes. A 32-byte key selects
    /// AES-256.
    /// </summary>
    private const int NonceBytes = 12;

    private const int TagBytes = 16;

    private const int KeyBytes = 32;

    /// <summary>
    /// These bytes are authenticated but never stored in the file, so Save and Load must use
    /// identical bytes. A change makes old files fail decryption, and Load reports that as a wrong
    /// password.
    /// </summary>
    private static readonly byte[] AssociatedData =
        Encoding.ASCII.GetBytes("LockBox.ScheduledTasks.v1");

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. The envelope and
    /// the payload both use these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    public static IReadOnlyList<ScheduledContainerTaskDefinition> Load(
        string filePath,
        string password,
        LicenseEdition licenseEdition)
    {
        // A blank path, or a path to no file, fails here before the password is even checked.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            throw new FileNotFoundException(
                Localization.Translate("SchedulerImportFileMissing"),
                filePath);
        }

        ValidatePassword(password);
        FileEnvelope envelope;
        try
        {
            // A file that holds just the JSON literal null deserializes to null and is treated as
            // invalid. Malformed JSON raises JsonException.
            envelope = JsonSerializer.Deserialize<FileEnvelope>(
                File.ReadAllBytes(filePath),
                JsonOptions) ?? throw new InvalidDataException(
                Localization.Translate("SchedulerImportInvalidFile"));
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                Localization.Translate("SchedulerImportInvalidFile"),
                exception);
        }

        // The header is checked before the costly 350,000-iteration key derivation, so an
        // unrelated JSON file is turned away at once.
        if (!string.Equals(envelope.Format, FormatName, StringComparison.Ordinal)
            || envelope.Version != FormatVersion
            || !string.Equals(
                envelope.Kdf,
                "PBKDF2-SHA512",
                StringComparison.Ordinal)
            || envelope.KdfIterations != KdfIterations)
        {
            throw new InvalidDataException(
                Localization.Translate("SchedulerImportInvalidFile"));
        }

        try
        {
            // Invalid base64 raises FormatException. A JSON null in one of these fields raises
            // ArgumentNullException. Both are reported as an invalid file.
            byte[] salt = Convert.FromBase64String(envelope.SaltBase64);
            byte[] nonce = Convert.FromBase64String(envelope.NonceBase64);
            byte[] tag = Convert.FromBase64String(envelope.TagBase64);
            byte[] ciphertext = Convert.FromBase64String(envelope.CiphertextBase64);
            // The stored salt with the same password reproduces the key that Save derived.
            byte[] key = DeriveKey(password, salt);
            // GCM ciphertext is the same length as the plaintext; the tag is kept apart.
            byte[] plaintext = new byte[ciphertext.Length];
            try
            {
                using var aesGcm = new AesGcm(key, TagBytes);
                // A tag that fails to verify raises CryptographicException. A wrong password and
                // altered file bytes look the same here, and both surface as the wrong-password
                // message. A nonce or tag of the wrong length raises ArgumentException and is
                // reported as an invalid file.
                aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, AssociatedData);
                FilePayload? payload =
                    JsonSerializer.Deserialize<FilePayload>(
                        plaintext,
                        JsonOptions);
                if (payload is null)
                {
                    throw new InvalidDataException(
                        Localization.Translate("SchedulerImportInvalidFile"));
                }

                if (payload.Version != FormatVersion)
                {
                    throw new InvalidDataException(
                        Localization.Translate("SchedulerImportInvalidFile"));
                }

                // ToList runs the mapping inside the try. So a "tasks" or "layers" value of null,
                // which makes Select throw ArgumentNullException, is reported as an invalid file.
                // The InvalidDataException from a task without a request passes through unchanged.
                return payload.Tasks
                    .Select(task => ToDefinition(task, licenseEdition))
                    .ToList();
            }
            finally
            {
                // Runs on success and on failure alike, clearing the key and the decrypted JSON,
                // which holds passwords and layer keys.
                CryptographicOperations.ZeroMemory(key);
                CryptographicOperations.ZeroMemory(plaintext);
            }
        }
        catch (CryptographicException exception)
        {
            throw new InvalidDataException(
                Localization.Translate("SchedulerImportWrongPassword"),
                exception);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException(
                Localization.Translate("SchedulerImportInvalidFile"),
                exception);
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(
                Localization.Translate("SchedulerImportInvalidFile"),
                exception);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                Localization.Translate("SchedulerImportInvalidFile"),
                exception);
        }
    }

    /// <summary>
    /// Writes the envelope that Load reads. The records are built before anything is written, so a
    /// task with generated keys refuses the export and leaves no file behind. The file is written
    /// beside the target and then moved into place.
    /// </summary>
    public static void Save(
        string filePath,
        string password,
        IReadOnlyList<ScheduledContainerTaskDefinition> tasks)
    {
        // The password is checked before any task is converted or any random bytes are drawn.
        ValidatePassword(password);
        FilePayload payload = new()
        {
            Version = FormatVersion,
            CreatedUtc = DateTimeOffset.UtcNow.ToString("O"),
            Tasks = tasks.Select(ToRecord).ToList()
        };

        // A fresh salt and nonce on each save give a new key every time, so saving the same tasks
        // twice produces different files.
        byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        // Empty until Encrypt fills it with the authentication tag.
        byte[] tag = new byte[TagBytes];
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        byte[] ciphertext = new byte[plaintext.Length];
        byte[] key = DeriveKey(password, salt);
        try
        {
            using var aesGcm = new AesGcm(key, TagBytes);
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, AssociatedData);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            // The plaintext holds master passwords and layer keys in the clear, so it is wiped as
            // soon as encryption ends.
            CryptographicOperations.ZeroMemory(plaintext);
        }

        FileEnvelope envelope = new()
        {
            Version = FormatVersion,
            Format = FormatName,
            Kdf = "PBKDF2-SHA512",
            KdfIterations = KdfIterations,
            SaltBase64 = Convert.ToBase64String(salt),
            NonceBase64 = Convert.ToBase64String(nonce),
            TagBase64 = Convert.ToBase64String(tag),
            CiphertextBase64 = Convert.ToBase64String(ciphertext)
        };

        // The random suffix keeps concurrent saves apart. Writing beside the target keeps the temp
        // file on the same volume for the move.
        string tempPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(
                tempPath,
                JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions));
            // Replaces an existing file at the target path, so a reader never sees a half-written
            // file there.
            File.Move(tempPath, filePath, overwrite: true);
        }
        catch
        {
            // Cleanup swallows its own errors, so the original exception is the one rethrown.
            DeleteQuiet(tempPath);
            throw;
        }
    }

    private static TaskRecord ToRecord(ScheduledContainerTaskDefinition task)
    {
        if (task.Request.UseRandomLayerKeys)
        {
            throw new InvalidOperationException(
                Localization.Translate("KeyModeNoScheduler"));
        }

        // Passwords and layer keys are copied as they are and are protected only by the file
        // encryption. DeleteSourceFolderAfterSuccess and LicenseEdition are not exported.
        return new TaskRecord
        {
            Name = task.Name,
            Frequency = task.Frequency,
            StartAt = task.StartAt,
            DeleteSourceContentsAfterSuccess =
                task.DeleteSourceContentsAfterSuccess,
            Request = new TaskRequest
            {
                SourceFolderPath = task.Request.SourceFolderPath,
                OutputContainerPath = task.Request.OutputContainerPath,
                MasterPassword = task.Request.MasterPassword,
                CompressionEnabled = task.Request.CompressionEnabled,
                VerifyAfterCreate = task.Request.VerifyAfterCreate,
                PaddingBytes = task.Request.PaddingBytes,
                SplitPartSizeBytes = task.Request.SplitPartSizeBytes,
                DestructionPassword = task.Request.DestructionPassword,
                Layers = task.Request.Layers.Select(layer =>
                    new LayerRecord
                    {
                        Index = layer.Index,
                        AlgorithmId = layer.AlgorithmId,
                        Key = layer.Key
                    }).ToList()
            }
        };
    }

    private static ScheduledContainerTaskDefinition ToDefinition(
        TaskRecord task,
        LicenseEdition licenseEdition)
    {
        // A task whose "request" is missing or null cannot be rebuilt, so the whole import fails
        // rather than skipping that task.
        if (task.Request is null)
        {
            throw new InvalidDataException(Localization.Translate("SchedulerImportInvalidFile"));
        }

        return new ScheduledContainerTaskDefinition
        {
            Name = task.Name,
            Frequency = task.Frequency,
            StartAt = task.StartAt,
            DeleteSourceContentsAfterSuccess =
                task.DeleteSourceContentsAfterSuccess,
            Request = new CreateContainerRequest
            {
                SourceFolderPath = task.Request.SourceFolderPath,
                OutputContainerPath = task.Request.OutputContainerPath,
                MasterPassword = task.Request.MasterPassword,
                CompressionEnabled = task.Request.CompressionEnabled,
                VerifyAfterCreate = task.Request.VerifyAfterCreate,
                PaddingBytes = task.Request.PaddingBytes,
                SplitPartSizeBytes = task.Request.SplitPartSizeBytes,
                DestructionPassword = task.Request.DestructionPassword,
                DeleteSourceFolderAfterSuccess = false,
                LicenseEdition = licenseEdition,
                Layers = task.Request.Layers
                    .Select(layer => new EncryptionLayerRequest
                    {
                        Index = layer.Index,
                        AlgorithmId = layer.AlgorithmId,
                        Key = layer.Key
                    })
                    .ToList()
            }
        };
    }

    private static void ValidatePassword(string password)
    {
        // Null or empty is refused. A password made only of whitespace is accepted.
        if (string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException(
                Localization.Translate("SchedulerSavePasswordRequired"));
        }
    }

    private static byte[] DeriveKey(string password, byte[] salt)
    {
        // The UTF-8 copy of the password is wiped after derivation, even if Pbkdf2 throws.
        byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
        try
        {
            // Returns a fresh 32-byte array, which the caller is responsible for zeroing.
            return Rfc2898DeriveBytes.Pbkdf2(
                passwordBytes,
                salt,
                KdfIterations,
                HashAlgorithmName.SHA512,
                KeyBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }

    /// <summary>
    /// Best-effort removal: every error, including a missing file or a locked one, is ignored.
    /// </summary>
    private static void DeleteQuiet(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The outer JSON, stored unencrypted. Format and Kdf default to empty strings, so a file that
    /// lacks them fails the header check.
    /// </summary>
    private sealed class FileEnvelope
    {
        public int Version { get; set; }

        public string Format { get; set; } = "";

        public string Kdf { get; set; } = "";

        public int KdfIterations { get; set; }

        public string SaltBase64 { get; set; } = "";

        public string NonceBase64 { get; set; } = "";

        public string TagBase64 { get; set; } = "";

        public string CiphertextBase64 { get; set; } = "";
    }

    /// <summary>
    /// The encrypted inner JSON. Its Version is checked again after decryption.
    /// </summary>
    private sealed class FilePayload
    {
        public int Version { get; set; }

        public string CreatedUtc { get; set; } = "";

        public List<TaskRecord> Tasks { get; set; } = [];
    }

    /// <summary>
    /// Request is nullable so that a missing request is caught in ToDefinition and not
    /// dereferenced.
    /// </summary>
    private sealed class TaskRecord
    {
        public string Name { get; set; } = "";

        public ContainerScheduleFrequency Frequency { get; set; }

        public DateTimeOffset StartAt { get; set; }

        public bool DeleteSourceContentsAfterSuccess { get; set; }

        public TaskRequest? Request { get; set; }
    }

    /// <summary>
    /// Mirrors the request fields that survive an export. DestructionPassword may be null.
    /// </summary>
    private sealed class TaskRequest
    {
        public string SourceFolderPath { get; set; } = "";

        public string OutputContainerPath { get; set; } = "";

        public string MasterPassword { get; set; } = "";

        public bool CompressionEnabled { get; set; }

        public bool VerifyAfterCreate { get; set; }

        public long PaddingBytes { get; set; }

        public long SplitPartSizeBytes { get; set; }

        public string? DestructionPassword { get; set; }

        public List<LayerRecord> Layers { get; set; } = [];
    }

    /// <summary>
    /// One encryption layer: its index, its algorithm identifier and its key, stored as given.
    /// </summary>
    private sealed class LayerRecord
    {
        public int Index { get; set; }

        public string AlgorithmId { get; set; } = "";

        public string Key { get; set; } = "";
    }
}
