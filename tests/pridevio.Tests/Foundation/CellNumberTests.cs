/*
 * Checks how CellNumber.ParseLabel splits a cell label into Prefix, Core and Full. A plain number
 * has no prefix. A KGT-style label gets an uppercase Cyrillic prefix joined to the number by a
 * hyphen. Shelf codes lose their leading zeros. A malformed label is kept whole as Core, with no
 * prefix.
 */
using pridevio.Models;
using Xunit;

namespace pridevio.Tests.Foundation;

public class CellNumberTests
{
    [Theory]
    [InlineData("1234", "", "1234", "1234")]
    [InlineData("kgt — 15", "КГТ", "15", "КГТ-15")]
    public void ParseLabel_WbCell_SplitsOnlyKgtPrefix(string label, string prefix, string core, string full)
    {
        var cell = CellNumber.ParseLabel(label);
        Assert.Equal(prefix, cell.Prefix);
        Assert.Equal(core, cell.Core);
        Assert.Equal(full, cell.Full);
    }

    [Fact]
    public void ParseLabel_OzonShelfCode_MixedAlphabetsAndLeadingZeros()
    {
        // The label mixes Cyrillic and Latin letters, yet it must still set IsOzonShelf and strip
        // the leading zero from 05842.
        var cell = CellNumber.ParseLabel("OZON ПOЛKA 05842");
        Assert.True(cell.IsOzonShelf);
        Assert.Equal("5842", cell.Core);

        var client = CellNumber.ParseLabel("П12-034");
        Assert.True(client.IsOzonShelfClient);
        // Only the part after the hyphen loses its leading zero: 034 becomes 34, and П12 is kept.
        Assert.Equal("П12-34", client.Full);
    }

    [Theory]
    [InlineData("АБ-12")]
    [InlineData("П0")]
    [InlineData("Ozon Полка 000")]
    public void ParseLabel_MalformedLabel_KeptWholeWithoutPrefix(string label)
    {
        var cell = CellNumber.ParseLabel(label);
        Assert.False(cell.HasPrefix);
        Assert.Equal(label, cell.Core);
    }
}
