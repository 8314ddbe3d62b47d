using System.Resources;

namespace CardScanSeller.Localization;

/// <summary>UI strings from the string table (Strings.resx); an unknown key returns the key itself.</summary>
public class Loc
{
    public static Loc Instance { get; } = new();

    private readonly ResourceManager _rm = new("CardScanSeller.Localization.Strings", typeof(Loc).Assembly);

    public string CurrentLang => "en";

    public string this[string key] => _rm.GetString(key) ?? key;
}
