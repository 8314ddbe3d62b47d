/*
 * Moves the data folder to a fresh directory under TestData.Root. It checks that the database, an
 * image and the settings file arrive there, and that the database still opens from the new place.
 * It then moves back to the default folder.
 */
using CardScanSeller.Data;
using CardScanSeller.Services;

namespace CardScanSeller.Tests;

public class AppPathsTests
{
    [Fact]
    public void MoveDataToCopiesTheDataAndMovingBackUnrelocates()
    {
        TestData.ResetDatabase();
        using (var db = new AppDbContext()) { db.Cards.Add(new Card { Player = "Moved" }); db.SaveChanges(); }
        File.WriteAllText(Path.Combine(AppPaths.ImagesDirectory, "moved.jpg"), "img");
        File.WriteAllText(Path.Combine(AppPaths.DataDirectory, SettingsService.FileName), "{}");
        // A new Guid-named folder keeps each run from finding data left by an earlier one.
        var target = Path.Combine(TestData.Root, "moved-" + Guid.NewGuid().ToString("N"));
        try
        {
            AppPaths.MoveDataTo(target);
            Assert.True(AppPaths.IsRelocated);
            Assert.Equal(Path.GetFullPath(target), AppPaths.DataDirectory);
            Assert.True(File.Exists(Path.Combine(target, "images", "moved.jpg")));
            Assert.True(File.Exists(Path.Combine(target, SettingsService.FileName)));
            using var db = new AppDbContext();
            Assert.Equal("Moved", db.Cards.Single().Player);
        }
        finally
        {
            // Moving back inside finally keeps later tests on the default folder even when an
            // assertion fails; moving to the default is expected to clear IsRelocated.
            AppPaths.MoveDataTo(AppPaths.DefaultDataDirectory);
            File.Delete(Path.Combine(AppPaths.DataDirectory, SettingsService.FileName));
        }
        Assert.False(AppPaths.IsRelocated);
        Assert.Equal(AppPaths.DefaultDataDirectory, AppPaths.DataDirectory);
    }
}
