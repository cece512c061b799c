/*
 * Builds and stores identifiers for the current machine, and gathers a descriptive snapshot of its
 * hardware and OS. One lazily created instance holds in-memory caches: a hardware ID hashed from
 * WMI, registry and environment values; a device ID made from that hardware ID plus a random
 * suffix; and a system info object rebuilt at most every 12 hours. Both IDs are normally written
 * under the per-user local application data folder, encrypted with DPAPI at machine scope. The
 * entropy for that encryption comes from GetMachineSpecificEntropy, so every load must derive the
 * same entropy the save used. Most hardware queries go through WMI and fall back to fixed or
 * environment-based strings when a query fails or returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Management;
using Microsoft.Win32;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services
{
    /// <summary>
    /// 系统信息服务
    /// </summary>
    public class SystemInfoService
    {
        // 单例模式
        private static readonly Lazy<SystemInfoService> _instance = new Lazy<SystemInfoService>(() => new SystemInfoService());
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance only once, even when the first
        /// accesses run concurrently. The private constructor forces every caller through this
        /// property.
        /// </summary>
        public static SystemInfoService Instance => _instance.Value;

        /// <summary>
        /// Root folder for device_id.dat and hardware_id.dat. It is not created in the constructor;
        /// it is created only right before a file is written.
        /// </summary>
        private readonly string _appDataPath;
        private readonly string _deviceIdPath;
        /// <summary>
        /// Set on the first call to GetOrCreateDeviceId, whether from a file, a new ID or the
        /// fallback. After that it is returned for the rest of the process and is never
        /// invalidated.
        /// </summary>
        private string? _cachedDeviceId;
        /// <summary>
        /// Once set, this value wins for the whole process. Across restarts, the saved
        /// hardware_id.dat keeps the same ID while it decrypts, even if the hardware readings
        /// change.
        /// </summary>
        private string? _cachedHardwareId;
        private SystemInfo? _cachedSystemInfo;
        /// <summary>
        /// Local-clock stamp of the last snapshot, compared with _cacheExpiry. While the snapshot
        /// is still null, the first call always rebuilds it.
        /// </summary>
        private DateTime _cacheTime = DateTime.MinValue;
        private readonly TimeSpan _cacheExpiry = TimeSpan.FromHours(12);

        private SystemInfoService()
        {
            // LocalApplicationData is per user, so each Windows account gets its own ID files,
            // even though the DPAPI scope used below is machine-wide.
            _appDataPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO");
            _deviceIdPath = System.IO.Path.Combine(_appDataPath, "device_id.dat");
        }

        /// <summary>
        /// 获取或创建设备ID
        /// </summary>
        public string GetOrCreateDeviceId()
        {
            // Once a device ID is in memory, no file access or WMI query happens again.
            if (_cachedDeviceId != null)
            {
                return _cachedDeviceId;
            }

            // Exceptions anywhere in this block land in the catch below. That includes a failed
            // directory creation and the unguarded plaintext write in SaveEncryptedDeviceId's
            // fallback.
            try
            {
                // 先尝试读取现有的设备ID
                if (File.Exists(_deviceIdPath))
                {
                    // 尝试加密读取
                    var encryptedId = LoadEncryptedDeviceId();
                    // The decrypted text is accepted only if it looks like a generated ID: at
                    // least 20 characters and a hyphen. A generated ID is a hardware ID of up to
                    // 16 characters, a hyphen and 8 hex digits, so 16 + 1 + 8 = 25 characters.
                    if (!string.IsNullOrEmpty(encryptedId) && encryptedId.Length >= 20 && encryptedId.Contains("-"))
                    {
                        _cachedDeviceId = encryptedId;
                        return encryptedId;
                    }

                    // 如果加密读取失败，尝试明文读取（兼容旧版本）
                    var legacyId = TryLoadLegacyDeviceId();
                    // This runs when the file is too short to be DPAPI output, fails to decrypt,
                    // or decrypts to text of the wrong shape. A plaintext ID found here is
                    // rewritten encrypted, so the next start takes the branch above.
                    if (!string.IsNullOrEmpty(legacyId))
                    {
                        _cachedDeviceId = legacyId;
                        // 迁移到加密存储
                        SaveEncryptedDeviceId(legacyId);
                        return legacyId;
                    }
                }

                // 生成新的设备ID：硬件ID + 随机后缀
                var baseHardwareId = GetHardwareId();
                // The "N" format gives 32 hex digits with no hyphens, and the first 8 become the
                // suffix. Two installs on identical hardware therefore still get different device
                // IDs.
                var timestamp = Guid.NewGuid().ToString("N").Substring(0, 8);
                // The hyphen added here is what both load paths check for.
                var newDeviceId = $"{baseHardwareId}-{timestamp}";

                // 确保目录存在
                Directory.CreateDirectory(_appDataPath);
                
                // 使用加密存储
                SaveEncryptedDeviceId(newDeviceId);
                _cachedDeviceId = newDeviceId;
                return newDeviceId;
            }
            catch
            {
                // 最终备用方案
                _cachedDeviceId = Guid.NewGuid().ToString();
                // The last fallback is a hyphenated random GUID. It is kept only in memory and is
                // not written to disk here.
                return _cachedDeviceId;
            }
        }

        /// <summary>
        /// 加载加密的设备ID
        /// </summary>
        private string? LoadEncryptedDeviceId()
        {
            // Every failure returns null instead of throwing: a missing file, a short file,
            // mismatched entropy or bytes that are not DPAPI output. That lets GetOrCreateDeviceId
            // try the plaintext path next.
            try
            {
                if (!File.Exists(_deviceIdPath))
                    return null;

                // A plaintext ID of about 25 bytes is below the 50-byte floor checked next, so it
                // is rejected here without calling Unprotect.
                var encryptedBytes = File.ReadAllBytes(_deviceIdPath);
                
                // 验证文件长度
                if (encryptedBytes.Length < 50) // 加密数据至少需要50字节
                    return null;

                // The entropy must equal what SaveEncryptedDeviceId used. If the machine GUID or
                // processor count changed since the save, the entropy differs, Unprotect throws,
                // and the result is null.
                var entropyBytes = GetMachineSpecificEntropy();
                var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, entropyBytes, DataProtectionScope.LocalMachine);
                
                // The text is returned without checks; GetOrCreateDeviceId validates its shape.
                return Encoding.UTF8.GetString(decryptedBytes);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 保存加密的设备ID
        /// </summary>
        private void SaveEncryptedDeviceId(string deviceId)
        {
            // Any existing file is overwritten. LocalMachine scope lets any account on this
            // machine decrypt the file, given the same entropy.
            try
            {
                var deviceIdBytes = Encoding.UTF8.GetBytes(deviceId);
                var entropyBytes = GetMachineSpecificEntropy();
                
                var encryptedBytes = ProtectedData.Protect(deviceIdBytes, entropyBytes, DataProtectionScope.LocalMachine);
                // If Protect or this write throws, the catch writes the ID as text instead. That
                // write is not guarded, so its exception propagates to GetOrCreateDeviceId.
                File.WriteAllBytes(_deviceIdPath, encryptedBytes);
            }
            catch
            {
                // 如果加密失败，回退到明文存储
                File.WriteAllText(_deviceIdPath, deviceId);
            }
        }

        /// <summary>
        /// 尝试加载旧版明文设备ID
        /// </summary>
        private string? TryLoadLegacyDeviceId()
        {
            // Reads the same device_id.dat as text. Only text of at least 20 characters,
            // containing a hyphen and made entirely of characters below 128, is accepted; anything
            // else gives null.
            try
            {
                if (!File.Exists(_deviceIdPath))
                    return null;

                // Trim strips surrounding whitespace, such as a trailing newline in a text file,
                // before the length check.
                var content = File.ReadAllText(_deviceIdPath).Trim();
                
                // 验证格式：长度>=20且包含"-"
                if (content.Length >= 20 && content.Contains("-"))
                {
                    // 确保是ASCII字符串
                    if (content.All(c => c < 128))
                    {
                        return content;
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 获取硬件ID
        /// </summary>
        public string GetHardwareId()
        {
            // Resolution order is the memory cache, then the encrypted hardware_id.dat, then a
            // fresh hash. Each fresh result is saved so later runs reuse it.
            if (_cachedHardwareId != null)
            {
                return _cachedHardwareId;
            }

            // 先尝试从文件加载已生成的硬件ID
            var savedId = LoadSavedHardwareId();
            if (!string.IsNullOrEmpty(savedId))
            {
                _cachedHardwareId = savedId;
                return _cachedHardwareId;
            }

            // Blank values are dropped before hashing. Off Windows, the first three helpers return
            // fixed markers and the last two return empty, which leaves three features.
            try
            {
                // 收集多个硬件特征进行哈希
                var hardwareFeatures = new List<string>
                {
                    GetCpuId(),
                    GetMotherboardId(),
                    GetDiskId(),
                    GetMachineGuid(),
                    GetVolumeSerial(),
                }.Where(c => !string.IsNullOrEmpty(c)).ToList();

                // 如果没有获取到足够硬件信息，添加系统特征
                if (hardwareFeatures.Count < 3)
                {
                    hardwareFeatures.Add(Environment.MachineName);
                    hardwareFeatures.Add(Environment.ProcessorCount.ToString());
                }

                // 生成组合哈希
                var combinedHardware = string.Join("|", hardwareFeatures);
                using var sha256 = SHA256.Create();
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combinedHardware));
                // SHA-256 yields 32 bytes, whose Base64 form is 44 characters. The first 16 are
                // kept and any '/' or '+' removed, so the ID is at most 16 characters; for
                // example, 14 if two such characters appear. LoadSavedHardwareId accepts 12 to 20
                // characters.
                _cachedHardwareId = Convert.ToBase64String(hashBytes).Substring(0, 16).Replace("/", "").Replace("+", "");

                // 保存生成的硬件ID
                SaveHardwareId(_cachedHardwareId);

                return _cachedHardwareId;
            }
            catch
            {
                // 备用方案：使用机器特征
                var machineFeatures = $"{Environment.MachineName}-{Environment.UserName}-{Environment.ProcessorCount}-{Environment.Is64BitOperatingSystem}";
                // This fallback hash also mixes in the user name, so unlike the main path it
                // differs between accounts on the same machine. Truncation and saving match the
                // main path.
                using var sha256 = SHA256.Create();
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(machineFeatures));
                _cachedHardwareId = Convert.ToBase64String(hashBytes).Substring(0, 16).Replace("/", "").Replace("+", "");

                // 保存生成的硬件ID
                SaveHardwareId(_cachedHardwareId);

                return _cachedHardwareId;
            }
        }

        /// <summary>
        /// 生成机器特定的密钥
        /// </summary>
        public string GenerateMachineKey(string salt)
        {
            // The result is deterministic: the same hardware ID, salt and machine name always give
            // the same 44-character Base64 string. Renaming the machine changes the key, even when
            // the hardware ID is reloaded unchanged from disk.
            var hardwareId = GetHardwareId();
            var combined = $"{hardwareId}-{salt}-{Environment.MachineName}";

            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// 获取系统信息
        /// </summary>
        public SystemInfo GetSystemInfo()
        {
            // 检查缓存
            if (_cachedSystemInfo != null && (DateTime.Now - _cacheTime) < _cacheExpiry)
            {
                return _cachedSystemInfo;
            }

            // The snapshot is rebuilt when none exists or the last one is 12 hours old or more.
            // Each WMI-backed field below runs its own query, and DeviceId may create both ID
            // files on first use.
            var info = new SystemInfo
            {
                AppVersion = UpdateInfo.FullVersionString,
                DeviceId = GetOrCreateDeviceId(),
                OsVersion = Environment.OSVersion.ToString(),
                MachineName = Environment.MachineName,
                UserName = Environment.UserName,
                ProcessorCount = Environment.ProcessorCount,
                Is64BitOS = Environment.Is64BitOperatingSystem,
                DotNetVersion = Environment.Version.ToString(),
                SystemLanguage = CultureInfo.CurrentCulture.Name,
                TimeZone = TimeZoneInfo.Local.DisplayName,
                WindowsVersion = GetWindowsVersion() ?? Environment.OSVersion.ToString(),
                TotalMemory = $"{GetTotalMemoryInMB()} MB",
                CpuId = GetCpuInfo(),
                MotherboardId = GetMotherboardInfo(),
                DiskId = GetDiskInfo(),
                GpuInfo = GetGpuInfo(),
                ScreenResolution = GetScreenResolution()
            };

            // 缓存结果
            _cachedSystemInfo = info;
            // The stamp is taken after all queries finish, so the 12-hour window starts when the
            // build completes.
            _cacheTime = DateTime.Now;

            return info;
        }

        /// <summary>
        /// 获取Computer信息
        /// </summary>
        public object GetComputerInfo()
        {
            // Milliseconds since system start, read from the 64-bit tick counter.
            var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);

            // 返回匿名对象用于JSON序列化
            var computerInfo = new
            {
                ComputerName = Environment.MachineName,
                UserName = Environment.UserName,
                OperatingSystem = Environment.OSVersion.ToString(),
                ProcessorCount = Environment.ProcessorCount,
                CpuId = GetCpuId(),
                MotherboardId = GetMotherboardId(),
                DiskId = GetDiskId(),
                TotalMemory = GetTotalMemoryInMB(),
                ScreenResolution = GetScreenResolution(),
                GpuInfo = GetGpuInfo()
            };

            // Returned as object; the anonymous type's property names become keys when it is
            // serialized. Unlike GetSystemInfo, nothing is cached here. The values are the raw
            // identifier strings rather than display names, and TotalMemory is a bare number of
            // MB.
            return computerInfo;
        }

        /// <summary>
        /// 获取CPU ID
        /// 使用ProcessorId序列号，确保唯一性
        /// </summary>
        private string GetCpuId()
        {
            try
            {
                // Off Windows a fixed marker is returned without querying WMI. On Windows, the
                // first non-blank ProcessorId across processors wins.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return "CPU-UNIX";
                }

                using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                using var results = searcher.Get();

                foreach (ManagementObject obj in results)
                {
                    var processorId = obj["ProcessorId"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(processorId))
                    {
                        return processorId;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException gives a WMI-tagged value, for example "CPU-WMI-8"
                // with 8 logical processors.
                return $"CPU-WMI-{Environment.ProcessorCount}";
            }
            catch
            {
                // ignore and fallback
            }

            // Any other exception, or no non-blank ProcessorId, ends here, giving for example
            // "CPU-8".
            return $"CPU-{Environment.ProcessorCount}";
        }

        /// <summary>
        /// 获取主板ID - 获取主板序列号
        /// </summary>
        private string GetMotherboardId()
        {
            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return "MB-UNIX";
                }

                using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                using var results = searcher.Get();

                foreach (ManagementObject obj in results)
                {
                    var serialNumber = obj["SerialNumber"]?.ToString()?.Trim();
                    // The placeholder text "To be filled by O.E.M." is skipped like an empty
                    // serial, so the next board or the fallback below is used.
                    if (!string.IsNullOrEmpty(serialNumber) && serialNumber != "To be filled by O.E.M.")
                    {
                        return serialNumber;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // The machine name's hash is formatted as uppercase hex; for example, a hash of
                // 255 gives "MB-WMI-FF".
                return $"MB-WMI-{Environment.MachineName.GetHashCode():X}";
            }
            catch
            {
                // ignore and fallback
            }

            return $"MB-{Environment.MachineName.GetHashCode():X}";
        }

        /// <summary>
        /// 获取硬盘ID - 获取硬盘序列号
        /// </summary>
        private string GetDiskId()
        {
            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return "DISK-UNIX";
                }

                // Only the disk WMI numbers as index 0 is read, so this ID follows that drive
                // alone.
                using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index = 0");
                using var results = searcher.Get();

                foreach (ManagementObject obj in results)
                {
                    var serialNumber = obj["SerialNumber"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(serialNumber))
                    {
                        return serialNumber;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // The fallbacks hash the system directory path instead of a serial and use the
                // same hex format as the motherboard fallback.
                return $"DISK-WMI-{Environment.SystemDirectory.GetHashCode():X}";
            }
            catch
            {
                // ignore and fallback
            }

            return $"DISK-{Environment.SystemDirectory.GetHashCode():X}";
        }

        /// <summary>
        /// 获取CPU信息字符串（显示用）
        /// </summary>
        private string GetCpuInfo()
        {
            // Unlike the ID helpers there is no platform check. Any exception from the query is
            // swallowed, and the fallback text is returned.
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var name = obj["Name"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(name))
                    {
                        return name;
                    }
                }
            }
            catch
            {
                // ignore
            }

            // With 8 logical processors this gives "Unknown CPU (8 cores)".
            return $"Unknown CPU ({Environment.ProcessorCount} cores)";
        }

        /// <summary>
        /// 获取主板信息字符串（显示用）
        /// </summary>
        private string GetMotherboardInfo()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var manufacturer = obj["Manufacturer"]?.ToString()?.Trim() ?? "";
                    var product = obj["Product"]?.ToString()?.Trim() ?? "";
                    // Either field is enough. Trim removes the gap when one is empty, so an empty
                    // manufacturer with product "X" gives "X".
                    if (!string.IsNullOrEmpty(manufacturer) || !string.IsNullOrEmpty(product))
                    {
                        return $"{manufacturer} {product}".Trim();
                    }
                }
            }
            catch
            {
                // ignore
            }

            return "Unknown Motherboard";
        }

        /// <summary>
        /// 获取硬盘信息字符串（显示用）
        /// </summary>
        private string GetDiskInfo()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Model, Size FROM Win32_DiskDrive WHERE Index = 0");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var model = obj["Model"]?.ToString()?.Trim() ?? "";
                    var size = obj["Size"]?.ToString();
                    if (!string.IsNullOrEmpty(model))
                    {
                        // Size is in bytes and is integer-divided by 1024³. For example,
                        // 500,107,862,016 bytes shows as 465 GB. If Size does not parse, the model
                        // is returned alone.
                        if (ulong.TryParse(size, out var sizeBytes))
                        {
                            return $"{model} ({sizeBytes / (1024 * 1024 * 1024)} GB)";
                        }
                        return model;
                    }
                }
            }
            catch
            {
                // ignore
            }

            return "Unknown Disk";
        }

        /// <summary>
        /// 获取总内存
        /// </summary>
        private long GetTotalMemory()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var mem = obj["TotalPhysicalMemory"]?.ToString();
                    // The value is in bytes and is cast to long for the MB conversion.
                    if (ulong.TryParse(mem, out ulong memBytes))
                    {
                        return (long)memBytes;
                    }
                }
            }
            catch
            {
                // ignore
            }

            // The fallback is Environment.WorkingSet, the physical memory mapped to this process.
            return Environment.WorkingSet;
        }

        /// <summary>
        /// 获取总内存（MB）
        /// </summary>
        private long GetTotalMemoryInMB()
        {
            // Integer division drops any remainder. For example, 17,179,869,184 bytes gives 16384,
            // and GetSystemInfo formats that as "16384 MB".
            return GetTotalMemory() / (1024 * 1024);
        }

        /// <summary>
        /// 获取GPU信息
        /// </summary>
        private string GetGpuInfo()
        {
            try
            {
                // Names from every adapter are collected, so two adapters give "A, B".
                using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
                var results = searcher.Get();
                var gpus = new List<string>();
                
                foreach (ManagementObject obj in results)
                {
                    var name = obj["Name"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(name))
                    {
                        gpus.Add(name);
                    }
                }

                if (gpus.Any())
                {
                    return string.Join(", ", gpus);
                }
            }
            catch
            {
                // ignore
            }

            return "Unknown GPU";
        }

        /// <summary>
        /// 获取屏幕分辨率
        /// </summary>
        private string GetScreenResolution()
        {
            try
            {
                // The first adapter that reports both current resolutions wins, for example
                // "1920x1080". Adapters missing either value are skipped.
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var hRes = obj["CurrentHorizontalResolution"]?.ToString();
                    var vRes = obj["CurrentVerticalResolution"]?.ToString();
                    
                    if (!string.IsNullOrEmpty(hRes) && !string.IsNullOrEmpty(vRes))
                    {
                        return $"{hRes}x{vRes}";
                    }
                }
            }
            catch
            {
                // ignore
            }
            
            return "Unknown";
        }

        /// <summary>
        /// 获取Windows版本
        /// </summary>
        private string? GetWindowsVersion()
        {
            try
            {
                // Returns null rather than a placeholder, so GetSystemInfo can substitute
                // Environment.OSVersion.
                using var searcher = new ManagementObjectSearcher("SELECT Caption, Version FROM Win32_OperatingSystem");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var caption = obj["Caption"]?.ToString()?.Trim();
                    var version = obj["Version"]?.ToString()?.Trim();

                    if (!string.IsNullOrEmpty(caption))
                    {
                        // When the version is present it is appended in parentheses after the
                        // caption.
                        return !string.IsNullOrEmpty(version)
                            ? $"{caption} ({version})"
                            : caption;
                    }
                }
            }
            catch
            {
                // ignore and fallback
            }

            return null;
        }

        /// <summary>
        /// 获取机器GUID
        /// </summary>
        private string GetMachineGuid()
        {
            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return string.Empty;
                }

                // A missing or blank value becomes an empty string. GetHardwareId and
                // GetMachineSpecificEntropy filter empty strings out.
                var guidValue = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid",
                    null)?.ToString();
                if (!string.IsNullOrWhiteSpace(guidValue)) return guidValue;
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取系统盘序列号
        /// </summary>
        private string GetVolumeSerial()
        {
            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return string.Empty;
                }

                // The system directory's root is a drive root such as "C:\". Trimming the
                // backslash below gives "C:", the form the DeviceID filter compares against.
                var systemDir = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
                if (string.IsNullOrEmpty(systemDir))
                {
                    return string.Empty;
                }

                var drive = new DriveInfo(systemDir);
                // A drive that is not ready gives an empty string instead of a WMI query.
                if (!drive.IsReady)
                {
                    return string.Empty;
                }

                using var searcher = new ManagementObjectSearcher(
                    $"SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID = '{drive.Name.TrimEnd('\\')}'");
                using var results = searcher.Get();
                foreach (ManagementObject obj in results)
                {
                    var serial = obj["VolumeSerialNumber"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(serial))
                    {
                        return serial;
                    }
                }
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取主网卡MAC地址
        /// </summary>
        private string GetPrimaryMacAddress()
        {
            // Picks the fastest interface that is up and is neither loopback nor tunnel.
            // PhysicalAddress.ToString gives hex digits without separators, and an empty string is
            // returned when no interface matches.
            try
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .OrderByDescending(n => n.Speed)
                    .FirstOrDefault();
                if (nic == null)
                {
                    return string.Empty;
                }

                var mac = nic.GetPhysicalAddress().ToString();
                return string.IsNullOrEmpty(mac) ? string.Empty : mac;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取机器特定的熵
        /// </summary>
        private byte[] GetMachineSpecificEntropy()
        {
            // The entropy is a 32-byte SHA-256 digest of the machine GUID, processor count, OS
            // bitness and an app name, joined by '|'. An empty GUID is dropped, leaving three
            // parts. It is recomputed on every save and load, so a change in any input makes
            // earlier files fail to decrypt. Their callers then take their other paths.
            try
            {
                // 使用稳定的机器特征生成唯一的熵
                var entropyData = new List<string>
                {
                    GetMachineGuid(),
                    Environment.ProcessorCount.ToString(),
                    Environment.Is64BitOperatingSystem.ToString(),
                    "PRIDEVIO", // 应用名称
                }.Where(c => !string.IsNullOrEmpty(c));

                var combinedEntropy = string.Join("|", entropyData);
                using var sha256 = SHA256.Create();
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(combinedEntropy));
            }
            catch
            {
                // 最终备用方案
                var fallbackEntropy = $"PRIDEVIO-{Environment.MachineName}-{Environment.ProcessorCount}";
                // The fallback entropy uses the machine name instead of the GUID and bitness. It
                // only matches data saved while the same fallback was in effect.
                using var sha256 = SHA256.Create();
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(fallbackEntropy));
            }
        }

        /// <summary>
        /// 加载保存的硬件ID
        /// </summary>
        private string? LoadSavedHardwareId()
        {
            try
            {
                // The file sits in the same folder as device_id.dat and uses the same entropy
                // routine.
                var hardwareIdPath = System.IO.Path.Combine(_appDataPath, "hardware_id.dat");
                if (!File.Exists(hardwareIdPath))
                    return null;

                var encryptedBytes = File.ReadAllBytes(hardwareIdPath);
                // As with the device ID file, fewer than 50 bytes is treated as not DPAPI output.
                if (encryptedBytes.Length < 50)
                    return null;

                var entropyBytes = GetMachineSpecificEntropy();
                var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, entropyBytes, DataProtectionScope.LocalMachine);
                var hardwareId = Encoding.UTF8.GetString(decryptedBytes);

                // 验证硬件ID格式（长度12-20）
                if (hardwareId.Length >= 12 && hardwareId.Length <= 20) // Base64字符串的合理长度，范围12-20
                {
                    // Generated IDs are at most 16 characters, so they fall within the 12 to 20
                    // range checked above.
                    return hardwareId;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 保存硬件ID
        /// </summary>
        private void SaveHardwareId(string hardwareId)
        {
            // The folder is created first because GetHardwareId can run before GetOrCreateDeviceId
            // has made it. Every failure is ignored: the ID stays cached in memory for this
            // process, and a later start recomputes it.
            try
            {
                Directory.CreateDirectory(_appDataPath);
                var hardwareIdPath = System.IO.Path.Combine(_appDataPath, "hardware_id.dat");

                var hardwareBytes = Encoding.UTF8.GetBytes(hardwareId);
                var entropyBytes = GetMachineSpecificEntropy();
                var encryptedBytes = ProtectedData.Protect(hardwareBytes, entropyBytes, DataProtectionScope.LocalMachine);

                File.WriteAllBytes(hardwareIdPath, encryptedBytes);
            }
            catch
            {
                // 保存失败时忽略，避免影响主流程
            }
        }
    }
}
