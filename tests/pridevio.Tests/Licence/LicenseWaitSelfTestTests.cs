/*
 * Runs the program's licence self-test in a temporary data folder. The test passes only if Run
 * returns 0, no report line starts with "FAIL ", and one line starts with the ИТОГ: PASS summary.
 */
using pridevio.Services;
using pridevio.Tests.Settings;
using Xunit;

namespace pridevio.Tests.Licence;

/// <summary>The program's own licence self-test (in-process fake backend, real file store).</summary>
[Collection(DataFolderCollection.Name)]
public class LicenseWaitSelfTestTests
{
    [Fact]
    public void LicenseWaitSelfTest_Run_Passes()
    {
        using var data = new DataFolderScope();
        var outDir = Path.Combine(data.Root, "selftest");

        int result = LicenseWaitSelfTest.Run(outDir);

        var report = File.ReadAllLines(Path.Combine(outDir, "license-selftest-report.txt"));
        var failed = report.Where(line => line.StartsWith("FAIL ", StringComparison.Ordinal)).ToArray();
        // The failing report lines become the assertion message, so a failure shows which checks
        // broke.
        Assert.True(result == 0 && failed.Length == 0, string.Join(Environment.NewLine, failed));
        Assert.Contains(report, line => line.StartsWith("ИТОГ: PASS", StringComparison.Ordinal));
    }
}
