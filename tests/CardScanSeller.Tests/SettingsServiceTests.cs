/*
 * Tests SettingsService persistence in a fresh folder per test. Save writes secrets protected on
 * Windows but leaves the in-memory values in plaintext, and a new instance reads back the same
 * values. Prefixed secrets that cannot be decrypted stay unchanged, and an unreadable file falls
 * back to defaults.
 */
using System.Text.Json;
using CardScanSeller.Services;
using CardScanSeller.Services.Ai;
using CardScanSeller.Services.Hosting;

namespace CardScanSeller.Tests;

public class SettingsServiceTests
{
    /// <summary>
    /// A unique folder keeps each test's settings file apart from the others.
    /// </summary>
    private static string NewDir() => Path.Combine(TestData.Root, "settings-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void SaveThenLoadGivesTheSameValuesSecretsIncluded()
    {
        var dir = NewDir();
        var first = new SettingsService(dir);
        // No file exists yet, so this is a first run.
        Assert.True(first.IsFirstRun);
        var s = first.Current;
        (s.Ebay.ClientSecret, s.Ebay.RefreshToken, s.Ai.ClaudeApiKey, s.Ai.GeminiApiKey) = ("cs", "rt", "ck", "gk");
        (s.Ai.XimilarApiKey, s.ImageHost.CustomAuthHeader, s.Website.ApiKey, s.Website.DeviceToken) = ("xk", "Bearer h", "wk", "dt");
        s.Ebay.UseSandbox = false;
        s.Ebay.TitleParts = ["Player", "Year"];
        s.Ebay.DescriptionBlocks.Add(new() { Key = "k", Html = "<b>x</b>" });
        (s.Ai.Provider, s.ImageHost.Provider, s.Scanner.Dpi) = (AiProvider.Ximilar, ImageHostProvider.Custom, 600);
        (s.Ui.AutoBackupFolder, s.Catalog.NextDesktopSkuSeq) = ("/backups", 42);
        // The serialized snapshot is compared after saving and after reloading, covering every
        // section at once.
        var before = JsonSerializer.Serialize(s);

        first.Save();
        Assert.Equal(before, JsonSerializer.Serialize(s)); // the services keep using plaintext
        if (OperatingSystem.IsWindows()) // DPAPI exists only there; elsewhere Protect keeps plaintext
            Assert.DoesNotContain("\"xk\"", File.ReadAllText(first.FilePath));
        var second = new SettingsService(dir);
        Assert.False(second.IsFirstRun);
        Assert.Equal(before, JsonSerializer.Serialize(second.Current));
    }

    [Fact]
    public void UndecryptableSecretComesBackUnchangedAndABrokenFileGivesDefaults()
    {
        var dir = NewDir();
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, SettingsService.FileName);
        // Both values carry the DPAPI: prefix but cannot be decrypted, so they must come back
        // exactly as stored.
        File.WriteAllText(path, """{"Ai":{"XimilarApiKey":"DPAPI:AAAA"},"Website":{"ApiKey":"DPAPI:%%"}}""");
        var s = new SettingsService(dir).Current;
        Assert.Equal("DPAPI:AAAA", s.Ai.XimilarApiKey);
        Assert.Equal("DPAPI:%%", s.Website.ApiKey);

        File.WriteAllText(path, "{ broken");
        var broken = new SettingsService(dir);
        // A file that exists but cannot be parsed is not a first run, yet every value is the
        // default, such as 300 dpi.
        Assert.False(broken.IsFirstRun);
        Assert.Equal(300, broken.Current.Scanner.Dpi);
    }
}
