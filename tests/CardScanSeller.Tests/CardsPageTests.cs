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

        // The lowest position whose SKU no other card holds, whatever the location's case: with A01 and
        // A03 taken a new card gets A02, and the card at A01 (its own SKU not given) keeps A01.
        var card = new Card { BoxLocation = "bl bk0001 r01 a" };
        Assert.Equal("BLBK0001-R01-A02", BoxSpot.NewSku(card, new[] { "blbk0001-r01-a01", "BLBK0001-R01-A03", "" }));
        Assert.Equal("BLBK0001-R01-A01", BoxSpot.NewSku(card, new[] { "BLBK0001-R01-A03", "BLBK0001-R01-B01" }));

        // Incomplete location: numbered after the 2 existing SKUs, skipping a taken one.
        var loose = new Card { Category = "Baseball", Year = "1989", Manufacturer = "Upper Deck", BoxLocation = "BL BK0001" };
        Assert.Equal("BAS-1989-UPPER-000004", BoxSpot.NewSku(loose, new[] { "BAS-1989-UPPER-000003", "OTHER" }));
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
