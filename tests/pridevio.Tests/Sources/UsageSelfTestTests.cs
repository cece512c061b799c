/*
 * Runs the program's usage self-test against an empty tests folder inside a throwaway temp
 * directory. The test passes only when the run returns 0 and writes usage-keys.json. On failure,
 * the assertion message lists the report lines that start with FAIL.
 */
using pridevio.Services.Usage;
using Xunit;

namespace pridevio.Tests.Sources;

/// <summary>The program's own usage self-test: registry, sanitizer, snapshot, print statistics and fallback.</summary>
public sealed class UsageSelfTestTests
{
    [Fact]
    public void UsageSelfTest_Run_Passes()
    {
        var root = Directory.CreateTempSubdirectory("pridevio-usage-").FullName;
        try
        {
            var tests = Directory.CreateDirectory(Path.Combine(root, "tests")).FullName;
            // The test does not create the out folder, so Run must create it before the report can
            // be read.
            var output = Path.Combine(root, "out");

            var code = UsageSelfTest.Run(tests, output);

            var report = File.ReadAllLines(Path.Combine(output, "selftest-report.txt"));
            Assert.True(code == 0, string.Join(Environment.NewLine, report.Where(l => l.StartsWith("FAIL", StringComparison.Ordinal))));
            Assert.True(File.Exists(Path.Combine(output, "usage-keys.json")));
        }
        finally
        {
            // This sits in finally so the temp tree is removed even when an assertion throws.
            Directory.Delete(root, true);
        }
    }
}
