using System.IO.Compression;
using CardScanSeller.Data;
using Microsoft.Data.Sqlite;

namespace CardScanSeller.Services;

/// <summary>Backup, restore and reset of the whole catalogue (database, images, settings).</summary>
public static partial class CatalogIo
{
    /// <summary>Writes the database, the images and config.json into one ZIP.</summary>
    public static void BackupZip(string zipPath)
    {
        SqliteConnection.ClearAllPools();
        var dir = AppPaths.DataDirectory;
        if (File.Exists(zipPath)) File.Delete(zipPath);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var name in new[] { "cards.db", SettingsService.FileName })
            if (File.Exists(Path.Combine(dir, name))) zip.CreateEntryFromFile(Path.Combine(dir, name), name);
        if (Directory.Exists(AppPaths.ImagesDirectory))
            foreach (var f in Directory.GetFiles(AppPaths.ImagesDirectory))
                zip.CreateEntryFromFile(f, "images/" + Path.GetFileName(f));
    }

    /// <summary>Puts a backup ZIP back into the data folder (the app restarts afterwards); a ZIP
    /// without cards.db is refused before anything is extracted.</summary>
    public static void RestoreZip(string zipPath)
    {
        using (var zip = ZipFile.OpenRead(zipPath))
            if (zip.GetEntry("cards.db") == null) throw new InvalidDataException(Localization.Loc.Instance["Data_NotABackup"]);
        SqliteConnection.ClearAllPools();
        AppPaths.EnsureCreated();
        ZipFile.ExtractToDirectory(zipPath, AppPaths.DataDirectory, overwriteFiles: true);
    }

    /// <summary>Empties the catalogue and its image files, after a backup into the auto-backup
    /// folder when one is set; returns that backup's path, else "".</summary>
    public static string ResetAllData() => ResetAllData(App.Settings?.Current?.Ui.AutoBackupFolder);

    internal static string ResetAllData(string? autoBackupFolder)
    {
        var backup = "";
        if (!string.IsNullOrWhiteSpace(autoBackupFolder))
        {
            Directory.CreateDirectory(autoBackupFolder);
            backup = Path.Combine(autoBackupFolder, $"CardScanSeller-before-reset-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            BackupZip(backup);
        }
        using (var db = new AppDbContext())
        {
            db.CardImages.RemoveRange(db.CardImages);
            db.Listings.RemoveRange(db.Listings);
            db.Cards.RemoveRange(db.Cards);
            db.ScanBatches.RemoveRange(db.ScanBatches);
            db.SaveChanges();
        }
        if (Directory.Exists(AppPaths.ImagesDirectory))
            foreach (var f in Directory.GetFiles(AppPaths.ImagesDirectory)) File.Delete(f);
        return backup;
    }
}
