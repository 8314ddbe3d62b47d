using System.Text.Json;
using CardScanSeller.Services.Ai;
using CardScanSeller.Services.Ebay;
using CardScanSeller.Services.Hosting;
using CardScanSeller.Services.Website;

namespace CardScanSeller.Services;

/// <summary>Everything in config.json.</summary>
public class AppSettings
{
    public EbayOptions Ebay { get; set; } = new();
    public AiOptions Ai { get; set; } = new();
    public ImageHostOptions ImageHost { get; set; } = new();
    public WebsiteOptions Website { get; set; } = new();
    public ScannerOptions Scanner { get; set; } = new();
    public UiOptions Ui { get; set; } = new();
    public CatalogOptions Catalog { get; set; } = new();
}

public class UiOptions
{
    /// <summary>Folder for the automatic backup ZIPs (on exit and before a reset); blank = off.</summary>
    public string AutoBackupFolder { get; set; } = "";
}

public class CatalogOptions
{
    /// <summary>Durable floor of the DESKTOP-NNNNNNN counter (see SkuGenerator).</summary>
    public int NextDesktopSkuSeq { get; set; }
}

/// <summary>Loads and saves config.json in the data folder; secret fields are stored DPAPI-protected.</summary>
public class SettingsService
{
    public const string FileName = "config.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string FilePath { get; }
    public AppSettings Current { get; }
    /// <summary>True when no settings file existed before this start (first run).</summary>
    public bool IsFirstRun { get; }

    public SettingsService(string? directory = null)
    {
        FilePath = Path.Combine(directory ?? AppPaths.DataDirectory, FileName);
        IsFirstRun = !File.Exists(FilePath);
        AppSettings? loaded = null;
        try { if (!IsFirstRun) loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json); }
        catch { }
        Current = loaded ?? new AppSettings();
        ApplyToSecrets(Current, Secrets.Unprotect);
    }

    public void Save()
    {
        // The protected copy is written; Current keeps the plaintext the services use.
        var copy = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(Current, Json), Json)!;
        ApplyToSecrets(copy, Secrets.Protect);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(copy, Json));
    }

    private static void ApplyToSecrets(AppSettings s, Func<string, string> f)
    {
        s.Ebay.ClientSecret = f(s.Ebay.ClientSecret);
        s.Ebay.RefreshToken = f(s.Ebay.RefreshToken);
        s.Ai.ClaudeApiKey = f(s.Ai.ClaudeApiKey);
        s.Ai.GeminiApiKey = f(s.Ai.GeminiApiKey);
        s.Ai.XimilarApiKey = f(s.Ai.XimilarApiKey);
        s.ImageHost.CustomAuthHeader = f(s.ImageHost.CustomAuthHeader);
        s.Website.ApiKey = f(s.Website.ApiKey);
        s.Website.DeviceToken = f(s.Website.DeviceToken);
    }
}
