/*
 * Tests SkuGenerator.NextDesktopSeq. It returns one more than the higher of a stored floor and the
 * largest number among live desktop SKUs.
 */
using CardScanSeller.Services;

namespace CardScanSeller.Tests;

public class SkuGeneratorTests
{
    [Fact]
    public void NextDesktopSeqTakesTheHigherOfFloorAndLiveMax()
    {
        Assert.Equal(1, SkuGenerator.NextDesktopSeq(0, Array.Empty<string>()));
        var live = new[] { "DESKTOP-0000009", "desktop-0000003", "DESKTOP-12X", "", null!, "SPO-2021-000050", "X-DESKTOP-0000099" };
        // The live maximum is 9, taken from the DESKTOP- entries. 9 beats the floor of 5, giving
        // 10. Had X-DESKTOP-0000099 or DESKTOP-12X counted, the result would have been 100 or 13.
        Assert.Equal(10, SkuGenerator.NextDesktopSeq(5, live));
        Assert.Equal(21, SkuGenerator.NextDesktopSeq(20, live)); // a deleted SKU's number is never reissued
    }
}
