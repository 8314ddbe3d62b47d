namespace CardScanSeller.Services;

/// <summary>Where the database, images, settings and logs live. A pointer file in the default
/// folder names a folder the data was moved to.</summary>
public static class AppPaths
{
    public static string DefaultDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CardScanSeller");

    private static string PointerFile => Path.Combine(DefaultDataDirectory, "datadir.txt");

    public static string DataDirectory
    {
        get
        {
            try
            {
                if (File.Exists(PointerFile))
                {
                    var dir = File.ReadAllText(PointerFile).Trim();
                    if (dir.Length > 0) return dir;
                }
            }
            catch { }
            return DefaultDataDirectory;
        }
    }

    public static bool IsRelocated =>
        !string.Equals(Path.GetFullPath(DataDirectory), Path.GetFullPath(DefaultDataDirectory), StringComparison.OrdinalIgnoreCase);

    public static string ImagesDirectory => Path.Combine(DataDirectory, "images");

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(ImagesDirectory);
    }

    /// <summary>Copies the database, images and settings to targetDir, then points there
    /// (the default folder removes the pointer). The app restarts afterwards.</summary>
    public static void MoveDataTo(string targetDir)
    {
        var source = DataDirectory;
        Directory.CreateDirectory(targetDir);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var name in new[] { "cards.db", SettingsService.FileName })
        {
            var from = Path.Combine(source, name);
            if (File.Exists(from)) File.Copy(from, Path.Combine(targetDir, name), true);
        }
        var images = Path.Combine(targetDir, "images");
        Directory.CreateDirectory(images);
        if (Directory.Exists(ImagesDirectory))
            foreach (var f in Directory.GetFiles(ImagesDirectory))
                File.Copy(f, Path.Combine(images, Path.GetFileName(f)), true);
        Directory.CreateDirectory(DefaultDataDirectory);
        if (string.Equals(Path.GetFullPath(targetDir), Path.GetFullPath(DefaultDataDirectory), StringComparison.OrdinalIgnoreCase))
            File.Delete(PointerFile);
        else
            File.WriteAllText(PointerFile, Path.GetFullPath(targetDir));
    }
}
