/*
 * Defines the catalog of encryption profiles that a container layer can name by id. Each
 * CryptoProfile records its cipher kind, its key, MAC, nonce and tag sizes, and the lowest license
 * edition that may use it. CryptoProfiles builds the fixed list once through the Modern factory,
 * looks profiles up by id and filters them by edition. The scheduler's request validation uses
 * GetById and MinimumEdition to reject unknown or edition-restricted algorithms.
 */
using LockBox.Licensing;
using System.Security.Cryptography;

namespace LockBox;

public sealed class CryptoProfile
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public CryptoProfileKind Kind { get; init; }
    /// <summary>
    /// Sizes are in bytes. AEAD profiles have no MAC key, so their MacKeyBytes is 0.
    /// </summary>
    public int EncryptionKeyBytes { get; init; }
    public int MacKeyBytes { get; init; }
    /// <summary>
    /// Defaults to SHA-512, and every AEAD entry also passes SHA-512 even though it has no MAC key.
    /// </summary>
    public HashAlgorithmName MacHash { get; init; } = HashAlgorithmName.SHA512;
    public int NonceBytes { get; init; }
    public int TagBytes { get; init; }
    /// <summary>
    /// Set to Twofish or Serpent for those CTR kinds and to the given name for the classic kind; it
    /// is null for the AES and ChaCha20 profiles.
    /// </summary>
    public string BlockCipherName { get; init; }
    /// <summary>
    /// Compared with a request's edition: any edition below this value may not use the profile.
    /// </summary>
    public LicenseEdition MinimumEdition { get; init; } = LicenseEdition.Free;

    /// <summary>
    /// The total key bytes a layer needs. For example, 32 + 128 = 160 for the 1024-bit-HMAC CTR
    /// profiles and 32 + 0 = 32 for the AEAD ones.
    /// </summary>
    public int RequiredKeyMaterialBytes => EncryptionKeyBytes + MacKeyBytes;

    /// <summary>
    /// Formatting a profile as text yields its display name.
    /// </summary>
    public override string ToString() => DisplayName;
}

public static class CryptoProfiles
{
    /// <summary>
    /// Fourteen profiles, all built by Modern without a minimum edition, so each one has
    /// MinimumEdition Free. This list order is the order that All and ForEdition return.
    /// </summary>
    private static readonly IReadOnlyList<CryptoProfile> Profiles = [
        // Modern profiles
        Modern("ChaCha20Poly1305-256", "ChaCha20-Poly1305 AEAD · 256-bit", CryptoProfileKind.ChaCha20Poly1305, 32, 0, HashAlgorithmName.SHA512),
        Modern("AesGcm-256", "AES-GCM AEAD · 256-bit", CryptoProfileKind.AesGcm, 32, 0, HashAlgorithmName.SHA512),
        Modern("AesCtrHmacSha512-512-512", "AES-CTR + HMAC-SHA512 · 512-bit HMAC", CryptoProfileKind.ModernAesCtrHmac, 32, 64, HashAlgorithmName.SHA512),
        Modern("AesCtrHmacSha512-1024-512", "AES-CTR + HMAC-SHA512 · 1024-bit HMAC", CryptoProfileKind.ModernAesCtrHmac, 32, 128, HashAlgorithmName.SHA512),
        Modern("AesCtrHmacSha3-512-512", "AES-CTR + HMAC-SHA3-512 · 512-bit HMAC", CryptoProfileKind.ModernAesCtrHmac, 32, 64, HashAlgorithmName.SHA3_512),
        Modern("AesCtrHmacSha3-512-1024", "AES-CTR + HMAC-SHA3-512 · 1024-bit HMAC", CryptoProfileKind.ModernAesCtrHmac, 32, 128, HashAlgorithmName.SHA3_512),
        Modern("TwofishCtrHmacSha512-512-512", "Twofish-CTR + HMAC-SHA512 · 512-bit HMAC", CryptoProfileKind.ModernTwofishCtrHmac, 32, 64, HashAlgorithmName.SHA512),
        Modern("TwofishCtrHmacSha512-1024-512", "Twofish-CTR + HMAC-SHA512 · 1024-bit HMAC", CryptoProfileKind.ModernTwofishCtrHmac, 32, 128, HashAlgorithmName.SHA512),
        Modern("TwofishCtrHmacSha3-512-512", "Twofish-CTR + HMAC-SHA3-512 · 512-bit HMAC", CryptoProfileKind.ModernTwofishCtrHmac, 32, 64, HashAlgorithmName.SHA3_512),
        Modern("TwofishCtrHmacSha3-512-1024", "Twofish-CTR + HMAC-SHA3-512 · 1024-bit HMAC", CryptoProfileKind.ModernTwofishCtrHmac, 32, 128, HashAlgorithmName.SHA3_512),
        Modern("SerpentCtrHmacSha512-512-512", "Serpent-CTR + HMAC-SHA512 · 512-bit HMAC", CryptoProfileKind.ModernSerpentCtrHmac, 32, 64, HashAlgorithmName.SHA512),
        Modern("SerpentCtrHmacSha512-1024-512", "Serpent-CTR + HMAC-SHA512 · 1024-bit HMAC", CryptoProfileKind.ModernSerpentCtrHmac, 32, 128, HashAlgorithmName.SHA512),
        Modern("SerpentCtrHmacSha3-512-512", "Serpent-CTR + HMAC-SHA3-512 · 512-bit HMAC", CryptoProfileKind.ModernSerpentCtrHmac, 32, 64, HashAlgorithmName.SHA3_512),
        Modern("SerpentCtrHmacSha3-512-1024", "Serpent-CTR + HMAC-SHA3-512 · 1024-bit HMAC", CryptoProfileKind.ModernSerpentCtrHmac, 32, 128, HashAlgorithmName.SHA3_512),
    ];

    public static IReadOnlyList<CryptoProfile> All => Profiles;

    /// <summary>
    /// Matches ids case-insensitively, so "aesgcm-256" finds AesGcm-256. An unknown id throws
    /// NotSupportedException with a localized message instead of returning null.
    /// </summary>
    public static CryptoProfile GetById(string id)
        => All.FirstOrDefault(profile => profile.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            ?? throw new NotSupportedException(Localization.Translate("ErrorUnknownEncryptionAlgorithm", id));

    /// <summary>
    /// Keeps the profiles whose minimum edition is at or below the given one, in catalog order;
    /// each call builds a new list.
    /// </summary>
    public static IReadOnlyList<CryptoProfile> ForEdition(LicenseEdition edition)
        => All.Where(profile => edition >= profile.MinimumEdition).ToList();

    /// <summary>
    /// An AEAD profile (no MAC key) takes a 12-byte nonce and a 16-byte tag. The others are CTR with
    /// a 16-byte counter block and an HMAC tag as long as its hash, 64 bytes for SHA-512 and
    /// SHA3-512 whatever the MAC key length; Twofish and Serpent name their block cipher.
    /// </summary>
    private static CryptoProfile Modern(
        string id,
        string displayName,
        CryptoProfileKind kind,
        int encryptionKeyBytes,
        int macKeyBytes,
        HashAlgorithmName macHash,
        LicenseEdition minimumEdition = LicenseEdition.Free)
        => new()
        {
            Id = id,
            DisplayName = displayName,
            Kind = kind,
            EncryptionKeyBytes = encryptionKeyBytes,
            MacKeyBytes = macKeyBytes,
            MacHash = macHash,
            NonceBytes = macKeyBytes == 0 ? 12 : 16,
            TagBytes = macKeyBytes == 0 ? 16 : 64,
            BlockCipherName = kind switch
            {
                CryptoProfileKind.ModernTwofishCtrHmac => "Twofish",
                CryptoProfileKind.ModernSerpentCtrHmac => "Serpent",
                _ => null
            },
            MinimumEdition = minimumEdition
        };

    /// <summary>
    /// Builds the classic block-cipher kind from a named cipher; it takes no minimum edition, so
    /// such profiles stay at Free.
    /// </summary>
    private static CryptoProfile Other(string id, string displayName, string blockCipherName, int encryptionKeyBytes, int macKeyBytes, HashAlgorithmName macHash)
        => new()
        {
            Id = id,
            DisplayName = displayName,
            Kind = CryptoProfileKind.OtherClassic,
            EncryptionKeyBytes = encryptionKeyBytes,
            MacKeyBytes = macKeyBytes,
            MacHash = macHash,
            NonceBytes = 16,
            TagBytes = macKeyBytes,
            BlockCipherName = blockCipherName
        };
}
