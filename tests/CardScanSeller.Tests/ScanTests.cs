using CardScanSeller.Services;
using CardScanSeller.Services.Scanner;
using OpenCvSharp;

namespace CardScanSeller.Tests;

public class ScanTests
{
    // The pages hold no bitmap: pairing reads only SourceName.
    private static ScannedPage P(string name) => new() { SourceName = name };

    [Fact]
    public void PagesPairFrontThenBackBySourceName()
    {
        var a1 = P("a.jpg"); var b1 = P("b.jpg"); var a2 = P("a.jpg"); var c1 = P("c.jpg");
        var pairs = PagePairing.Pair(new[] { a1, b1, a2, c1 });
        Assert.Equal(new[] { (a1, (ScannedPage?)a2), (b1, null), (c1, null) }, pairs);

        // One name for every page (TWAIN names pages after the device): sheets pair in feed order,
        // none is dropped.
        var dev = Enumerable.Range(0, 5).Select(_ => P("Scanner")).ToList();
        var byDevice = PagePairing.Pair(dev);
        Assert.Equal(new[] { (dev[0], (ScannedPage?)dev[1]), (dev[2], dev[3]), (dev[4], null) }, byDevice);
    }

    [OpenCvFact]
    public void AutoCropMultipleFindsEveryCardOfAPageInReadingOrder()
    {
        // Five portrait cards and one lying on its side, in two rows on a light bed.
        using var page = new Mat(1100, 1400, MatType.CV_8UC3, new Scalar(225, 225, 225));
        var cards = new[] { new Rect(100, 80, 280, 390), new Rect(500, 80, 280, 390), new Rect(900, 80, 280, 390),
                            new Rect(100, 600, 280, 390), new Rect(500, 600, 280, 390), new Rect(900, 650, 390, 280) };
        foreach (var r in cards)
        {
            Cv2.Rectangle(page, r, new Scalar(40, 70, 160), -1);
            Cv2.Rectangle(page, new Rect(r.X + 30, r.Y + 40, r.Width - 60, r.Height / 2), new Scalar(200, 180, 60), -1);
        }

        var found = new ImageProcessingService().AutoCropMultiple(page);
        try
        {
            Assert.Equal(new[] { (0, 0), (0, 1), (0, 2), (1, 0), (1, 1), (1, 2) }, found.Select(d => (d.Row, d.Col)));
            foreach (var (d, r) in found.Zip(cards))
            {
                // The crop holds the whole card with only a thin margin of bed, and comes out portrait.
                Assert.Equal(r, d.Bounds & r);
                Assert.InRange(d.Bounds.Width * d.Bounds.Height, r.Width * r.Height, r.Width * r.Height * 1.25);
                Assert.InRange(d.Image.Height / (double)d.Image.Width, 1.25, 1.55);
            }
        }
        finally { foreach (var d in found) d.Image.Dispose(); }
    }
}
