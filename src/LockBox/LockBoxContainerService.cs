/*
 * Builds, reads, checks and edits LockBox containers. A container is a magic tag and version, an
 * optional destruction-password verifier, and a password-encrypted JSON metadata block, followed
 * by a payload and optional padding; the payload is an archive encrypted through one or more
 * layers. Reading decrypts the header with the master password and checks that the metadata sizes
 * chain from archive to payload and add up to the file length. It then removes layers from the
 * highest index down, either file by file or through nested read-only streams, and a container
 * split across numbered parts can be read as one stream. Output is staged in temporary files
 * registered with a recovery tracker, and derived keys and plaintext buffers are zeroed after use.
 */
using System.Buffers;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using LockBox.Licensing;
using App.Startup;

namespace LockBox;

public static partial class LockBoxContainerService
{
    /// <summary>
    /// Header version 1 has no destruction-verifier fields and version 2 carries them.
    /// WriteFinalContainer writes 2 only when a verifier exists, and ReadAndParseMetadata accepts
    /// both versions.
    /// </summary>
    private const int LegacyContainerVersion = 1;
    private const int CurrentContainerVersion = 2;
    /// <summary>
    /// Version stamped inside the metadata JSON, which is separate from the header version.
    /// ValidateMetadata accepts this value or CurrentContainerVersion, and it ties the latter to
    /// random-key mode.
    /// </summary>
    private const int MetadataVersion = 1;
    /// <summary>
    /// PBKDF2-SHA512 iteration counts used when deriving keys. A file stores its own counts, and
    /// readers accept only 100,000 to 2,000,000 of them.
    /// </summary>
    private const int LayerKdfIterations = 250_000;
    private const int MetadataKdfIterations = 350_000;
    private const int DestructionKdfIterations = 500_000;
    private const int BufferSize = 1024 * 1024;
    /// <summary>
    /// AEAD layers are read as 4 MiB plaintext chunks, each followed by its own tag, with a nonce
    /// derived from the chunk counter. LoadNextChunk and RequiredCryptoExpansionBytes both depend
    /// on this size, so changing it changes how existing AEAD layers are cut and read.
    /// </summary>
    private const int AeadChunkSize = 4 * 1024 * 1024;
    /// <summary>
    /// Exact sizes of the AES-GCM salt, nonce and tag for the metadata; the reader requires these
    /// lengths in the header. MetadataTagBytes (16) also sizes the CTR counter and keystream blocks
    /// in LayerDecryptStream.
    /// </summary>
    private const int MetadataSaltBytes = 32;
    private const int MetadataNonceBytes = 12;
    private const int MetadataTagBytes = 16;
    /// <summary>
    /// The destruction verifier uses a 32-byte salt and a 64-byte PBKDF2 key for HMAC-SHA512, whose
    /// 64-byte output is the stored tag. The reader bounds the tag length by DestructionKeyBytes.
    /// </summary>
    private const int DestructionSaltBytes = 32;
    private const int DestructionKeyBytes = 64;
    private const int DestructionTagBytes = 64;
    /// <summary>
    /// Size of the throwaway random secret in EncryptWithRandomKey. That method encrypts with the
    /// profile named below, whose tag size RequiredCryptoExpansionBytes also uses.
    /// </summary>
    private const int DestructionRandomPasswordBytes = 128;
    private const string DestructionEncryptionProfileId = "AesGcm-256";
    /// <summary>
    /// Upper bound on the metadata ciphertext length read from a header, so a damaged length field
    /// is refused before more than 16 MiB is allocated for it.
    /// </summary>
    private const int MaxMetadataCipherBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Built once when the type is initialised, by CreateVerificationCrcTable.
    /// </summary>
    private static readonly uint[] VerificationCrcTable = CreateVerificationCrcTable();
    /// <summary>
    /// First four bytes of every container; ReadAndParseMetadata rejects any stream that does not
    /// start with them.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("LBX1");
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching. The same options
    /// serialize and deserialize metadata, so a change here must stay readable against existing
    /// containers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = false };

    /// <summary>
    /// Base for the forward-only, read-only streams below. Seeking, writing, Length and Position
    /// throw NotSupportedException and Flush does nothing, so a subclass implements Read and
    /// overrides Length or Position only where it can.
    /// </summary>
    private abstract class ContainerStreamBase : Stream
    {
        public override bool CanRead => true;
        public override bool CanWrite => false;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    private sealed class MultiPartReadStream : ContainerStreamBase
    {
        /// <summary>
        /// paths and lengths line up by index, and lengths are captured once at construction. index
        /// is the part being read, current is its open handle or null, and position counts the
        /// bytes consumed across all parts.
        /// </summary>
        private readonly IReadOnlyList<string> paths;
        private readonly long[] lengths;
        private int index;
        private FileStream? current;
        private long position;

        public MultiPartReadStream(IReadOnlyList<string> paths)
        {
            this.paths = paths;
            lengths = paths.Select(path => new FileInfo(path).Length).ToArray();
            // Checked sum of the part sizes, so an overflowing total throws OverflowException
            // instead of wrapping.
            Length = lengths.Aggregate(0L, (sum, length) => checked(sum + length));
        }

        public override long Length { get; }

        public override long Position
        {
            get => position;
            set
            {
                if (value < 0 || value > Length)
                    throw new IOException(Localization.Translate("ErrorContainerTruncated"));

                // Setting Position closes the open part and walks the recorded lengths to find the
                // part that holds the offset. Example: parts of 100, 50 and 30 bytes and value 120
                // skip part 0, leaving remainder 20, so part 1 is opened at offset 20. A value of
                // 100 opens part 1 at 0. A value equal to Length (180) leaves index past the last
                // part and opens nothing, so the next Read returns 0.
                current?.Dispose();
                current = null;
                index = 0;
                position = value;
                long remainder = value;
                while (index < paths.Count && remainder >= lengths[index])
                    remainder -= lengths[index++];
                if (index < paths.Count)
                {
                    OpenCurrent();
                    current!.Position = remainder;
                }
            }
        }

        private void OpenCurrent()
        {
            // The part is opened with FileShare.Read, so other readers may share it but writers
            // are refused. A size that differs from the one recorded at construction is reported
            // as a size mismatch.
            current = new FileStream(paths[index], FileMode.Open, FileAccess.Read, FileShare.Read);
            if (current.Length != lengths[index])
                throw new IOException(Localization.Translate("ErrorContainerSizeMismatch"));
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0)
                return 0;
            // Parts are opened lazily and each is read until it returns 0, then the next part is
            // used. A zero read before a part's recorded length is reached is reported as
            // truncation. The loop returns 0 only after the last part is exhausted.
            while (index < paths.Count)
            {
                if (current is null)
                    OpenCurrent();
                int read = current!.Read(buffer, offset, count);
                position += read;
                if (read > 0)
                    return read;
                if (current.Position != lengths[index])
                    throw new EndOfStreamException(Localization.Translate("ErrorContainerTruncated"));
                current.Dispose();
                current = null;
                index++;
            }
            return 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                current?.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Exposes at most remaining bytes of inner and then reports end of stream. If inner ends first
    /// it throws a truncation error instead of returning a short stream. Disposing it also disposes
    /// inner. Example: with remaining 10 and count 4096, inner is asked for at most 10 bytes.
    /// </summary>
    private sealed class LimitedReadStream : ContainerStreamBase
    {
        private Stream inner;
        private long remaining;

        public LimitedReadStream(Stream input, long remaining)
        {
            inner = input;
            this.remaining = remaining;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (remaining == 0 || count == 0)
                return 0;
            int read = inner.Read(buffer, offset, (int)Math.Min(count, remaining));
            if (read == 0)
                throw new EndOfStreamException(Localization.Translate("ErrorContainerTruncated"));
            remaining -= read;
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Passes through the CipherLength minus TagBytes ciphertext bytes of a layer while feeding
    /// them to an HMAC. On the first read after they are used up, it reads the trailing tag,
    /// compares it in fixed time and requires that nothing follows. Bytes are handed on before the
    /// tag is checked, so a caller learns of an integrity failure only by reading to the end.
    /// Example: CipherLength 1,064 with a 64-byte tag yields 1,000 bytes, then checks the next 64.
    /// </summary>
    private sealed class HmacVerifyingStream : ContainerStreamBase
    {
        private Stream input;
        private readonly IncrementalHash mac;
        private readonly int tagBytes;
        private long ciphertextRemaining;
        private bool finalized;

        public HmacVerifyingStream(Stream input, EncryptionLayerMetadata layer, CryptoProfile profile, byte[] key)
        {
            this.input = input;
            ciphertextRemaining = layer.CipherLength - profile.TagBytes;
            tagBytes = profile.TagBytes;
            // A layer must hold at least one ciphertext byte beyond its tag; a zero or negative
            // remainder is treated as damage.
            if (ciphertextRemaining <= 0)
                throw new InvalidDataException(Localization.Translate("ErrorLayerDamaged"));
            mac = IncrementalHash.CreateHMAC(profile.MacHash, key);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0)
                return 0;
            if (ciphertextRemaining > 0)
            {
                int read = input.Read(buffer, offset, (int)Math.Min(count, ciphertextRemaining));
                if (read == 0)
                    throw new EndOfStreamException(Localization.Translate("ErrorLayerDamaged"));
                // The HMAC covers exactly the bytes returned, so it matches the ciphertext only
                // when the caller consumes every byte in order.
                mac.AppendData(buffer, offset, read);
                ciphertextRemaining -= read;
                return read;
            }
            // finalized makes later reads at the end return 0 without reading the tag again.
            // Otherwise GetHashAndReset would produce the HMAC of empty input and the comparison
            // would fail.
            if (finalized)
                return 0;
            byte[] tag = new byte[tagBytes];
            input.ReadExactly(tag);
            if (!CryptographicOperations.FixedTimeEquals(tag, mac.GetHashAndReset()))
                throw new CryptographicException(Localization.Translate("ErrorLayerIntegrityFailed"));
            // After the tag the input must be at its end; any extra byte marks the layer as
            // damaged.
            if (input.ReadByte() != -1)
                throw new InvalidDataException(Localization.Translate("ErrorLayerDamaged"));
            finalized = true;
            return 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                mac.Dispose();
                input.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Removes one encryption layer as a read-only stream over the output of the next-outer stage.
    /// Profiles without a MAC key are AEAD: their input is read in 4 MiB chunks, each followed by a
    /// tag, and each chunk is decrypted whole. MAC profiles wrap input in HmacVerifyingStream, then
    /// either stack a CBC CryptoStream on it or XOR a CTR keystream inside Read. The stream
    /// disposes its input.
    /// </summary>
    private sealed class LayerDecryptStream : ContainerStreamBase
    {
        private readonly Stream _input;
        private readonly EncryptionLayerMetadata _layer;
        private readonly CryptoProfile _profile;
        private readonly CancellationToken _cancellation;
        /// <summary>
        /// _nonceBase is the layer nonce from metadata. AEAD chunk nonces are derived from it and
        /// _chunkCounter, CBC uses it as the IV, and CTR copies it into _counterBlock as the
        /// starting counter.
        /// </summary>
        private readonly byte[] _nonceBase;
        private readonly byte[] _counterBuffer;
        /// <summary>
        /// Associated data built from the profile id and layer index, passed to every AEAD chunk
        /// decryption.
        /// </summary>
        private readonly byte[] _aad;
        /// <summary>
        /// 16-byte counter and keystream blocks for CTR, one block of the 128-bit block ciphers
        /// used here.
        /// </summary>
        private readonly byte[] _counterBlock = new byte[MetadataTagBytes];
        private readonly byte[] _keystreamBlock = new byte[MetadataTagBytes];
        private int _keystreamOffset = MetadataTagBytes;
        /// <summary>
        /// Only one decryption path is set up: _engine for AEAD, _bcBlockCipher for BouncyCastle
        /// CTR, or _aes with _aesTransform for AES CBC or CTR.
        /// </summary>
        private readonly IDisposable? _engine;
        private readonly Aes? _aes;
        private readonly ICryptoTransform? _aesTransform;
        private readonly IBlockCipher? _bcBlockCipher;
        /// <summary>
        /// _plainChunk holds the current decrypted chunk, and _plainOffset and _plainCount mark its
        /// unread part. _plainProcessed counts the plaintext returned so far against the layer's
        /// PlainLength.
        /// </summary>
        private byte[]? _plainChunk;
        private int _plainOffset = 0;
        private int _plainCount = 0;
        private long _chunkCounter;
        private long _plainProcessed;
        private bool _finalized;

        public LayerDecryptStream(Stream input, EncryptionLayerMetadata layer, string password, CancellationToken cancellation)
        {
            _input = input;
            _layer = layer;
            _profile = CryptoProfiles.GetById(layer.AlgorithmId);
            _cancellation = cancellation;
            _nonceBase = Convert.FromBase64String(layer.NonceBase64);
            _counterBuffer = (byte[])_nonceBase.Clone();
            _aad = LockBoxContainerService.BuildLayerAad(_profile.Id, layer.Index);

            // PBKDF2 material is split at EncryptionKeyBytes: the first slice is the cipher key
            // and the rest is the HMAC key.
            byte[] material = LockBoxContainerService.DeriveMasterKeyMaterial(password, Convert.FromBase64String(layer.SaltBase64), layer.KdfIterations, _profile.RequiredKeyMaterialBytes);
            byte[] encryptionKey = material[.._profile.EncryptionKeyBytes];
            byte[] authenticationKey = material[_profile.EncryptionKeyBytes..];

            try
            {
                // A MacKeyBytes of 0 selects the chunked AEAD path. Otherwise input is wrapped
                // first, so the HMAC sees the ciphertext before any decryption layer added below.
                if (_profile.MacKeyBytes == 0)
                {
                    _engine = LockBoxContainerService.CreateAeadEngine(_profile, encryptionKey);
                }
                else
                {
                    _input = new HmacVerifyingStream(input, layer, _profile, authenticationKey);
                    _nonceBase.CopyTo(_counterBlock, 0);
                    if (_profile.BlockCipherName is not null)
                    {
                        // The BouncyCastle cipher is initialised for encryption because CTR turns
                        // encrypted counter blocks into keystream, and the same keystream XOR
                        // decrypts.
                        _bcBlockCipher = LockBoxContainerService.CreateBlockCipher(_profile.BlockCipherName);
                        _bcBlockCipher.Init(true, new KeyParameter(encryptionKey));
                    }
                    else
                    {
                        _aes = Aes.Create();
                        _aes.Key = encryptionKey;
                        // For AES, CBC stacks a PKCS7 decryptor on the verified input. CTR instead
                        // uses an ECB encryptor with no padding, which is handed to ApplyCtr
                        // together with the counter block.
                        _aes.Mode = _profile.Kind == CryptoProfileKind.AesCbcHmac ? CipherMode.CBC : CipherMode.ECB;
                        _aes.Padding = _profile.Kind == CryptoProfileKind.AesCbcHmac ? PaddingMode.PKCS7 : PaddingMode.None;
                        if (_profile.Kind == CryptoProfileKind.AesCbcHmac)
                        {
                            _aes.IV = _nonceBase;
                            _aesTransform = _aes.CreateDecryptor();
                            _input = new CryptoStream(_input, _aesTransform, CryptoStreamMode.Read);
                        }
                        else
                        {
                            _aesTransform = _aes.CreateEncryptor();
                        }
                    }
                }
            }
            catch
            {
                // A failure inside the try disposes whatever was built so far, including the input
                // passed in, before rethrowing.
                Dispose(true);
                throw;
            }
            finally
            {
                // The key copies are wiped whether or not construction succeeded; the cipher
                // objects were already initialised from them.
                CryptographicOperations.ZeroMemory(material);
                CryptographicOperations.ZeroMemory(encryptionKey);
                CryptographicOperations.ZeroMemory(authenticationKey);
            }
        }

        /// <summary>
        /// Reads the next chunk's ciphertext, which is as long as its plaintext, then its tag, and
        /// decrypts it with a nonce from _nonceBase and the incremented chunk counter. Example:
        /// PlainLength 10 MiB gives chunks of 4, 4 and 2 MiB with counters 0, 1 and 2. A wrong tag
        /// makes Decrypt throw. The buffer is allocated once at min(4 MiB, PlainLength), which fits
        /// every chunk.
        /// </summary>
        private void LoadNextChunk()
        {
            _plainCount = (int)Math.Min(AeadChunkSize, _layer.PlainLength - _plainProcessed);
            _plainChunk ??= new byte[(int)Math.Min(AeadChunkSize, _layer.PlainLength)];
            // A rented array may be longer than requested, so only the first _plainCount bytes are
            // used, and the array is cleared on return.
            byte[] rentedCipher = ArrayPool<byte>.Shared.Rent(_plainCount);
            byte[] actualTag = new byte[_profile.TagBytes];
            try
            {
                _input.ReadExactly(rentedCipher, 0, _plainCount);
                _input.ReadExactly(actualTag);
                byte[] chunkNonce = LockBoxContainerService.BuildAeadNonce(_nonceBase, _chunkCounter++);
                var cipherSpan = rentedCipher.AsSpan(0, _plainCount);
                var plainSpan = _plainChunk.AsSpan(0, _plainCount);
                // Any engine other than AesGcm or AesCcm is taken to be ChaCha20Poly1305, matching
                // the three kinds CreateAeadEngine builds.
                switch (_engine)
                {
                    case AesGcm gcm: gcm.Decrypt(chunkNonce, cipherSpan, actualTag, plainSpan, _aad); break;
                    case AesCcm ccm: ccm.Decrypt(chunkNonce, cipherSpan, actualTag, plainSpan, _aad); break;
                    default: ((ChaCha20Poly1305)_engine!).Decrypt(chunkNonce, cipherSpan, actualTag, plainSpan, _aad); break;
                }
                _plainOffset = 0;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(rentedCipher, clearArray: true);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0)
                return 0;

            // HMAC layers are authenticated by the HmacVerifyingStream below; CBC is undone by its
            // CryptoStream and CTR is applied here.
            if (_engine is null)
            {
                // In the HMAC path cancellation is checked once per Read. For CTR the bytes just
                // read are XORed in place, and for CBC they are already plaintext from the
                // CryptoStream.
                _cancellation.ThrowIfCancellationRequested();
                int read = _input.Read(buffer, offset, count);
                if (_profile.Kind != CryptoProfileKind.AesCbcHmac)
                    LockBoxContainerService.ApplyCtr(buffer, offset, read, _counterBlock, _keystreamBlock, ref _keystreamOffset, _aesTransform, _bcBlockCipher);
                return read;
            }

            // A new chunk is loaded only when the current one is used up and plaintext remains.
            // With PlainLength 0 no chunk is ever loaded, and Read goes straight to the end check.
            if (_plainOffset >= _plainCount && _plainProcessed < _layer.PlainLength)
            {
                LoadNextChunk();
            }

            if (_plainOffset < _plainCount)
            {
                int read = Math.Min(count, _plainCount - _plainOffset);
                Buffer.BlockCopy(_plainChunk!, _plainOffset, buffer, offset, read);
                _plainOffset += read;
                _plainProcessed += read;
                return read;
            }

            // Once the last plaintext byte has been returned the input must be at its end; a
            // further byte means the layer holds more than its metadata describes.
            if (!_finalized)
            {
                byte[] finalBuf = new byte[1];
                if (_input.Read(finalBuf, 0, 1) != 0)
                {
                    throw new InvalidDataException(Localization.Translate("ErrorLayerDamaged"));
                }
                _finalized = true;
            }
            return 0;
        }

        /// <summary>
        /// Disposes the input chain and cipher objects, then wipes the plaintext buffer, the nonce
        /// copy and the CTR state.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _input.Dispose();
                _engine?.Dispose();
                _aesTransform?.Dispose();
                _aes?.Dispose();
                if (_plainChunk is not null)
                    CryptographicOperations.ZeroMemory(_plainChunk);
                CryptographicOperations.ZeroMemory(_counterBuffer);
                CryptographicOperations.ZeroMemory(_counterBlock);
                CryptographicOperations.ZeroMemory(_keystreamBlock);
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Parts of the AES-GCM encrypted metadata block, in the order the header stores them.
    /// KdfIterations defaults to MetadataKdfIterations and is written ahead of the verifier and
    /// metadata fields.
    /// </summary>
    private sealed record EncryptedMetadata(
        byte[] Salt,
        byte[] Nonce,
        byte[] Tag,
        byte[] Cipher)
    {
        public int KdfIterations { get; init; } = MetadataKdfIterations;
    }

    /// <summary>
    /// Stored check for the destruction password: iteration count, random salt, and the HMAC-SHA512
    /// tag of a fixed label keyed with the derived key.
    /// </summary>
    private sealed record DestructionVerifier(
        int KdfIterations,
        byte[] Salt,
        byte[] Tag);

    private sealed record DecryptedArchive(
        string ArchivePath,
        ContainerMetadata Metadata);

    /// <summary>
    /// Hard limit on layers, checked both when a container is created and when its metadata is
    /// read; the license policy can set a lower limit.
    /// </summary>
    public const int MaxLayerCount = 20;

    /// <summary>
    /// Pairs the session's current items with a capture of the container's parts, taken on the
    /// thread pool.
    /// </summary>
    public static Task<ContainerEditPlan> CreateBrowserEditPlanAsync(ContainerBrowseSession session, string containerPath)
        => Task.Run(() => new ContainerEditPlan(session.Items, CaptureContainerParts(containerPath)));

    public static Task<ContainerRewriteResult> RewriteContainerAsync(
        RewriteContainerRequest request,
        IProgress<ContainerProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Entries and HasChanges are read on the caller's thread before Task.Run, so later changes
        // to request.Changes do not reach the rewrite. A token that is already cancelled stops the
        // work from starting.
        var entries = request.Changes.SnapshotEntries();
        bool changed = request.Changes.HasChanges;
        return Task.Run(() => RewriteContainerCore(request, entries, changed, progress, cancellationToken), cancellationToken);
    }

    public static void CheckBrowserEditSpace(ContainerEditPlan changes)
    {
        // Sums the file sizes, skipping directories, and requires four times that in the temp
        // folder plus EnsureEnoughDiskSpace's 64 MiB reserve. Both the sum and the product stop at
        // long.MaxValue instead of overflowing. Example: 1 GiB of files needs 4 GiB plus 64 MiB
        // free.
        long targetBytes = changes.Items.Where(item => !item.IsDirectory).Aggregate(0L, (total, item) => AddChecked(total, item.Size));
        EnsureEnoughDiskSpace(Path.GetTempPath(), MultiplyChecked(targetBytes, 4));
    }

    /// <summary>
    /// Compares two item lists by (path, directory flag, size), ignoring their order by sorting
    /// both by path ordinally. A different count, path or size makes them unequal.
    /// </summary>
    private static bool UsesSameItems(IReadOnlyList<ContainerBrowserItem> target, IReadOnlyList<ContainerBrowserItem> current)
        => target.Select(item => (item.EntryPath, item.IsDirectory, item.Size))
            .OrderBy(item => item.EntryPath, StringComparer.Ordinal)
            .SequenceEqual(current.Select(item => (item.EntryPath, item.IsDirectory, item.Size))
                .OrderBy(item => item.EntryPath, StringComparer.Ordinal));

    /// <summary>
    /// Rejects an output path that has no file name, names a folder, or already exists as a
    /// container or split part. It also rejects a path that matches, ignoring case, one of the
    /// current container's parts or an edit's source file. When the target folder exists it is
    /// passed to ContainerFileStamp.EnsureNoLinks.
    /// </summary>
    private static void CheckCreateRewriteOutput(string outputPath, IReadOnlyList<ContainerFileStamp> parts, IReadOnlyList<ContainerEditEntry> entries)
    {
        if (string.IsNullOrWhiteSpace(Path.GetFileName(outputPath))
            || Directory.Exists(outputPath)
            || GetExistingSplitParts(outputPath).Count > 0
            || parts.Any(part => part.Path.Equals(outputPath, StringComparison.OrdinalIgnoreCase))
            || entries.Any(entry => entry.Source?.Path.Equals(outputPath, StringComparison.OrdinalIgnoreCase) == true))
            throw new IOException(Localization.Translate("BrowserEditNewPath"));
        string directory = Path.GetDirectoryName(outputPath)!;
        if (Directory.Exists(directory))
            ContainerFileStamp.EnsureNoLinks(directory);
    }

    /// <summary>
    /// Builds a stream that yields the decrypted archive without temporary files. Metadata is read
    /// with no destruction target, so a matching destruction password triggers nothing here. Keys
    /// must match the layers one to one, with keys[0] belonging to layer 1.
    /// </summary>
    private static Stream CreateDecryptedArchiveStream(IReadOnlyList<string> parts, string password, IReadOnlyList<string> keys, CancellationToken token)
    {
        Stream source = new MultiPartReadStream(parts);
        try
        {
            ContainerMetadataReadResult read = ReadAndParseMetadata(source, password, null, null, token);
            EncryptionLayerMetadata[] layers = read.Metadata.Layers.OrderBy(layer => layer.Index).ToArray();
            if (layers.Length != keys.Count) throw new InvalidDataException(Localization.Translate("ErrorKeysCountMismatch"));
            // The multi-part stream is seeked to just past the header, and only PayloadLength
            // bytes are exposed, so padding never reaches the layers.
            source.Position = read.PayloadOffset;
            source = new LimitedReadStream(source, read.Metadata.PayloadLength);
            // Layer 1 holds the archive as its plaintext, so the highest index is unwrapped first
            // and layer 1 ends up outermost. Example with three layers: payload, then layer 3,
            // layer 2 and layer 1 give the archive bytes.
            for (int index = layers.Length - 1; index >= 0; index--)
                source = new LayerDecryptStream(source, layers[index], keys[index], token);
            return source;
        }
        catch
        {
            // source is the outermost stream built so far, and disposing it reaches every inner
            // stream because each wrapper disposes its input.
            source.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The work runs on the thread pool; the token also reaches the synchronous work, not only
    /// Task.Run.
    /// </summary>
    public static Task<ContainerMetadataReadResult> ReadVerificationMetadataAsync(string containerPath, string masterPassword, CancellationToken cancellationToken = default)
        => Task.Run(() => ReadVerificationMetadata(containerPath, masterPassword, cancellationToken), cancellationToken);
    public static Task<ContainerVerificationResult> VerifyContainerAsync(VerifyContainerRequest request, IProgress<ContainerProgress>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => VerifyContainer(request, progress, cancellationToken), cancellationToken);

    /// <summary>
    /// Precomputes the CRC remainder of each byte value 0 to 255 with eight steps: shift right, and
    /// XOR the constant when the low bit was set. This is the usual bytewise table for a
    /// right-shifting CRC.
    /// </summary>
    private static uint[] CreateVerificationCrcTable()
    {
        uint[] table = new uint[256];
        for (uint index = 0; index < table.Length; index++)
        {
            uint value = index;
            for (int bit = 0; bit < 8; bit++)
                value = (value & 1u) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
            table[index] = value;
        }
        return table;
    }

    public static async Task<IReadOnlyList<string>> StageBrowserItemsForDragAsync(
        ContainerBrowseSession session,
        IReadOnlyCollection<string> entryPaths,
        string stagingRootPath,
        IProgress<ContainerProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => await Task.Run(() => StageBrowserItemsForDrag(session, entryPaths, stagingRootPath, progress, cancellationToken), cancellationToken);

    /// <summary>
    /// Decrypts a container into a temporary archive beside it, extracts the archive into the
    /// output folder, and reports 90% and then 100% progress. The output folder is registered with
    /// the recovery tracker before it is created. Complete is called only after extraction
    /// finishes, and any paths added to temporaryFiles are deleted on every exit.
    /// </summary>
    private static void OpenContainer(OpenContainerRequest request, IProgress<ContainerProgress>? progress, CancellationToken cancellationToken)
    {
        ValidateOpenRequest(request);
        using var recovery = OperationRecoveryService.CreateTracker(RecoverableOperationKind.Open);
        string outputFolder = Path.GetFullPath(request.OutputFolderPath);
        recovery.TrackCreatedDirectory(outputFolder);
        Directory.CreateDirectory(outputFolder);
        // Working files go next to the container; the output folder is the fallback when the path
        // has no directory part.
        string workingFolder = Path.GetDirectoryName(Path.GetFullPath(request.ContainerPath)) ?? outputFolder;
        var temporaryFiles = new List<string>();
        try
        {
            DecryptedArchive decrypted = DecryptContainerToArchive(
                request.ContainerPath,
                request.MasterPassword,
                request.LayerKeysInOriginalOrder,
                workingFolder,
                temporaryFiles,
                false,
                recovery,
                progress,
                cancellationToken);
            progress?.Report(new ContainerProgress(90, Localization.Translate("ProgressExtractingArchive")));
            ExtractArchive(decrypted.ArchivePath, outputFolder, recovery, progress, cancellationToken);
            recovery.Complete();
            progress?.Report(new ContainerProgress(100, Localization.Translate("ProgressContainerOpened")));
        }
        finally
        {
            foreach (string path in temporaryFiles) SafeDelete(path);
        }
    }

    /// <summary>
    /// Checks run in a fixed order, so the first rule that fails chooses the message. The order is
    /// key mode, source folder, output path, master password, layer count against MaxLayerCount and
    /// the license, licensed features, destruction password, per-layer keys and algorithm editions,
    /// size signs, and finally disk space.
    /// </summary>
    private static void ValidateCreateRequest(CreateContainerRequest request)
    {
        // Random-key mode needs a key set id and cannot be combined with a destruction password or
        // with deleting the source folder. A key set id without random-key mode is rejected as
        // well.
        if (request.UseRandomLayerKeys)
        {
            if (request.KeySetId == Guid.Empty)
                throw new InvalidOperationException(Localization.Translate("KeyArchiveMismatch"));
            if (!string.IsNullOrEmpty(request.DestructionPassword))
                throw new InvalidOperationException(Localization.Translate("KeyModeNoDestruction"));
            if (request.DeleteSourceFolderAfterSuccess)
                throw new InvalidOperationException(Localization.Translate("KeyModeDeleteDeferred"));
            foreach (var layer in request.Layers)
                KeyArchiveService.ValidateRandomKey(layer.Key);
        }
        else if (request.KeySetId != Guid.Empty)
        {
            throw new InvalidOperationException(Localization.Translate("KeyArchiveMismatch"));
        }
        ValidateFolderForCreate(request.SourceFolderPath);
        if (string.IsNullOrWhiteSpace(request.OutputContainerPath))
            throw new InvalidOperationException(Localization.Translate("ServiceChooseContainerPath"));
        if (string.IsNullOrWhiteSpace(request.MasterPassword))
            throw new InvalidOperationException(Localization.Translate("ServiceEnterMasterPassword"));
        if (IsPathInsideFolder(request.OutputContainerPath, request.SourceFolderPath))
            throw new InvalidOperationException(Localization.Translate("ServiceContainerInsideSource"));

        if (request.Layers.Count < 1 || request.Layers.Count > MaxLayerCount)
            throw new InvalidOperationException(Localization.Translate("ServiceLayerCountInvalid", MaxLayerCount));
        var policy = LicensePolicies.Get(request.LicenseEdition);
        if (request.Layers.Count > policy.MaxEncryptionLayers)
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionLayerCount", policy.MaxEncryptionLayers, LicenseEditionLabels.EditionName(request.LicenseEdition)));
        if (request.CompressionEnabled && !policy.AllowsCompression)
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionCompression", LicenseEditionLabels.EditionName(request.LicenseEdition)));
        if (request.PaddingBytes > 0 && !policy.AllowsCryptoPadding)
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionPadding", LicenseEditionLabels.EditionName(request.LicenseEdition)));
        if (request.SplitPartSizeBytes > 0 && !policy.AllowsContainerSplitting)
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionContainerSplit", LicenseEditionLabels.EditionName(request.LicenseEdition)));
        if (!string.IsNullOrWhiteSpace(request.DestructionPassword) && !policy.AllowsContainerDestruction)
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionContainerDestruction", LicenseEditionLabels.EditionName(request.LicenseEdition)));
        // The destruction password must differ from the master password, compared ordinally,
        // because reading tests the typed password against the destruction verifier before it
        // decrypts the metadata.
        if (!string.IsNullOrWhiteSpace(request.DestructionPassword)
            && string.Equals(request.MasterPassword, request.DestructionPassword, StringComparison.Ordinal))
            throw new InvalidOperationException(Localization.Translate("ErrorDestructionPasswordMatchesMaster"));

        for (int index = 0; index < request.Layers.Count; index++)
        {
            if (string.IsNullOrWhiteSpace(request.Layers[index].Key))
                throw new InvalidOperationException(Localization.Translate("ServiceEnterKeyIteration", index + 1));
            // Each layer's algorithm must be available to the request's license edition; profiles
            // are compared by their MinimumEdition.
            var profile = CryptoProfiles.GetById(request.Layers[index].AlgorithmId);
            if (request.LicenseEdition < profile.MinimumEdition)
                throw new InvalidOperationException(Localization.Translate("LicenseRestrictionAlgorithm", profile.DisplayName, LicenseEditionLabels.EditionName(request.LicenseEdition)));
        }
        if (request.PaddingBytes < 0)
            throw new InvalidOperationException(Localization.Translate("ServicePaddingNegative"));
        if (request.SplitPartSizeBytes < 0)
            throw new InvalidOperationException(Localization.Translate("ServiceSplitSizeNegative"));

        // Requires the padding plus 128 MiB of headroom at the output location.
        // EnsureEnoughDiskSpace adds its own 64 MiB reserve, so with no padding 192 MiB must be
        // free.
        EnsureEnoughDiskSpace(request.OutputContainerPath, request.PaddingBytes + (128L * 1024 * 1024));
    }

    private static void ValidateOpenRequest(OpenContainerRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ContainerPath) || !File.Exists(request.ContainerPath))
            throw new InvalidOperationException(Localization.Translate("ServiceChooseExistingContainer"));

        if (string.IsNullOrWhiteSpace(request.OutputFolderPath))
            throw new InvalidOperationException(Localization.Translate("ServiceChooseOutputFolder"));

        if (string.IsNullOrWhiteSpace(request.MasterPassword))
            throw new InvalidOperationException(Localization.Translate("ServiceEnterMasterPassword"));
    }

    private static void ValidateBrowseRequest(BrowseContainerRequest request)
    {
        // The license check comes first, so an unlicensed edition is refused before any path is
        // looked at.
        if (!LicensePolicies.Get(request.LicenseEdition).AllowsContainerBrowser)
            throw new InvalidOperationException(Localization.Translate("LicenseRestrictionContainerBrowser", LicenseEditionLabels.EditionName(request.LicenseEdition)));
        if (string.IsNullOrWhiteSpace(request.ContainerPath) || !File.Exists(request.ContainerPath))
            throw new InvalidOperationException(Localization.Translate("ServiceChooseExistingContainer"));

        if (string.IsNullOrWhiteSpace(request.MasterPassword))
            throw new InvalidOperationException(Localization.Translate("ServiceEnterMasterPassword"));
    }

    /// <summary>
    /// Extracts the chosen entries from the session's decrypted archive into a folder under an
    /// Export recovery tracker. The selection is first reduced so that entries under a selected
    /// directory are not listed twice, and the output folder is tracked before it is created.
    /// </summary>
    private static void ExtractSelectedBrowserItems(
        ContainerBrowseSession session,
        IReadOnlyCollection<string> entryPaths,
        string outputFolderPath,
        IProgress<ContainerProgress>? progress,
        CancellationToken cancellationToken)
    {
        ValidateBrowseSession(session);
        if (string.IsNullOrWhiteSpace(outputFolderPath))
            throw new InvalidOperationException(Localization.Translate("ServiceChooseOutputFolder"));

        using var recovery = OperationRecoveryService.CreateTracker(
            RecoverableOperationKind.Export);
        string outputFolder = Path.GetFullPath(outputFolderPath);
        recovery.TrackCreatedDirectory(outputFolder);
        Directory.CreateDirectory(outputFolder);

        using var archive = ZipFile.OpenRead(session.ArchivePath);
        var selectedPaths = ExpandSelectedBrowserPaths(entryPaths, session.Items);
        if (selectedPaths.Count == 0)
            throw new InvalidOperationException(Localization.Translate("ErrorNoBrowserSelection"));

        ExtractPaths(archive, selectedPaths, session.Items, outputFolder, recovery, progress, cancellationToken);
        recovery.Complete();
    }

    /// <summary>
    /// Walks up from targetFolder until it meets an existing folder or rootPath, and registers each
    /// missing level with the tracker. Example: with root C:\out and target C:\out\a\b, where
    /// neither a nor b exists, b and then a are pushed, and enumeration tracks C:\out\a before
    /// C:\out\a\b. The root itself is never tracked.
    /// </summary>
    private static void TrackCreatedFolders(string rootPath, string targetFolder, RecoveryTracker recovery)
    {
        string root = Path.GetFullPath(rootPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string target = Path.GetFullPath(targetFolder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var missing = new Stack<string>();

        while (!Directory.Exists(target) && !target.Equals(root, PathComparison()))
        {
            missing.Push(target);
            string? parent = Path.GetDirectoryName(target);
            if (string.IsNullOrWhiteSpace(parent) || parent.Equals(target, PathComparison()))
                break;
            target = parent;
        }

        // Track shallow-to-deep.
        foreach (string path in missing)
            recovery.TrackCreatedDirectory(path);
    }

    /// <summary>
    /// Paths are compared without regard to case only on Windows; elsewhere the comparison is
    /// ordinal.
    /// </summary>
    private static StringComparison PathComparison() =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Extracts a selection into a staging folder and returns the top-level paths it produced.
    /// Example: selecting "docs/" and "docs/a.txt" returns only the staging folder's docs
    /// directory. Destinations that did not appear on disk are left out of the result.
    /// </summary>
    private static IReadOnlyList<string> StageBrowserItemsForDrag(
        ContainerBrowseSession session,
        IReadOnlyCollection<string> entryPaths,
        string stagingRootPath,
        IProgress<ContainerProgress>? progress,
        CancellationToken cancellationToken)
    {
        ValidateBrowseSession(session);
        if (string.IsNullOrWhiteSpace(stagingRootPath))
            throw new InvalidOperationException(Localization.Translate("ServiceChooseOutputFolder"));

        string stagingRoot = Path.GetFullPath(stagingRootPath);
        Directory.CreateDirectory(stagingRoot);

        var selectedPaths = ExpandSelectedBrowserPaths(entryPaths, session.Items);
        if (selectedPaths.Count == 0)
            throw new InvalidOperationException(Localization.Translate("ErrorNoBrowserSelection"));

        ExtractSelectedBrowserItems(session, selectedPaths, stagingRoot, progress, cancellationToken);

        return selectedPaths
            .Select(path => GetExtractionDestination(stagingRoot, path))
            .Where(path => File.Exists(path) || Directory.Exists(path))
            .ToList();
    }

    private static void ValidateBrowseSession(ContainerBrowseSession? session)
    {
        if (session is null
            || string.IsNullOrWhiteSpace(session.ArchivePath)
            || !File.Exists(session.ArchivePath))
            throw new InvalidOperationException(Localization.Translate("ErrorInvalidBrowserSession"));
    }

    /// <summary>
    /// Normalizes the requested paths, drops empty ones and duplicates, and keeps only paths that
    /// no selected directory already covers. Example: "docs/", "docs/a.txt" and "b.txt" reduce to
    /// "docs/" and "b.txt".
    /// </summary>
    private static List<string> ExpandSelectedBrowserPaths(
        IReadOnlyCollection<string> entryPaths,
        IReadOnlyList<ContainerBrowserItem> items)
    {
        // ToDictionary throws if two items share an EntryPath. Every kept path must be a key,
        // because a kept path is looked up without a check when later candidates are tested.
        var itemMap = items.ToDictionary(item => item.EntryPath, StringComparer.Ordinal);
        // Sorting by length puts a directory before anything inside it, so one pass is enough to
        // drop the children.
        var candidates = entryPaths
            .Select(NormalizeBrowserPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(path => path.Length)
            .ToList();

        var selected = new List<string>();
        foreach (string path in candidates)
        {
            if (selected.Any(parent => itemMap[parent].IsDirectory && IsInsideBrowserPath(path, parent)))
                continue;

            selected.Add(path);
        }

        return selected;
    }

    /// <summary>
    /// An entry is selected when it is listed itself or lies under a selected directory; selected
    /// names that are files never cover other entries.
    /// </summary>
    private static bool IsSelectedPath(string entryPath, IReadOnlySet<string> selected, IReadOnlyDictionary<string, ContainerBrowserItem> itemMap)
    {
        if (selected.Contains(entryPath))
            return true;

        return selected.Any(parent => itemMap[parent].IsDirectory && IsInsideBrowserPath(entryPath, parent));
    }

    /// <summary>
    /// A slash is appended to the parent before the prefix test, so "docs" covers "docs/x" but not
    /// "docs2/x".
    /// </summary>
    private static bool IsInsideBrowserPath(string entryPath, string parentEntryPath)
    {
        string parent = parentEntryPath.EndsWith("/", StringComparison.Ordinal) ? parentEntryPath : parentEntryPath + "/";
        return entryPath.StartsWith(parent, StringComparison.Ordinal);
    }

    /// <summary>
    /// Adds a directory item for every ancestor of the entry through AddDirectoryItem. Example:
    /// "a/b/c.txt" adds "a/" and "a/b/".
    /// </summary>
    private static void AddMissingParentDirectories(Dictionary<string, ContainerBrowserItem> result, string entryPath)
    {
        string[] parts = entryPath.TrimEnd('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The last segment, whether a file or a folder, is never added as a parent.
        int count = parts.Length - 1;
        for (int index = 0; index < count; index++)
        {
            string parent = string.Join('/', parts.Take(index + 1)) + "/";
            AddDirectoryItem(result, parent);
        }
    }

    /// <summary>
    /// Turns backslashes into slashes, strips leading and repeated separators, and keeps a trailing
    /// slash as the directory marker. Example: "\\a\\b\\" becomes "a/b/" and "/" becomes "". Any
    /// "." or ".." segment throws, so a normalized path cannot step out of the extraction root.
    /// </summary>
    private static string NormalizeBrowserPath(string entryPath)
    {
        bool directory = entryPath.EndsWith("/", StringComparison.Ordinal) || entryPath.EndsWith("\\", StringComparison.Ordinal);
        string[] parts = entryPath.Replace('\\', '/').TrimStart('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return "";

        if (parts.Any(part => part is "." or ".."))
            throw new InvalidDataException(Localization.Translate("ErrorUnsafeArchivePath", entryPath));

        return string.Join('/', parts) + (directory ? "/" : "");
    }

    /// <summary>
    /// Returns the containing directory with a trailing slash, or null at the top level. Example:
    /// "a/b/c.txt" gives "a/b/", "a/b/" gives "a/", and "c.txt" gives null.
    /// </summary>
    private static string? GetBrowserParent(string entryPath)
    {
        string trimmed = entryPath.TrimEnd('/');
        int index = trimmed.LastIndexOf('/');
        return index >= 0 ? trimmed[..index] + "/" : null;
    }

    /// <summary>
    /// Last segment without a trailing slash. Example: "a/b/" gives "b" and "c.txt" gives "c.txt".
    /// </summary>
    private static string GetBrowserName(string entryPath)
    {
        string trimmed = entryPath.TrimEnd('/');
        int index = trimmed.LastIndexOf('/');
        return index >= 0 ? trimmed[(index + 1)..] : trimmed;
    }

    /// <summary>
    /// Maps an entry path under outputFolder and throws if the full path lands outside it, using a
    /// case-insensitive prefix test with a trailing separator. Example: "a/b/" under C:\out gives
    /// C:\out\a\b. An empty entry resolves to the root itself, which is allowed.
    /// </summary>
    private static string GetExtractionDestination(string outputFolder, string entryPath)
    {
        string relativePath = entryPath.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar);
        string root = Path.GetFullPath(outputFolder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string destination = Path.GetFullPath(Path.Combine(root, relativePath));
        string rootWithSeparator = root + Path.DirectorySeparatorChar;

        if (!destination.Equals(root, StringComparison.OrdinalIgnoreCase)
            && !destination.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(Localization.Translate("ErrorUnsafeArchivePath", entryPath));
        }

        return destination;
    }

    /// <summary>
    /// Reads and checks only the header and metadata. containerPath is passed as the destruction
    /// target, so a matching destruction password destroys the container. Whatever paths
    /// PrepareContainerForReading adds to parts are deleted afterwards.
    /// </summary>
    private static ContainerMetadataReadResult ReadVerificationMetadata(string containerPath, string masterPassword, CancellationToken cancellationToken)
    {
        var parts = new List<string>();
        try
        {
            return ReadAndParseMetadata(PrepareContainerForReading(containerPath, parts, null, cancellationToken), masterPassword, containerPath, null, cancellationToken);
        }
        finally
        {
            foreach (string part in parts) SafeDelete(part);
        }
    }

    private static ContainerMetadataReadResult ReadAndParseMetadata(
        string containerPath,
        string masterPassword,
        string? destructionTarget,
        IProgress<ContainerProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var stream = new FileStream(containerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return ReadAndParseMetadata(stream, masterPassword, destructionTarget, progress, cancellationToken);
    }

    /// <summary>
    /// Parses the header in write order: magic, version, metadata KDF count, the verifier fields
    /// for version 2, then the four metadata lengths and their bytes. It tests the destruction
    /// password, decrypts the metadata with AES-GCM and validates it against the stream length. The
    /// stream is left open unless destruction is triggered.
    /// </summary>
    private static ContainerMetadataReadResult ReadAndParseMetadata(
        Stream stream,
        string masterPassword,
        string? destructionTarget,
        IProgress<ContainerProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
            byte[] magic = ReadExactly(reader, Magic.Length);
            if (!magic.SequenceEqual(Magic))
                throw new InvalidDataException(Localization.Translate("ErrorNotLockBoxContainer"));

            int version = reader.ReadInt32();
            if (version != LegacyContainerVersion && version != CurrentContainerVersion)
                throw new InvalidDataException(Localization.Translate("ErrorUnsupportedContainerVersion"));

            // The metadata KDF count comes from the file but must lie between 100,000 and
            // 2,000,000.
            int metadataKdfIterations = ReadInt32(reader, minimum: 100_000, maximum: 2_000_000,
                invalidDataMessage: Localization.Translate("ErrorInvalidMetadataKdf"));
            // Only version 2 headers carry verifier fields, placed between the KDF count and the
            // metadata lengths, mirroring WriteFinalContainer.
            DestructionVerifier? destructionVerifier = version == CurrentContainerVersion
                ? ReadDestructionPasswordVerifier(reader)
                : null;
            // Salt, nonce and tag lengths must equal the fixed sizes exactly; only the ciphertext
            // length varies, from 1 to MaxMetadataCipherBytes.
            int saltLength = ReadInt32(reader, MetadataSaltBytes, Localization.Translate("ErrorInvalidMetadataSaltLength"));
            int nonceLength = ReadInt32(reader, MetadataNonceBytes, Localization.Translate("ErrorInvalidMetadataNonceLength"));
            int tagLength = ReadInt32(reader, MetadataTagBytes, Localization.Translate("ErrorInvalidMetadataTagLength"));
            int cipherLength = ReadInt32(reader, minimum: 1, maximum: MaxMetadataCipherBytes,
                invalidDataMessage: Localization.Translate("ErrorInvalidMetadataLength"));
            byte[] salt = ReadExactly(reader, saltLength);
            byte[] nonce = ReadExactly(reader, nonceLength);
            byte[] tag = ReadExactly(reader, tagLength);
            byte[] cipher = ReadExactly(reader, cipherLength);
            // The header ends here, so this offset is where the payload starts, counted in the
            // joined stream when the container is split.
            long payloadOffset = stream.Position;

            // The typed password is first tried as the destruction password. On a match the reader
            // and stream are closed so the files can be destroyed, and an exception is thrown
            // instead of any metadata being returned.
            if (destructionTarget is not null
                && destructionVerifier is not null
                && VerifyDestructionPassword(masterPassword, destructionVerifier))
            {
                reader.Dispose();
                stream.Dispose();
                DestroyContainerFiles(destructionTarget, progress, cancellationToken);
                throw new ContainerDestructionTriggeredException();
            }

            // 32 bytes of PBKDF2 output form the AES-GCM key, and the fixed associated data must
            // match. A wrong password or an altered header fails Decrypt with
            // CryptographicException, which is reported below as unable to decrypt.
            byte[] masterKey = DeriveMasterKeyMaterial(masterPassword, salt, metadataKdfIterations, 32);
            byte[] plainBytes = new byte[cipher.Length];

            try
            {
                using var aes = new AesGcm(masterKey, tagSizeInBytes: MetadataTagBytes);
                aes.Decrypt(nonce, cipher, tag, plainBytes, associatedData: MetadataAad());

                var metadata = JsonSerializer.Deserialize<ContainerMetadata>(plainBytes, JsonOptions)
                    ?? throw new InvalidDataException(Localization.Translate("ErrorCannotReadMetadata"));
                // stream.Length is the whole container, including padding and every split part
                // when the stream joins them.
                ValidateMetadata(metadata, stream.Length, payloadOffset);
                return new ContainerMetadataReadResult
                {
                    Metadata = metadata,
                    PayloadOffset = payloadOffset
                };
            }
            finally
            {
                CryptographicOperations.ZeroMemory(masterKey);
                CryptographicOperations.ZeroMemory(plainBytes);
            }
        }
        catch (CryptographicException ex)
        {
            // Cryptographic failures, including a wrong password, become InvalidDataException, and
            // short reads become truncation errors. Other exception types pass through unchanged.
            throw new InvalidDataException(Localization.Translate("ErrorCannotDecryptMetadata"), ex);
        }
        catch (EndOfStreamException ex)
        {
            throw new InvalidDataException(Localization.Translate("ErrorContainerTruncated"), ex);
        }
    }

    /// <summary>
    /// Checks that the metadata describes the file exactly. Layer 1's PlainLength must equal
    /// ArchiveLength, each later layer's PlainLength must equal the previous CipherLength, and the
    /// last CipherLength must equal PayloadLength. Example: archive 1,000 bytes, layer 1 gives
    /// 1,016 and layer 2 gives 1,032, so the payload is 1,032; with 500 padding and a 120-byte
    /// header the file must be 1,652 bytes.
    /// </summary>
    private static void ValidateMetadata(ContainerMetadata metadata, long actualFileLength, long payloadOffset)
    {
        if (metadata.Version != MetadataVersion && metadata.Version != CurrentContainerVersion)
            throw new InvalidDataException(Localization.Translate("ErrorUnsupportedMetadataVersion"));
        if (metadata.Layers is null)
            throw new InvalidDataException(Localization.Translate("ErrorMetadataCorrupt"));
        // Random-key mode must agree with metadata version 2 and with a non-empty KeySetId. Every
        // layer then carries a valid key fingerprint; without random-key mode none may carry one.
        // A null layer also fails here.
        if (metadata.UsesRandomLayerKeys != (metadata.Version == CurrentContainerVersion)
            || metadata.UsesRandomLayerKeys != (metadata.KeySetId != Guid.Empty)
            || metadata.Layers.Any(layer => layer is null || (metadata.UsesRandomLayerKeys ? !KeyArchiveService.IsFingerprint(layer.KeyFingerprint) : layer.KeyFingerprint is not null)))
            throw new InvalidDataException(Localization.Translate("ErrorMetadataCorrupt"));
        if (metadata.Layers.Count is < 1 or > MaxLayerCount)
            throw new InvalidDataException(Localization.Translate("ErrorInvalidLayerCount"));
        // Indexes must be exactly 1 to N with no gaps or repeats. Example: two layers with indexes
        // 1 and 3, or 1 and 1, are rejected.
        int[] expectedIndexes = Enumerable.Range(1, metadata.Layers.Count).ToArray();
        int[] actualIndexes = metadata.Layers.Select(layer => layer.Index).OrderBy(index => index).ToArray();
        if (!expectedIndexes.SequenceEqual(actualIndexes))
            throw new InvalidDataException(Localization.Translate("ErrorInvalidLayerOrder"));
        if (metadata.PayloadLength < 0 || metadata.PaddingLength < 0 || metadata.SplitPartSizeBytes < 0)
            throw new InvalidDataException(Localization.Translate("ErrorInvalidContainerSizes"));
        if (metadata.ArchiveLength < 0)
            throw new InvalidDataException(Localization.Translate("ErrorInvalidArchiveSize"));

        // The header, payload and padding must fill the file exactly, so any trailing bytes or
        // missing bytes are rejected.
        long expectedFileLength = payloadOffset + metadata.PayloadLength + metadata.PaddingLength;
        if (actualFileLength != expectedFileLength)
            throw new InvalidDataException(Localization.Translate("ErrorContainerSizeMismatch"));

        var layersByProcessingOrder = metadata.Layers
            .OrderBy(layer => layer.Index)
            .ToList();
        for (int index = 0; index < layersByProcessingOrder.Count; index++)
        {
            var layer = layersByProcessingOrder[index];
            if (string.IsNullOrWhiteSpace(layer.AlgorithmId)
                || string.IsNullOrWhiteSpace(layer.SaltBase64)
                || string.IsNullOrWhiteSpace(layer.NonceBase64))
                throw new InvalidDataException(Localization.Translate("ErrorLayerMetadataCorrupt"));
            var profile = CryptoProfiles.GetById(layer.AlgorithmId);
            try
            {
                // Salt and nonce must decode as Base64 to 32 bytes and to the profile's nonce
                // size; a decoding failure is reported as invalid parameters as well.
                if (Convert.FromBase64String(layer.SaltBase64).Length != MetadataSaltBytes
                    || Convert.FromBase64String(layer.NonceBase64).Length != profile.NonceBytes)
                    throw new InvalidDataException(Localization.Translate("ErrorInvalidLayerParameters"));
            }
            catch (FormatException ex)
            {
                throw new InvalidDataException(Localization.Translate("ErrorInvalidLayerParameters"), ex);
            }
            if (layer.Index < 1 || layer.Index > metadata.Layers.Count)
                throw new InvalidDataException(Localization.Translate("ErrorInvalidLayerIndex"));
            if (layer.PlainLength < 0 || layer.CipherLength < 0)
                throw new InvalidDataException(Localization.Translate("ErrorInvalidLayerSize"));
            if (layer.KdfIterations is < 100_000 or > 2_000_000)
                throw new InvalidDataException(Localization.Translate("ErrorInvalidLayerKdf"));
            // The first layer encrypts the archive, and every later one encrypts the previous
            // layer's ciphertext.
            long expectedPlainLength = index == 0
                ? metadata.ArchiveLength
                : layersByProcessingOrder[index - 1].CipherLength;
            if (layer.PlainLength != expectedPlainLength)
                throw new InvalidDataException(Localization.Translate("ErrorLayerSizesInconsistent"));
        }
        if (layersByProcessingOrder[^1].CipherLength != metadata.PayloadLength)
            throw new InvalidDataException(Localization.Translate("ErrorPayloadSizeMismatch"));
    }

    private static EncryptedMetadata EncryptMetadata(ContainerMetadata metadata, string password)
        => EncryptMetadata(metadata, password, MetadataKdfIterations);

    /// <summary>
    /// Each call draws a fresh random salt and nonce, so every save gets a new key and nonce. The
    /// AES-GCM ciphertext is as long as the JSON, with a separate 16-byte tag, and the plaintext
    /// JSON is wiped after encrypting.
    /// </summary>
    private static EncryptedMetadata EncryptMetadata(ContainerMetadata metadata, string password, int metadataKdfIterations)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(MetadataSaltBytes);
        byte[] nonce = RandomNumberGenerator.GetBytes(MetadataNonceBytes);
        byte[] masterKey = DeriveMasterKeyMaterial(password, salt, metadataKdfIterations, 32);
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(metadata, JsonOptions);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[MetadataTagBytes];

        try
        {
            using var aes = new AesGcm(masterKey, tagSizeInBytes: MetadataTagBytes);
            aes.Encrypt(nonce, plain, cipher, tag, associatedData: MetadataAad());
            return new EncryptedMetadata(salt, nonce, tag, cipher)
            {
                KdfIterations = metadataKdfIterations
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(masterKey);
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Returns null for an empty or whitespace password, which makes WriteFinalContainer write a
    /// version 1 header. Otherwise it keeps a random salt, the iteration count and an HMAC-SHA512
    /// of a fixed label keyed with the derived key; the password is not stored.
    /// </summary>
    private static DestructionVerifier? CreateDestructionPasswordVerifier(string destructionPassword)
    {
        if (string.IsNullOrWhiteSpace(destructionPassword))
            return null;

        byte[] salt = RandomNumberGenerator.GetBytes(DestructionSaltBytes);
        byte[] key = DeriveMasterKeyMaterial(destructionPassword, salt, DestructionKdfIterations, DestructionKeyBytes);
        try
        {
            using var mac = new HMACSHA512(key);
            byte[] tag = mac.ComputeHash(DestructionVerifierAad());
            return new DestructionVerifier(DestructionKdfIterations, salt, tag);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Fields come in order: iterations, salt length and tag length, then the salt and tag bytes.
    /// All three values zero means there is no verifier and no bytes follow. Any other combination
    /// must have the exact sizes and an iteration count in range.
    /// </summary>
    private static DestructionVerifier? ReadDestructionPasswordVerifier(BinaryReader reader)
    {
        int kdfIterations = reader.ReadInt32();
        int saltLength = ReadInt32(reader, 0, DestructionSaltBytes, Localization.Translate("ErrorInvalidDestructionVerifier"));
        int tagLength = ReadInt32(reader, 0, DestructionKeyBytes, Localization.Translate("ErrorInvalidDestructionVerifier"));
        if (kdfIterations == 0 && saltLength == 0 && tagLength == 0)
            return null;
        if (kdfIterations is < 100_000 or > 2_000_000
            || saltLength != DestructionSaltBytes
            || tagLength != DestructionKeyBytes)
            throw new InvalidDataException(Localization.Translate("ErrorInvalidDestructionVerifier"));
        byte[] salt = ReadExactly(reader, saltLength);
        byte[] tag = ReadExactly(reader, tagLength);
        return new DestructionVerifier(kdfIterations, salt, tag);
    }

    /// <summary>
    /// Derives the key from the candidate with the stored salt and count, recomputes the HMAC of
    /// the same label, and compares in fixed time. A blank candidate never matches.
    /// </summary>
    private static bool VerifyDestructionPassword(string destructionPassword, DestructionVerifier verifier)
    {
        if (string.IsNullOrWhiteSpace(destructionPassword))
            return false;

        byte[] key = DeriveMasterKeyMaterial(
            destructionPassword,
            verifier.Salt,
            verifier.KdfIterations,
            DestructionKeyBytes);
        try
        {
            using var mac = new HMACSHA512(key);
            byte[] candidate = mac.ComputeHash(DestructionVerifierAad());
            return CryptographicOperations.FixedTimeEquals(candidate, verifier.Tag);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Removes one layer file to file. The input size must equal CipherLength. AEAD kinds go to
    /// DecryptAead, while the HMAC kinds first check the tag over the whole file and then decrypt
    /// only the CipherLength minus TagBytes data bytes. The output must come out at exactly
    /// PlainLength, or a CryptographicException is thrown.
    /// </summary>
    private static void DecryptLayer(
        string inputPath,
        string outputPath,
        string password,
        EncryptionLayerMetadata layer,
        CryptoProfile profile,
        Action<long> processedBytes,
        CancellationToken cancellationToken)
    {
        if (new FileInfo(inputPath).Length != layer.CipherLength)
            throw new InvalidDataException(Localization.Translate("ErrorLayerSizeMismatch", layer.Index));

        byte[] salt = Convert.FromBase64String(layer.SaltBase64);
        byte[] nonce = Convert.FromBase64String(layer.NonceBase64);
        byte[] material = DeriveMasterKeyMaterial(password, salt, layer.KdfIterations, profile.RequiredKeyMaterialBytes);
        byte[] encryptionKey = material[..profile.EncryptionKeyBytes];
        // Profiles without a MAC key get an empty integrity key, so the zeroing in finally is
        // harmless for them.
        byte[] integrityKey = profile.MacKeyBytes > 0 ? material[profile.EncryptionKeyBytes..] : [];
        try
        {
            switch (profile.Kind)
            {
                case CryptoProfileKind.Gcm:
                case CryptoProfileKind.Ccm:
                case CryptoProfileKind.ChaCha20Poly1305:
                    DecryptAead(inputPath, outputPath, encryptionKey, nonce, profile, layer, processedBytes, cancellationToken);
                    break;
                case CryptoProfileKind.AesCbcHmac:
                    DecryptAuthenticated(inputPath, layer.CipherLength, integrityKey, profile.MacHash, cancellationToken);
                    DecryptCbc(inputPath, outputPath, encryptionKey, nonce, layer.CipherLength - profile.TagBytes, processedBytes, cancellationToken);
                    break;
                case CryptoProfileKind.AesCtrHmac:
                    DecryptAuthenticated(inputPath, layer.CipherLength, integrityKey, profile.MacHash, cancellationToken);
                    DecryptCtr(inputPath, outputPath, encryptionKey, nonce, profile.Kind, legacyCounterUpdate: false, processedBytes,
                        cancellationToken, layer.CipherLength - profile.TagBytes);
                    break;
                case CryptoProfileKind.BlockCipherCtrHmac:
                case CryptoProfileKind.TwofishCtrHmac:
                case CryptoProfileKind.SerpentCtrHmac:
                    DecryptAuthenticated(inputPath, layer.CipherLength, integrityKey, profile.MacHash, cancellationToken);
                    DecryptBlockCipherCtr(inputPath, outputPath, encryptionKey, nonce, profile, processedBytes, cancellationToken,
                        layer.CipherLength - profile.TagBytes);
                    break;
                default:
                    throw new NotSupportedException(Localization.Translate("ErrorUnsupportedEncryptionProfile", profile.Kind));
            }

            if (new FileInfo(outputPath).Length != layer.PlainLength)
                throw new CryptographicException(Localization.Translate("ErrorLayerDecryptWrongSize", layer.Index));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(material);
            CryptographicOperations.ZeroMemory(encryptionKey);
            CryptographicOperations.ZeroMemory(integrityKey);
        }
    }

    /// <summary>
    /// Creates the AEAD cipher for a profile kind, throwing PlatformNotSupportedException when the
    /// platform lacks it. Only GCM takes the profile's tag size here; the CCM and ChaCha20-Poly1305
    /// objects are created with the key alone.
    /// </summary>
    private static IDisposable CreateAeadEngine(CryptoProfile profile, byte[] key)
    {
        if (profile.Kind == CryptoProfileKind.Gcm)
        {
            if (!AesGcm.IsSupported)
                throw new PlatformNotSupportedException(Localization.Translate("ErrorAesGcmUnsupported"));
            return new AesGcm(key, profile.TagBytes);
        }
        if (profile.Kind == CryptoProfileKind.Ccm)
        {
            if (!AesCcm.IsSupported)
                throw new PlatformNotSupportedException(Localization.Translate("ErrorUnsupportedEncryptionProfile", profile.DisplayName));
            return new AesCcm(key);
        }
        if (profile.Kind == CryptoProfileKind.ChaCha20Poly1305)
        {
            if (!ChaCha20Poly1305.IsSupported)
                throw new PlatformNotSupportedException(Localization.Translate("ErrorChaChaUnsupported"));
            return new ChaCha20Poly1305(key);
        }
        throw new NotSupportedException(Localization.Translate("ErrorUnsupportedEncryptionProfile", profile.Kind));
    }

    /// <summary>
    /// CreateNew fails if the output already exists. FlushFinalBlock writes the last padded block,
    /// so PKCS7 output is rounded up to the next multiple of 16: 100 bytes give 112, and exactly 96
    /// bytes also give 112.
    /// </summary>
    private static void EncryptCbc(
        string inputPath,
        string outputPath,
        byte[] key,
        byte[] iv,
        Action<long> processedBytes,
        CancellationToken cancellationToken)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var input = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write);
        CopyWithProgress(input, crypto, processedBytes, cancellationToken);
        crypto.FlushFinalBlock();
    }

    /// <summary>
    /// Maps a profile's block cipher name to its BouncyCastle engine; any other name throws
    /// NotSupportedException.
    /// </summary>
    private static IBlockCipher CreateBlockCipher(string name) => name switch
    {
        "Serpent" => new SerpentEngine(),
        "Twofish" => new TwofishEngine(),
        "Camellia" => new CamelliaEngine(),
        "ARIA" => new AriaEngine(),
        _ => throw new NotSupportedException(Localization.Translate("ErrorUnsupportedEncryptionProfile", name)),
    };

    /// <summary>
    /// XORs length bytes from offset in input into the same positions of output, while the
    /// keystream is always read from index 0.
    /// </summary>
    private static void BlockCtr(byte[] input, byte[] output, int offset, int length, byte[] keystream)
    {
        for (int index = 0; index < length; index++)
            output[offset + index] = (byte)(input[offset + index] ^ keystream[index]);
    }

    /// <summary>
    /// Adds one to a big-endian counter and carries through bytes that wrap. Example: 00 FF becomes
    /// 01 00, and all FF wraps to all zero.
    /// </summary>
    private static void IncrementBigEndian(byte[] bytes)
    {
        for (int index = bytes.Length - 1; index >= 0; index--)
        {
            unchecked { bytes[index]++; }
            if (bytes[index] != 0) break;
        }
    }

    /// <summary>
    /// LimitedReadStream stops the decryptor at cipherLength, so the trailing HMAC tag is never fed
    /// to it. PKCS7 padding is removed on the final block, and a bad padding block throws.
    /// </summary>
    private static void DecryptCbc(
        string inputPath,
        string outputPath,
        byte[] key,
        byte[] iv,
        long cipherLength,
        Action<long> processedBytes,
        CancellationToken cancellationToken)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var input = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var limited = new LimitedReadStream(input, cipherLength);
        using var crypto = new CryptoStream(limited, aes.CreateDecryptor(), CryptoStreamMode.Read);
        using var output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        CopyWithProgress(crypto, output, processedBytes, cancellationToken);
    }

    /// <summary>
    /// Takes the file length first, computes the MAC over that many bytes and appends the tag, so
    /// the file grows by the hash length. DecryptAuthenticated expects the tag in exactly those
    /// last bytes.
    /// </summary>
    private static void EncryptAuthenticated(string path, byte[] key, HashAlgorithmName hash, CancellationToken cancellationToken)
    {
        long startPosition = new FileInfo(path).Length;
        byte[] tag = ComputeLayerMac(path, startPosition, key, hash, cancellationToken);
        using var output = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None);
        output.Write(tag);
    }

    /// <summary>
    /// The file must be longer than one tag. The MAC is computed over everything before the tag and
    /// compared in fixed time with the stored bytes.
    /// </summary>
    private static void DecryptAuthenticated(string path, long cipherLength, byte[] key, HashAlgorithmName hash, CancellationToken cancellationToken)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        int tagLength = HashLength(hash);
        if (cipherLength <= tagLength)
            throw new InvalidDataException(Localization.Translate("ErrorLayerDamaged"));
        long dataLength = cipherLength - tagLength;
        byte[] expected = ComputeLayerMac(path, dataLength, key, hash, cancellationToken);
        input.Position = dataLength;
        byte[] actual = new byte[tagLength];
        ReadAll(input, actual);
        if (!CryptographicOperations.FixedTimeEquals(expected, actual))
            throw new CryptographicException(Localization.Translate("ErrorLayerIntegrityFailed"));
    }

    /// <summary>
    /// Six int fields are always written: version, metadata KDF and the four metadata lengths. A
    /// verifier adds three more ints plus its salt and tag.
    /// </summary>
    private static long CalculateLayeredFileLength(EncryptedMetadata encryptedMetadata, DestructionVerifier? destructionVerifier)
    {
        // With the fixed metadata sizes and no verifier this is 4 + 24 + 32 + 12 + 16 + cipher, so
        // 88 bytes plus the ciphertext. A verifier of 32 and 64 bytes adds 108 more.
        int length = Magic.Length + 4 + 4 + 4 + 4 + 4 + 4
            + encryptedMetadata.Salt.Length + encryptedMetadata.Nonce.Length + encryptedMetadata.Tag.Length + encryptedMetadata.Cipher.Length;
        if (destructionVerifier is null)
            return length;
        return length
            + 4 + 4 + 4
            + destructionVerifier.Salt.Length
            + destructionVerifier.Tag.Length;
    }

    /// <summary>
    /// Writes the container to a .tmp sibling and then moves it into place. The layout is magic,
    /// version, metadata KDF count, optional verifier, metadata lengths and bytes, payload, then
    /// padding. Progress runs from 82% to 92% while the payload is copied.
    /// </summary>
    private static void WriteFinalContainer(
        string outputPath,
        EncryptedMetadata encryptedMetadata,
        DestructionVerifier? destructionVerifier,
        string payloadPath,
        long paddingBytes,
        RecoveryTracker recovery,
        IProgress<ContainerProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Any leftover .tmp is removed first because the file is opened with CreateNew. It is also
        // removed in finally; after a successful move it no longer exists.
        string temporaryPath = outputPath + ".tmp";
        SafeDelete(temporaryPath);
        recovery.TrackCreatedFile(temporaryPath);

        try
        {
            using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
            {
                writer.Write(Magic);
                writer.Write(destructionVerifier is null
                    ? LegacyContainerVersion
                    : CurrentContainerVersion);
                writer.Write(encryptedMetadata.KdfIterations);
                if (destructionVerifier is not null)
                {
                    writer.Write(destructionVerifier.KdfIterations);
                    writer.Write(destructionVerifier.Salt.Length);
                    writer.Write(destructionVerifier.Tag.Length);
                    writer.Write(destructionVerifier.Salt);
                    writer.Write(destructionVerifier.Tag);
                }
                writer.Write(encryptedMetadata.Salt.Length);
                writer.Write(encryptedMetadata.Nonce.Length);
                writer.Write(encryptedMetadata.Tag.Length);
                writer.Write(encryptedMetadata.Cipher.Length);
                writer.Write(encryptedMetadata.Salt);
                writer.Write(encryptedMetadata.Nonce);
                writer.Write(encryptedMetadata.Tag);
                writer.Write(encryptedMetadata.Cipher);
                writer.Flush();

                using var payload = new FileStream(payloadPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                long payloadLength = payload.Length;
                long payloadProcessed = 0;
                CopyWithProgress(payload, output, bytes =>
                {
                    payloadProcessed += bytes;
                    double percent = 82 + 10.0 * payloadProcessed / Math.Max(1, payloadLength);
                    progress?.Report(new ContainerProgress(percent, Localization.Translate("ProgressWritingPayload")));
                }, cancellationToken);
                AppendCryptoPadding(output, paddingBytes, progress, cancellationToken);
            }

            // The existing output and its split parts go to recovery.PrepareReplacement before the
            // move, since File.Move without an overwrite flag fails while outputPath still exists.
            foreach (string existingPart in GetExistingSplitParts(outputPath))
                recovery.PrepareReplacement(existingPart);
            recovery.TrackCreatedFile(outputPath);
            File.Move(temporaryPath, outputPath);
        }
        finally
        {
            SafeDelete(temporaryPath);
        }
    }

    /// <summary>
    /// Finds the container and its numbered parts. For "box.lbx" it returns "box.lbx", "box.lbx1"
    /// and "box.lbx12", but not "box.lbx.tmp", "box.lbx0" or "box.lbx-1", because NumberStyles.None
    /// allows digits only and zero is skipped.
    /// </summary>
    private static IReadOnlyList<string> GetExistingSplitParts(string outputPath)
    {
        string fullPath = Path.GetFullPath(outputPath);
        var parts = new List<string>();
        if (File.Exists(fullPath))
            parts.Add(fullPath);

        string? directory = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return parts;

        string fileName = Path.GetFileName(fullPath);
        foreach (string path in Directory.EnumerateFiles(directory, fileName + "*"))
        {
            string partName = Path.GetFileName(path);
            if (partName.Length <= fileName.Length
                || !partName.StartsWith(fileName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!int.TryParse(
                    partName.AsSpan(fileName.Length),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int partNumber)
                || partNumber <= 0)
            {
                continue;
            }

            parts.Add(path);
        }

        return parts;
    }

    /// <summary>
    /// Part 0 is the base path; later parts append the number. Example: "box.lbx" and 2 give
    /// "box.lbx2".
    /// </summary>
    private static string GetSplitPartPath(string outputPath, int partNumber)
    {
        return partNumber == 0
            ? outputPath
            : outputPath + partNumber.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Encrypts with a key derived from a 128-byte random secret that is never stored. Once the
    /// secret, salt, nonce and key are zeroed, none of the values kept here can decrypt the output.
    /// </summary>
    private static void EncryptWithRandomKey(
        string inputPath,
        string outputPath,
        Action<long> processedBytes,
        CancellationToken cancellationToken)
    {
        var profile = CryptoProfiles.GetById(DestructionEncryptionProfileId);
        byte[] secret = RandomNumberGenerator.GetBytes(DestructionRandomPasswordBytes);
        byte[] salt = RandomNumberGenerator.GetBytes(DestructionSaltBytes);
        byte[] nonce = RandomNumberGenerator.GetBytes(profile.NonceBytes);
        byte[]? key = null;
        try
        {
            key = Rfc2898DeriveBytes.Pbkdf2(secret, salt, DestructionKdfIterations, HashAlgorithmName.SHA512, profile.EncryptionKeyBytes);
            EncryptAead(inputPath, outputPath, key, nonce, profile, 1, processedBytes, cancellationToken);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(nonce);
            if (key is not null) CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Copies the payload bytes out of the container into their own file, with progress from 4% to
    /// 8%. The position is set before the copy starts, and LimitedReadStream stops at payloadLength
    /// so padding is not copied.
    /// </summary>
    private static void ExtractPayload(
        string containerPath,
        string outputPath,
        long payloadOffset,
        long payloadLength,
        IProgress<ContainerProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var input = new FileStream(containerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var limitedInput = new LimitedReadStream(input, payloadLength);
        using var output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        input.Position = payloadOffset;
        long processed = 0;
        CopyWithProgress(limitedInput, output, bytes =>
        {
            processed += bytes;
            progress?.Report(new ContainerProgress(4 + 4.0 * processed / Math.Max(1, payloadLength), Localization.Translate("ProgressReadingPayload")));
        }, cancellationToken);
    }

    /// <summary>
    /// Returns a callback that adds up the processed bytes and reports basePercent + spanPercent ×
    /// processed / totalBytes. Example: base 10, span 20 and total 1,000 report 20% after 500
    /// bytes. Math.Max keeps a zero total from dividing by zero.
    /// </summary>
    private static Action<long> CreateProgressReporter(
        IProgress<ContainerProgress>? progress,
        double basePercent,
        double spanPercent,
        long totalBytes,
        string message)
    {
        long processed = 0;
        return bytes =>
        {
            processed += bytes;
            double percent = basePercent + spanPercent * processed / Math.Max(1, totalBytes);
            progress?.Report(new ContainerProgress(
                percent,
                message));
        };
    }

    /// <summary>
    /// PBKDF2 with HMAC-SHA512 over the UTF-8 password bytes, which are wiped once the derivation
    /// is done.
    /// </summary>
    private static byte[] DeriveMasterKeyMaterial(string password, byte[] salt, int iterations, int length)
    {
        byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
        try
        {
            return Rfc2898DeriveBytes.Pbkdf2(passwordBytes, salt, iterations, HashAlgorithmName.SHA512, length);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }

    /// <summary>
    /// XORs the counter, big-endian, into the last eight nonce bytes. Example: counter 1 flips the
    /// last bit, and 256 flips the low bit of the second-to-last byte, so each chunk gets a
    /// distinct nonce.
    /// </summary>
    private static byte[] BuildAeadNonce(byte[] nonceBase, long counter)
    {
        byte[] nonce = nonceBase.ToArray();
        for (int index = 0; index < 8; index++)
            nonce[nonce.Length - 1 - index] ^= (byte)(counter >> (index * 8));
        return nonce;
    }

    /// <summary>
    /// Fixed associated-data labels, returned as new arrays on each call. Changing either label
    /// makes existing metadata or verifiers fail to check.
    /// </summary>
    private static byte[] MetadataAad() => Encoding.ASCII.GetBytes("LockBox.Metadata.v1");

    private static byte[] DestructionVerifierAad() => Encoding.ASCII.GetBytes("LockBox.ContainerDestruction.v1");

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_', and falls back to
    /// "LockBoxData" when the result is empty or whitespace.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string sanitized = new string(name.Select(ch => Array.IndexOf(invalid, ch) >= 0 ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "LockBoxData" : sanitized;
    }

    /// <summary>
    /// 32 random bytes encoded as Base64, a 44-character string; the raw bytes are wiped
    /// afterwards.
    /// </summary>
    public static string GenerateKey()
    {
        byte[] bytes = RandomNumberGenerator.GetBytes(32);
        try
        {
            return Convert.ToBase64String(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Non-positive values give 0. Gigabytes multiply by 2^30 and any other unit by 2^20, and the
    /// fraction is truncated. Example: 1.5 GB gives 1,610,612,736, while a product too large for a
    /// long gives long.MaxValue.
    /// </summary>
    public static long ToBytes(decimal value, SizeUnit unit)
    {
        if (value <= 0)
            return 0;

        decimal multiplier = unit == SizeUnit.Gigabytes
            ? 1024m * 1024m * 1024m
            : 1024m * 1024m;

        decimal result = value * multiplier;
        return result > long.MaxValue ? long.MaxValue : decimal.ToInt64(decimal.Truncate(result));
    }

    /// <summary>
    /// The folder must exist and contain at least one file or subfolder.
    /// </summary>
    public static void ValidateFolderForCreate(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            throw new InvalidOperationException(Localization.Translate("ServiceChooseExistingFolder"));

        if (!Directory.EnumerateFileSystemEntries(folderPath).Any())
            throw new InvalidOperationException(Localization.Translate("ServiceFolderEmpty"));
    }

    /// <summary>
    /// Requires extraBytes plus a 64 MiB reserve on the drive holding outputPath. Zero or negative
    /// requests, and paths without a root, are not checked at all.
    /// </summary>
    private static void EnsureEnoughDiskSpace(string outputPath, long extraBytes)
    {
        if (extraBytes <= 0)
            return;

        string outputDirectory = Path.GetFullPath(outputPath);
        string? rootPath = Path.GetPathRoot(outputDirectory);
        if (string.IsNullOrWhiteSpace(rootPath))
            return;

        var drive = new DriveInfo(rootPath);
        long availableSpaceBefore = GetAvailableSpace(outputDirectory, drive);
        long safetyReserveBytes = 64L * 1024 * 1024;
        long requiredFreeSpace = AddChecked(extraBytes, safetyReserveBytes);

        if (availableSpaceBefore < requiredFreeSpace)
        {
            throw new IOException(Localization.Translate(
                "ErrorNotEnoughDiskSpace",
                drive.Name,
                FormatBytes(requiredFreeSpace),
                FormatBytes(availableSpaceBefore)));
        }
    }

    private static long GetAvailableSpace(string outputDirectory, DriveInfo fallbackDrive)
    {
        return fallbackDrive.AvailableFreeSpace;
    }

    /// <summary>
    /// Saturating multiply and add: a result that would overflow becomes long.MaxValue, so size
    /// checks demand the maximum instead of wrapping to small or negative values.
    /// </summary>
    private static long MultiplyChecked(long value, long multiplier)
    {
        try
        {
            return checked(value * multiplier);
        }
        catch (OverflowException)
        {
            return long.MaxValue;
        }
    }

    private static long AddChecked(long left, long right)
    {
        try
        {
            return checked(left + right);
        }
        catch (OverflowException)
        {
            return long.MaxValue;
        }
    }

    /// <summary>
    /// Plaintext plus one tag per 4 MiB AEAD chunk of the profile used by EncryptWithRandomKey.
    /// Example: exactly 4 MiB needs one tag and 9 MiB needs three. The count is capped and the sum
    /// saturates at long.MaxValue.
    /// </summary>
    private static long RequiredCryptoExpansionBytes(long plainLength)
    {
        if (plainLength <= 0) return 0;
        var profile = CryptoProfiles.GetById(DestructionEncryptionProfileId);
        long chunks = (plainLength - 1) / AeadChunkSize + 1;
        long tags = chunks > long.MaxValue / profile.TagBytes ? long.MaxValue : chunks * profile.TagBytes;
        return AddChecked(plainLength, tags);
    }

    /// <summary>
    /// True when the path equals the folder or lies under it, tested without regard to case with
    /// either separator after the folder. Example: C:\src\out.lbx is inside C:\src\.
    /// </summary>
    public static bool IsPathInsideFolder(string path, string folder)
    {
        string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (fullPath.Equals(fullFolder, StringComparison.OrdinalIgnoreCase))
            return true;

        return fullPath.StartsWith(fullFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || fullPath.StartsWith(fullFolder + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads a header integer and throws the given message when it lies outside the inclusive
    /// range, or, in the overload below, when it differs from the one allowed value.
    /// </summary>
    private static int ReadInt32(BinaryReader reader, int minimum, int maximum, string invalidDataMessage)
    {
        int value = reader.ReadInt32();
        if (value < minimum || value > maximum)
            throw new InvalidDataException(invalidDataMessage);
        return value;
    }

    private static int ReadInt32(BinaryReader reader, int expected, string invalidDataMessage)
    {
        int value = reader.ReadInt32();
        if (value != expected)
            throw new InvalidDataException(invalidDataMessage);
        return value;
    }

    /// <summary>
    /// BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing, so a short
    /// read is turned into EndOfStreamException here.
    /// </summary>
    private static byte[] ReadExactly(BinaryReader reader, int count)
    {
        byte[] bytes = reader.ReadBytes(count);
        if (bytes.Length != count)
            throw new EndOfStreamException();
        return bytes;
    }

    /// <summary>
    /// Loops until the buffer is full, because a single Read may return fewer bytes than requested;
    /// a zero read throws EndOfStreamException.
    /// </summary>
    private static void ReadAll(Stream stream, byte[] bytes)
    {
        int total = 0;
        while (total < bytes.Length)
        {
            int read = stream.Read(bytes, total, bytes.Length - total);
            if (read <= 0)
                throw new EndOfStreamException();
            total += read;
        }
    }

    /// <summary>
    /// Best-effort removal of temporary files: every exception is swallowed, so a failed delete
    /// never hides the outcome of the main operation.
    /// </summary>
    private static void SafeDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
