/*
 * The current licence store: license.dat holds the cache as JSON encrypted with AES-GCM under a
 * key derived from the machine key, behind a fixed file signature. Each save also writes
 * license.bak, the same bytes, and license.chk, an HMAC of them. Load takes license.dat, or the
 * backup when the main file is missing or unreadable; a copy whose HMAC differs from license.chk
 * is an older or foreign file and is not used. The JSON keeps the 1.5.1 field set; the key
 * verdict fields are written only when set. FileLicenseStore is the legacy format migrated from.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace pridevio.Licensing;

/// <summary>
/// Хранилище кэша лицензии машины: файл license.dat (AES), копия license.bak и контроль license.chk.
/// </summary>
public sealed class SecureLicenseStore : ILicenseStore
{
    /// <summary>Подпись в начале файла: по ней миграция отличает этот формат от старого.</summary>
    private static readonly byte[] Signature = Encoding.ASCII.GetBytes("PRIDEVIO-LIC2");
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly string _filePath;
    private readonly string _backupPath;
    private readonly string _checkPath;
    private readonly Func<string> _machineKeyProvider;

    /// <param name="filePath">Путь к license.dat; .bak и .chk лежат рядом с тем же именем.</param>
    /// <param name="machineKeyProvider">Ключ машины, из которого выводятся ключи шифрования и контроля.</param>
    public SecureLicenseStore(string filePath, Func<string> machineKeyProvider)
    {
        _filePath = filePath;
        _backupPath = Path.ChangeExtension(filePath, ".bak");
        _checkPath = Path.ChangeExtension(filePath, ".chk");
        _machineKeyProvider = machineKeyProvider;
    }

    /// <summary>Файл начинается с подписи этого формата.</summary>
    public static bool LooksLikeSecureStoreFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var head = new byte[Signature.Length];
            return stream.Read(head, 0, head.Length) == head.Length && head.AsSpan().SequenceEqual(Signature);
        }
        catch
        {
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<LicenseCache?> LoadAsync(CancellationToken ct = default)
    {
        var check = await ReadTextAsync(_checkPath, ct).ConfigureAwait(false);
        // The main file first, then the backup; a copy that does not match the control file is
        // skipped, so an older copy put back in place is not read.
        foreach (var path in new[] { _filePath, _backupPath })
        {
            var data = await ReadBytesAsync(path, ct).ConfigureAwait(false);
            if (data is null)
            {
                continue;
            }

            if (check is not null && !CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(check), Encoding.ASCII.GetBytes(ComputeCheck(data))))
            {
                continue;
            }

            var cache = Decrypt(data);
            if (cache is not null)
            {
                return cache;
            }
        }

        return null;
    }

    /// <inheritdoc />
    public async Task SaveAsync(LicenseCache cache, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
        var data = Encrypt(Encoding.UTF8.GetBytes(ToJson(cache)));

        // Written through a temporary file, so an interrupted save leaves the previous file whole.
        var tempPath = _filePath + ".tmp";
        await File.WriteAllBytesAsync(tempPath, data, ct).ConfigureAwait(false);
        File.Move(tempPath, _filePath, overwrite: true);
        await File.WriteAllBytesAsync(_backupPath, data, ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(_checkPath, ComputeCheck(data), ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task ResetAsync(CancellationToken ct = default)
    {
        foreach (var path in new[] { _filePath, _backupPath, _checkPath })
        {
            try
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>Текст, который шифруется в файл: поля кэша под их именами, как в 1.5.1.</summary>
    internal static string ToJson(LicenseCache cache) => JsonSerializer.Serialize(cache, JsonOptions);

    private byte[] Encrypt(byte[] plain)
    {
        var data = new byte[Signature.Length + NonceSize + TagSize + plain.Length];
        Signature.CopyTo(data, 0);
        var nonce = data.AsSpan(Signature.Length, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(DeriveKey("store"), TagSize);
        aes.Encrypt(nonce, plain, data.AsSpan(Signature.Length + NonceSize + TagSize), data.AsSpan(Signature.Length + NonceSize, TagSize), Signature);
        return data;
    }

    /// <summary>Null when the signature, the key or the contents do not fit.</summary>
    private LicenseCache? Decrypt(byte[] data)
    {
        if (data.Length < Signature.Length + NonceSize + TagSize || !data.AsSpan(0, Signature.Length).SequenceEqual(Signature))
        {
            return null;
        }

        try
        {
            var plain = new byte[data.Length - Signature.Length - NonceSize - TagSize];
            using var aes = new AesGcm(DeriveKey("store"), TagSize);
            aes.Decrypt(data.AsSpan(Signature.Length, NonceSize), data.AsSpan(Signature.Length + NonceSize + TagSize),
                data.AsSpan(Signature.Length + NonceSize, TagSize), plain, Signature);
            return JsonSerializer.Deserialize<LicenseCache>(plain, JsonOptions);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return null;
        }
    }

    private string ComputeCheck(byte[] data)
        => Convert.ToHexString(HMACSHA256.HashData(DeriveKey("check"), data));

    /// <summary>Отдельный ключ для шифрования и для контроля, оба из ключа машины.</summary>
    private byte[] DeriveKey(string purpose)
        => SHA256.HashData(Encoding.UTF8.GetBytes("PRIDEVIO-LICENSE|" + purpose + "|" + _machineKeyProvider()));

    private static async Task<byte[]?> ReadBytesAsync(string path, CancellationToken ct)
    {
        try
        {
            return File.Exists(path) ? await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static async Task<string?> ReadTextAsync(string path, CancellationToken ct)
    {
        var bytes = await ReadBytesAsync(path, ct).ConfigureAwait(false);
        return bytes is null ? null : Encoding.ASCII.GetString(bytes).Trim();
    }
}
