/*
 * Checks zip backup, restore and full reset of the catalogue. Each test starts from a reset
 * database holding a card whose image file sits in the images folder. Restore must bring back both
 * the database and the image files. A zip without the database must be refused before any image
 * lands. A reset must empty the cards, images, listings and the image folder, first writing a
 * backup zip when a folder is given.
 */
using System.IO.Compression;
using CardScanSeller.Data;
using CardScanSeller.Services;

namespace CardScanSeller.Tests;

public class CatalogIoTests
{
    /// <summary>
    /// Adds one card with an image record that points at a real file and a listing whose Sku is the
    /// player name, and returns the image path.
    /// </summary>
    private static string AddCardWithImage(string player)
    {
        var img = Path.Combine(AppPaths.ImagesDirectory, player + ".jpg");
        File.WriteAllText(img, "img");
        using var db = new AppDbContext();
        db.Cards.Add(new Card { Player = player, Images = { new() { FilePath = img } }, Listing = new Listing { Sku = player } });
        db.SaveChanges();
        return img;
    }

    private static string NewPath(string name) => Path.Combine(TestData.Root, name + "-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void RestoreZipBringsBackWhatBackupZipSaved()
    {
        TestData.ResetDatabase();
        var img = AddCardWithImage("Before");
        var zip = NewPath("backup") + ".zip";
        CatalogIo.BackupZip(zip);
        // Renaming the player and deleting the image after the backup gives the restore a change
        // to undo both in the database and on disk.
        using (var db = new AppDbContext()) { db.Cards.Single().Player = "After"; db.SaveChanges(); }
        File.Delete(img);

        CatalogIo.RestoreZip(zip);
        using (var db = new AppDbContext()) Assert.Equal("Before", db.Cards.Single().Player);
        Assert.True(File.Exists(img));
    }

    [Fact]
    public void RestoreZipRefusesAZipWithoutTheDatabase()
    {
        TestData.ResetDatabase();
        var photo = AddCardWithImage("Kept");
        var zip = NewPath("photo") + ".zip";
        // This zip holds only an images entry and no cards.db.
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) z.CreateEntryFromFile(photo, "images/Other.jpg");

        Assert.Throws<InvalidDataException>(() => CatalogIo.RestoreZip(zip));
        // The refusal must come before any extraction, so Other.jpg never appears in the images
        // folder.
        Assert.False(File.Exists(Path.Combine(AppPaths.ImagesDirectory, "Other.jpg")));
    }

    [Fact]
    public void ResetAllDataBacksUpWhenAFolderIsSetThenEmptiesTheCatalogue()
    {
        TestData.ResetDatabase();
        AddCardWithImage("Reset");
        var folder = NewPath("auto");
        // The folder from NewPath does not exist yet, and the backup is expected to land directly
        // inside it with cards.db and images/ entries.
        var backup = CatalogIo.ResetAllData(folder);
        Assert.Equal(folder, Path.GetDirectoryName(backup));
        using (var zip = ZipFile.OpenRead(backup))
        {
            Assert.NotNull(zip.GetEntry("cards.db"));
            Assert.NotNull(zip.GetEntry("images/Reset.jpg"));
        }
        AssertEmpty();

        AddCardWithImage("Again");
        // With no folder, no backup is made and the returned path is the empty string.
        Assert.Equal("", CatalogIo.ResetAllData(null));
        AssertEmpty();
    }

    private static void AssertEmpty()
    {
        using var db = new AppDbContext();
        Assert.Empty(db.Cards);
        Assert.Empty(db.CardImages);
        Assert.Empty(db.Listings);
        Assert.Empty(Directory.GetFiles(AppPaths.ImagesDirectory));
    }
}
