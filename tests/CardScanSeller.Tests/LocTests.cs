/*
 * Checks the localization table. A known key returns translated text, and an unknown key returns
 * the key itself. Every literal key passed to a lookup anywhere in the app's source must resolve
 * to text.
 */
using System.Text.RegularExpressions;
using CardScanSeller.Localization;

namespace CardScanSeller.Tests;

public class LocTests
{
    [Fact]
    public void KnownKeyReadsTheTableAndUnknownKeyReturnsTheKey()
    {
        Assert.Equal("en", Loc.Instance.CurrentLang);
        Assert.NotEqual("St_StatusReady", Loc.Instance["St_StatusReady"]);
        Assert.Equal("No_Such_Key", Loc.Instance["No_Such_Key"]);
    }

    [Fact]
    public void EveryKeyUsedInTheSourceHasAText()
    {
        // Climbs five folders from the test output directory to reach the repository's src folder,
        // so the check depends on that depth.
        var src = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src");
        // Only literal keys are found: arguments to L, LF or L2, or to the Loc.Instance indexer,
        // shaped as letters, an underscore, then letters, digits or underscores.
        var used = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\b(?:L|LF|L2)\(""([A-Za-z]+_[A-Za-z0-9_]+)""|Loc\.Instance\[""([A-Za-z]+_[A-Za-z0-9_]+)""\]"))
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
            .Distinct().ToList();
        Assert.NotEmpty(used);
        // A lookup that returns its own key marks a key with no text.
        Assert.Empty(used.Where(k => Loc.Instance[k] == k));
    }
}
