/*
 * Sends one report through FeedbackService while DataFolderScope points the data folder at a temp
 * root. It then looks up what the local server stored under the returned ticket id and checks the
 * description, category, log tail and device id. The test belongs to the data-folder collection
 * because it changes a process-wide environment variable.
 */
using pridevio.Models;
using pridevio.Services;
using pridevio.Tests.Licence;
using SupabaseStandIn;
using Xunit;

namespace pridevio.Tests.Settings;

[Collection(DataFolderCollection.Name)]
public class FeedbackServiceTests
{
    [Fact]
    public async Task SendFeedback_ReachesStandIn_WithLogTail_AndReturnsItsTicket()
    {
        SupabaseStandInHost.EnsureStarted();
        using var data = new DataFolderScope();
        var logs = Path.Combine(data.Root, "PRIDEVIO", "Logs");
        Directory.CreateDirectory(logs);
        // The file name carries today's date in the form the service's log folder uses; the 150
        // lines let the test check the 100-line tail.
        File.WriteAllLines(Path.Combine(logs, $"error_{DateTime.Now:yyyy-MM-dd}.log"),
            Enumerable.Range(1, 150).Select(i => "error line " + i));

        using var service = new FeedbackService();
        var result = await service.SendFeedbackAsync(new FeedbackData
        {
            Category = "printing",
            Description = "Этикетка печатается пустой",
            UserEmail = "cashier@example.com",
        });

        Assert.True(result.Success, result.ErrorMessage);
        var report = StandInServer.FeedbackReports[result.TicketId!];
        Assert.Equal("Этикетка печатается пустой", report.GetProperty("p_description").GetString());
        Assert.Equal("printing", report.GetProperty("p_category").GetString());
        var sentLogs = report.GetProperty("p_logs").GetString()!;
        Assert.EndsWith("error line 150", sentLogs);
        Assert.DoesNotContain("error line 50\n", sentLogs); // only the last 100 lines
        Assert.False(string.IsNullOrEmpty(report.GetProperty("p_device_id").GetString()));
    }
}
