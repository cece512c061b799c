/*
 * Persists a license cache to one per-user file. SaveAsync copies the cache, stamps the save time
 * and signs a reduced view of it with HMAC-SHA256 over a fresh random nonce; it then serializes
 * the cache and nonce to JSON and encrypts the result with Windows DPAPI for the current user.
 * LoadAsync reverses these steps and returns the cache only when decryption, parsing and the
 * signature check all succeed. Decryption or integrity failures and malformed JSON delete the file
 * through ResetAsync, while I/O errors return null and leave the file in place. Each sign and
 * verify asks the injected provider for the HMAC key, so saving and loading must see the same
 * secret.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using pridevio.Helpers;

namespace pridevio.Licensing;

/// <summary>
/// Stocare per-utilizator a cache-ului de licență, protejată cu DPAPI (CurrentUser) și HMAC-SHA256 pentru integritate.
/// </summary>
public sealed class FileLicenseStore : ILicenseStore
{
    /// <summary>
    /// The single file that is written in full by SaveAsync and read in full by LoadAsync.
    /// </summary>
    private readonly string _filePath;
    /// <summary>
    /// Called each time an HMAC key is needed. Its string is used directly as Base64 key bytes, or,
    /// if it is not valid Base64 or is blank, it is stretched with PBKDF2 in ResolveMachineSecret.
    /// </summary>
    private readonly Func<string> _machineSecretProvider;
    /// <summary>
    /// Web defaults give camelCase property names. The same options also serialize the signed
    /// IntegrityPayload, so changing them changes every computed hash, and files saved earlier
    /// would then fail verification.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// The stored shape: the cache together with the nonce that its IntegrityHash was computed
    /// with.
    /// </summary>
    private sealed record LicenseCacheWrapper
    {
        public LicenseCache Cache { get; init; } = null!;
        public string Nonce { get; init; } = string.Empty;
    }

    /// <param name="filePath">Calea fișierului de cache.</param>
    /// <param name="machineSecretProvider">Furnizează secretul dispozitivului.</param>
    public FileLicenseStore(string filePath, Func<string> machineSecretProvider)
    {
        _filePath = filePath;
        _machineSecretProvider = machineSecretProvider;
        _jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = false,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
    }

    /// <inheritdoc />
    public async Task<LicenseCache?> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            // A missing file means nothing is cached yet, not an error.
            if (!File.Exists(_filePath))
                return null;

            await using var stream = new FileStream(
                _filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                useAsync: true);

            // The whole file is read into one buffer sized from its length. A short read throws
            // InvalidOperationException, which none of the catches below handles, so it reaches
            // the caller.
            var encrypted = new byte[stream.Length];
            var read = await stream.ReadAsync(encrypted.AsMemory(0, encrypted.Length), ct).ConfigureAwait(false);
            if (read != encrypted.Length)
                throw new InvalidOperationException(Messages.FileLicenseStore.ReadIncomplete);

            // The entropy must match the one passed to Protect. A different Windows user,
            // different entropy or altered bytes make Unprotect throw CryptographicException,
            // which is handled below by deleting the file.
            var decrypted = ProtectedData.Unprotect(encrypted, GetEntropy(), DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(decrypted);

            var wrapper = JsonSerializer.Deserialize<LicenseCacheWrapper>(json, _jsonOptions);
            if (wrapper?.Cache == null)
                return null;

            // A file lacking either the hash or the nonce returns null without being deleted.
            if (string.IsNullOrEmpty(wrapper.Cache.IntegrityHash) ||
                string.IsNullOrEmpty(wrapper.Nonce))
            {
                return null; // vechiul format fără integritate – ignorăm cache-ul istoric
            }

            // Recomputes the hash with the stored nonce. Only the fields copied into
            // IntegrityPayload are covered, so a change to any other cache field does not change
            // the result.
            var expectedHash = ComputeIntegrity(wrapper.Cache, wrapper.Nonce);
            // A mismatch is raised as CryptographicException so that it takes the same
            // delete-and-return-null path as a failed decryption.
            if (!ConstantTimeEquals(wrapper.Cache.IntegrityHash, expectedHash))
                throw new CryptographicException(Messages.FileLicenseStore.IntegrityViolation);

            return wrapper.Cache;
        }
        catch (CryptographicException)
        {
            // Fișier corupt sau semnal de tampering.
            await ResetAsync(ct).ConfigureAwait(false);
            return null;
        }
        catch (JsonException)
        {
            // JSON that decrypts but cannot be parsed also causes the file to be discarded.
            await ResetAsync(ct).ConfigureAwait(false);
            return null;
        }
        catch (IOException)
        {
            // I/O errors, such as the file being held open by SaveAsync with FileShare.None,
            // return null and keep the file for a later attempt.
            return null;
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync(LicenseCache cache, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);

        // Builds a new LicenseCache from the caller's one, stamps CachedAtUtc with the save time
        // and pairs it with a fresh nonce, so two saves of identical data produce different
        // hashes.
        var wrapper = new LicenseCacheWrapper
        {
            Cache = new LicenseCache(cache) { CachedAtUtc = DateTime.UtcNow },
            Nonce = GenerateNonce()
        };
        // The hash is computed after CachedAtUtc is set because that timestamp is part of the
        // payload. IntegrityHash itself is not in the payload, so assigning it does not invalidate
        // the hash.
        wrapper.Cache.IntegrityHash = ComputeIntegrity(wrapper.Cache, wrapper.Nonce);

        var json = JsonSerializer.Serialize(wrapper, _jsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);
        var encrypted = ProtectedData.Protect(bytes, GetEntropy(), DataProtectionScope.CurrentUser);

        // FileMode.Create truncates any existing file, and FileShare.None keeps other readers out
        // until the write is finished.
        await using var stream = new FileStream(
            _filePath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 4096,
            useAsync: true);
        await stream.WriteAsync(encrypted.AsMemory(0, encrypted.Length), ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task ResetAsync(CancellationToken ct = default)
    {
        // Deletion is best-effort: any exception is swallowed and the returned task always
        // completes successfully.
        try
        {
            if (File.Exists(_filePath))
            {
                // Attributes are reset first so that a read-only flag does not make Delete fail.
                File.SetAttributes(_filePath, FileAttributes.Normal);
                File.Delete(_filePath);
            }
        }
        catch { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Signs the camelCase JSON of IntegrityPayload with the resolved key and returns the 32-byte
    /// tag as Base64, 44 characters long.
    /// </summary>
    private string ComputeIntegrity(LicenseCache cache, string nonce)
    {
        var secret = ResolveMachineSecret();
        using var hmac = new HMACSHA256(secret);
        var signaturePayload = new IntegrityPayload(cache, nonce);
        var signatureJson = JsonSerializer.Serialize(signaturePayload, _jsonOptions);
        var sig = hmac.ComputeHash(Encoding.UTF8.GetBytes(signatureJson));
        return Convert.ToBase64String(sig);
    }

    /// <summary>
    /// The property order and names set the JSON text and therefore the signature. Adding, removing
    /// or reordering members makes every existing file fail verification.
    /// </summary>
    private sealed record IntegrityPayload
    {
        public LicenseStateKind StateKind { get; }
        public DateTime CachedAtUtc { get; }
        public DateTime? LastOnlineCheckUtc { get; }
        public int OfflineFailureCount { get; }
        public string LicenseKey { get; }
        public string DeviceId { get; }
        public DateTime? ExpiresAt { get; }
        public DateTime? IssuedAt { get; }
        public bool Revoked { get; }
        public string Nonce { get; }

        public IntegrityPayload(LicenseCache cache, string nonce)
        {
            StateKind = cache.StateKind;
            CachedAtUtc = cache.CachedAtUtc;
            LastOnlineCheckUtc = cache.LastOnlineCheckUtc;
            OfflineFailureCount = cache.OfflineFailureCount;
            // When License is null, the key and device ID are signed as empty strings and both
            // dates as null.
            LicenseKey = cache.License?.Key ?? string.Empty;
            DeviceId = cache.License?.DeviceId ?? string.Empty;
            ExpiresAt = cache.License?.ExpiresAt;
            IssuedAt = cache.License?.ActivatedAt;
            // Revoked is true only when a License exists and IsActive is false; a null License
            // signs as false.
            Revoked = cache.License?.IsActive == false;
            Nonce = nonce;
        }
    }

    /// <summary>
    /// Sixteen random bytes encode to a 24-character Base64 string.
    /// </summary>
    private static string GenerateNonce()
    {
        Span<byte> nonce = stackalloc byte[16];
        RandomNumberGenerator.Fill(nonce);
        return Convert.ToBase64String(nonce);
    }

    private byte[] ResolveMachineSecret()
    {
        try
        {
            var secret = _machineSecretProvider();
            if (string.IsNullOrWhiteSpace(secret))
            {
                throw new InvalidOperationException(Messages.FileLicenseStore.EmptyDeviceSecret);
            }
            // An invalid Base64 secret throws FormatException here. Both that exception and the
            // blank-secret exception above fall into the catch below.
            return Convert.FromBase64String(secret);
        }
        catch
        {
            // Secretul nu este Base64 valid – derivăm cheia HMAC cu PBKDF2.
            const string fallbackSeed = "NMB-2024-PRIDEVIO-SECURE";
            // The provider is called a second time here, and a null result is replaced by a fixed
            // literal.
            var fallbackInput = _machineSecretProvider() ?? "fallback";
            var salt = Encoding.UTF8.GetBytes(fallbackSeed);
            // PBKDF2-SHA256 with a fixed salt and 10,000 iterations yields a 32-byte key, so the
            // same secret text always gives the same key.
            return Rfc2898DeriveBytes.Pbkdf2(
                fallbackInput,
                salt,
                iterations: 10_000,
                hashAlgorithm: HashAlgorithmName.SHA256,
                outputLength: 32);
        }
    }

    /// <summary>
    /// The same bytes must be passed to both Protect and Unprotect; otherwise files written earlier
    /// can no longer be decrypted.
    /// </summary>
    private static byte[] GetEntropy()
    {
        return Encoding.UTF8.GetBytes("PRIDEVIO-LICENSE-ENTROPY");
    }

    /// <summary>
    /// Decodes both Base64 hashes and compares them in fixed time. FixedTimeEquals returns false
    /// when the lengths differ, and malformed Base64 also returns false, which LoadAsync treats as
    /// an integrity mismatch.
    /// </summary>
    private static bool ConstantTimeEquals(string left, string right)
    {
        try
        {
            var leftBytes = Convert.FromBase64String(left);
            var rightBytes = Convert.FromBase64String(right);
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        catch
        {
            return false;
        }
    }
}
