/*
 * Pins down which LicenseStateKind values count as licensed and which as hard losses, and how
 * LicenseClock reads an end time.
 */
using pridevio.Licensing;
using Xunit;

namespace pridevio.Tests.Foundation;

public class LicenseStateTests
{
    /// <summary>
    /// The three active kinds are licensed. NotActivated, Expired, Revoked and Invalid are hard
    /// losses. Activating and the two error kinds are neither, so a network or server failure alone
    /// is not a hard loss.
    /// </summary>
    [Theory]
    [InlineData(LicenseStateKind.ActiveOnline, true, false)]
    [InlineData(LicenseStateKind.ActiveOffline, true, false)]
    [InlineData(LicenseStateKind.OfflineGrace, true, false)]
    [InlineData(LicenseStateKind.NotActivated, false, true)]
    [InlineData(LicenseStateKind.Expired, false, true)]
    [InlineData(LicenseStateKind.Revoked, false, true)]
    [InlineData(LicenseStateKind.Invalid, false, true)]
    [InlineData(LicenseStateKind.Activating, false, false)]
    [InlineData(LicenseStateKind.NetworkError, false, false)]
    [InlineData(LicenseStateKind.ServerError, false, false)]
    public void Gates_LicensedKindsAndHardLosses(LicenseStateKind kind, bool licensed, bool hardLoss)
    {
        var state = new LicenseState(kind, "m");
        Assert.Equal(licensed, state.IsLicensed);
        Assert.Equal(hardLoss, state.IsHardLoss);
    }

    [Fact]
    public void LicenseClock_UnspecifiedIsUtcAndEndIsInclusive()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // An Unspecified time equal to now is read as UTC and counts as ended, so the end is
        // inclusive. One second later has not ended, and a null end never ends.
        Assert.True(LicenseClock.HasEnded(DateTime.SpecifyKind(now, DateTimeKind.Unspecified), now));
        Assert.False(LicenseClock.HasEnded(now.AddSeconds(1), now));
        Assert.False(LicenseClock.HasEnded(null, now));
    }
}
