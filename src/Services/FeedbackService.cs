/*
 * Sends a user feedback report to a Supabase RPC. It gathers system details from
 * SystemInfoService, optionally adds the tails of local log files, and turns the RPC reply into a
 * FeedbackResult. SendFeedbackAsync collects both inputs before making a single CallRpcAsync call.
 * Failed replies and exceptions become a failed result instead of propagating. The only state is
 * the fixed log folder path, and Dispose does nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using pridevio.Helpers;
using pridevio.Models;
using Messages = pridevio.Helpers.Messages;

namespace pridevio.Services;

/// <summary>
/// Feedback gönderme ve sistem bilgisi toplama servisi
/// </summary>
public sealed class FeedbackService : IDisposable
{
    // Supabase RPC name
    private const string ApiFn = "feedback_send";

    /// <summary>
    /// Root for both log sources read by GetRecentLogs: the Logs subfolder and wb_monitor.log under
    /// the per-user local application data folder.
    /// </summary>
    private readonly string _appDataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDEVIO");

    /// <summary>
    /// Feedback gönder
    /// </summary>
    public async Task<FeedbackResult> SendFeedbackAsync(FeedbackData feedback)
    {
        try
        {
            var sysInfo = GetSystemInfo();

            // logs stays null when the user opts out, and also when GetRecentLogs finds no file or
            // fails. In those cases p_logs carries null.
            string? logs = feedback.IncludeLogs ? GetRecentLogs() : null;

            // The whole reply object is returned here. App version and device id go at the top
            // level, while the remaining machine details are nested under p_system_info.
            var ticketId = await SupabaseService.Instance.CallRpcAsync<ApiResponse>(
                ApiFn,
                new
                {
                    p_category = feedback.Category,
                    p_description = feedback.Description,
                    p_email = feedback.UserEmail,
                    p_app_version = sysInfo.AppVersion,
                    p_device_id = sysInfo.DeviceId,
                    p_system_info = new
                    {
                        p_os_version = sysInfo.OsVersion,
                        p_windows_version = sysInfo.WindowsVersion,
                        p_screen_resolution = sysInfo.ScreenResolution,
                        p_primary_screen = sysInfo.PrimaryScreen,
                        p_screen_count = sysInfo.ScreenCount,
                        p_total_memory = sysInfo.TotalMemory,
                        p_machine_name = sysInfo.MachineName,
                        p_user_name = sysInfo.UserName,
                        p_processor_count = sysInfo.ProcessorCount,
                        p_is_64bit_os = sysInfo.Is64BitOS,
                        p_dotnet_version = sysInfo.DotNetVersion,
                        p_system_language = sysInfo.SystemLanguage,
                        p_time_zone = sysInfo.TimeZone,
                        p_system_uptime = sysInfo.SystemUptime,
                        p_last_boot_time = sysInfo.LastBootTime,
                        p_cpu_id = sysInfo.CpuId,
                        p_motherboard_id = sysInfo.MotherboardId,
                        p_disk_id = sysInfo.DiskId,
                        p_gpu_info = sysInfo.GpuInfo,
                        p_antivirus_info = sysInfo.AntivirusInfo,
                        p_installed_printers = sysInfo.InstalledPrinters,
                        p_network_adapters = sysInfo.NetworkAdapters
                    },
                    p_logs = logs
                });

            // A null reply or Success false yields the generic save error. A successful reply
            // without a TicketId reports "N/A" as the ticket.
            return ticketId == null || !ticketId.Success
                ? new FeedbackResult { Success = false, ErrorMessage = Messages.FeedbackService.SaveError }
                : new FeedbackResult { Success = true, TicketId = ticketId.TicketId ?? "N/A" };
        }
        catch (Exception ex)
        {
            // Exceptions from GetSystemInfo or the RPC call end up here as a failed result
            // carrying the exception message; log read errors are already absorbed in
            // GetRecentLogs.
            return new FeedbackResult { Success = false, ErrorMessage = Messages.FeedbackService.Error(ex.Message) };
        }
    }

    /// <summary>
    /// Sistem bilgilerini topla
    /// </summary>
    public SystemInfo GetSystemInfo() => SystemInfoService.Instance.GetSystemInfo();

    /// <summary>
    /// Son logları al
    /// </summary>
    private string? GetRecentLogs()
    {
        try
        {
            var logs = new List<string>();

            // Application log files
            var logDir = Path.Combine(_appDataPath, "Logs");
            if (Directory.Exists(logDir))
            {
                // Today's error log, named error_yyyy-MM-dd.log by local date, is preferred over
                // older ones.
                var today = Path.Combine(logDir, $"error_{DateTime.Now:yyyy-MM-dd}.log");
                // Otherwise the most recently written error_*.log is used. FirstOrDefault yields
                // null when the folder has none.
                var errorLogPath = File.Exists(today)
                    ? today
                    : Directory.GetFiles(logDir, "error_*.log")
                        .OrderByDescending(f => new FileInfo(f).LastWriteTime)
                        .FirstOrDefault();
                // Only the last 100 lines are kept, joined with \n.
                if (errorLogPath != null)
                    logs.Add(string.Join("\n", File.ReadAllLines(errorLogPath).TakeLast(100)));
            }

            // Monitor log
            var wbLogPath = Path.Combine(_appDataPath, "wb_monitor.log");
            // This is checked even when the Logs folder is missing. The header line keeps this
            // section apart from the error log section.
            if (File.Exists(wbLogPath))
                logs.Add("=== wb_monitor.log ===\n" + string.Join("\n", File.ReadAllLines(wbLogPath).TakeLast(100)));

            // Sections are separated by a blank line. When no section was found the result is null
            // rather than an empty string.
            return logs.Count > 0 ? string.Join("\n\n", logs) : null;
        }
        catch
        {
            // Any failure while reading discards everything collected so far, so the feedback is
            // still sent, just without logs.
            return null;
        }
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Shape of the RPC reply handed to CallRpcAsync. Only Success and TicketId are read from it.
    /// </summary>
    private sealed class ApiResponse
    {
        public bool Success { get; set; }
        public string? TicketId { get; set; }
    }
}
