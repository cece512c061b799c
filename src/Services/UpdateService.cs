/*
 * Checks the update server for a newer version, downloads its installer and starts it. The
 * address of the update information (a JSON UpdateInfo) comes from the settings (updateUrl), read
 * on every check. A newer version is kept as the latest info and announced through
 * UpdateAvailable; a required one also sets IsUpdateRequired, which blocks work in the main
 * window until the update is installed. The download goes to the temp folder, reports progress
 * in whole percent, and is checked against the expected size and SHA-256 before the installer is
 * started. Failures are kept in LastCheckError / LastDownloadError for the dialogs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services;

public sealed class UpdateService : IDisposable
{
    private readonly Func<string?> _updateUrl;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _checkGate = new(1, 1);
    private UpdateInfo? _latest;

    /// <summary>True once the server has offered a newer version marked as required.</summary>
    public bool IsUpdateRequired { get; private set; }

    /// <summary>True while DownloadAndInstallUpdateAsync runs.</summary>
    public bool IsInstalling { get; private set; }

    /// <summary>Null after a check that reached the server; the error text otherwise.</summary>
    public string? LastCheckError { get; private set; }

    /// <summary>Null after a download that ended with a started installer.</summary>
    public string? LastDownloadError { get; private set; }

    public event EventHandler<string>? UpdateStatusChanged;
    public event EventHandler<string>? UpdateError;
    public event EventHandler<UpdateInfo>? UpdateAvailable;
    public event EventHandler<int>? DownloadProgressChanged;
    public event EventHandler<string>? StatusChanged;

    /// <param name="updateUrl">Reads the address of the update information from the settings.</param>
    public UpdateService(Func<string?> updateUrl, HttpClient? http = null)
    {
        _updateUrl = updateUrl;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public UpdateInfo? GetLatestUpdateInfo() => _latest;

    /// <summary>
    /// Reads the update information. Returns true when the server offers a newer version; false
    /// when it does not or when the check failed (LastCheckError then holds why).
    /// </summary>
    public async Task<bool> CheckForUpdateAsync(bool manual, string trigger)
    {
        await _checkGate.WaitAsync().ConfigureAwait(false);
        try
        {
            LastCheckError = null;
            UpdateStatusChanged?.Invoke(this, Messages.UpdateChecking);
            var url = _updateUrl()?.Trim();
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var infoUri))
            {
                LastCheckError = "updateUrl";
                return false;
            }

            UpdateInfo? info;
            try
            {
                var json = await _http.GetStringAsync(infoUri).ConfigureAwait(false);
                info = JsonSerializer.Deserialize<UpdateInfo>(json);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                LastCheckError = ex.Message;
                if (DiagLog.Enabled)
                    DiagLog.Event("UPDATE.CHECK", new DiagFields().Add("trigger", trigger).Add("manual", manual)
                        .Add("err", DiagLog.Truncate(ex.Message, 300)));
                return false;
            }

            if (info is null || !info.IsNewer())
            {
                if (DiagLog.Enabled)
                    DiagLog.Event("UPDATE.CHECK", new DiagFields().Add("trigger", trigger).Add("manual", manual)
                        .Add("server", info?.Version).Add("newer", false));
                return false;
            }

            // A relative download address is taken relative to the update information.
            if (!string.IsNullOrEmpty(info.DownloadUrl) && Uri.TryCreate(infoUri, info.DownloadUrl, out var fileUri))
                info.DownloadUrl = fileUri.AbsoluteUri;
            _latest = info;
            IsUpdateRequired |= info.IsRequired;
            if (DiagLog.Enabled)
                DiagLog.Event("UPDATE.CHECK", new DiagFields().Add("trigger", trigger).Add("manual", manual)
                    .Add("server", info.Version).Add("newer", true).Add("required", info.IsRequired));
            UpdateAvailable?.Invoke(this, info);
            return true;
        }
        finally
        {
            _checkGate.Release();
        }
    }

    /// <summary>
    /// Downloads the latest version's file and starts it. True when the installer was started;
    /// false with LastDownloadError set otherwise.
    /// </summary>
    public async Task<bool> DownloadAndInstallUpdateAsync()
    {
        IsInstalling = true;
        try
        {
            var path = await DownloadUpdateAsync().ConfigureAwait(false);
            if (path is null)
                return false;

            StatusChanged?.Invoke(this, Path.GetFileName(path));
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
            LastDownloadError = null;
            return true;
        }
        finally
        {
            IsInstalling = false;
        }
    }

    /// <summary>
    /// Downloads the latest version's file into the temp folder and checks its size and hash.
    /// Returns the file's path, or null with LastDownloadError set.
    /// </summary>
    internal async Task<string?> DownloadUpdateAsync(CancellationToken ct = default)
    {
        LastDownloadError = null;
        var info = _latest;
        if (info is null || string.IsNullOrEmpty(info.DownloadUrl)
            || !Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out var uri))
            return FailPath("downloadUrl");

        var name = Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrEmpty(name)) name = "pridevio-setup.exe";
        var folder = Path.Combine(Path.GetTempPath(), "PRIDEVIO-update", info.Version);
        var path = Path.Combine(folder, name);
        try
        {
            Directory.CreateDirectory(folder);
            using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength ?? (info.ExpectedFileSize > 0 ? info.ExpectedFileSize : null);

            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int lastPercent = -1;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    done += read;
                    if (total > 0)
                    {
                        int percent = (int)Math.Min(100, done * 100 / total.Value);
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            DownloadProgressChanged?.Invoke(this, percent);
                        }
                    }
                }
            }

            var length = new FileInfo(path).Length;
            if (info.ExpectedFileSize > 0 && length != info.ExpectedFileSize)
                return FailPath($"size {length} != {info.ExpectedFileSize}");
            if (!string.IsNullOrWhiteSpace(info.ExpectedSha256))
            {
                await using var file = File.OpenRead(path);
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct).ConfigureAwait(false));
                if (!string.Equals(hash, info.ExpectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    return FailPath("sha256");
            }
            DownloadProgressChanged?.Invoke(this, 100);
            return path;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or UnauthorizedAccessException)
        {
            return FailPath(ex.Message);
        }
    }

    private string? FailPath(string error)
    {
        Fail(error);
        return null;
    }

    private bool Fail(string error)
    {
        LastDownloadError = error;
        if (DiagLog.Enabled)
            DiagLog.Event("UPDATE.DOWNLOAD", new DiagFields().Add("err", DiagLog.Truncate(error, 300)));
        UpdateError?.Invoke(this, error);
        return false;
    }

    public void Dispose()
    {
        _http.Dispose();
        _checkGate.Dispose();
    }
}
