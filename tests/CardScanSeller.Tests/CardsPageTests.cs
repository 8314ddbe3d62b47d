using OpenCvSharp;
using CardScanSeller.Images;
using CardScanSeller.Services;
using CardScanSeller.Services.Box;

namespace CardScanSeller.Tests;

public class CardsPageTests
{
    [Fact]
    public void NewSku_is_locational_for_a_full_box_location_else_sequential()
    {
        Assert.Equal(new BoxSpot("BL", "BK", "0001", "R01", "A"), BoxSpot.Parse("BL  BK0001 R01 A"));
        Assert.Null(BoxSpot.Parse("BL BK0001 R01"));

        // One other card at the spot (the card itself and other sections not counted) → position 02;
        // its own SKU does not count as taken.
        var card = new Card { BoxLocation = "BL BK0001 R01 A", Sku = "BLBK0001-R01-A02" };
        var all = new List<Card> { card, new() { BoxLocation = "BL BK0001 R01 A" }, new() { BoxLocation = "BL BK0001 R01 B" } };
        Assert.Equal("BLBK0001-R01-A02", BoxSpot.NewSku(card, all));
        // A taken spot gets a suffix.
        all[2].Sku = "BLBK0001-R01-A02";
        Assert.Equal("BLBK0001-R01-A02-2", BoxSpot.NewSku(card, all));

        // Incomplete location: numbered after the 2 existing SKUs, skipping a taken one.
        var loose = new Card { Category = "Baseball", Year = "1989", Manufacturer = "Upper Deck", BoxLocation = "BL BK0001" };
        all = new List<Card> { loose, new() { Sku = "BAS-1989-UPPER-000003" }, new() { Sku = "OTHER" } };
        Assert.Equal("BAS-1989-UPPER-000004", BoxSpot.NewSku(loose, all));
    }

    [OpenCvFact]
    public void SaveCropped_cuts_the_card_out_of_the_page_and_saves_it()
    {
        using var page = new Mat(1000, 1200, MatType.CV_8UC3, new Scalar(30, 30, 30));
        Cv2.Rectangle(page, new Rect(400, 200, 250, 350), new Scalar(225, 225, 225), -1);

        var (path, w, h, cropped) = ImageFiles.SaveCropped(new ImageProcessingService(), page, "test");

        Assert.True(cropped);
        Assert.InRange(w, 240, 262);
        Assert.InRange(h, 340, 362);
        Assert.StartsWith(AppPaths.ImagesDirectory, path);
        using var saved = Cv2.ImRead(path);
        Assert.Equal((w, h), (saved.Width, saved.Height));
    }
}
