/*
 * Reads suggestion data once, when the shared instance is built, from a dict folder beside the
 * executable, then serves it as read-only lists. Load runs from the constructor. It fills the
 * plain term lists and three maps keyed by sport: teams from T{sport}.kacl, and sets and years
 * from each .kpro file named after its sport. TeamsFor, SetsFor and YearsFor look up those maps,
 * and the static Filter narrows any list to what has been typed.
 */
namespace CardScanSeller.Services;

using System.IO;

/// <summary>
/// Loads the bundled title dictionaries (sports .kpro + tag
/// lists .kacl) so catalogue fields can offer suggestions
/// as someone types.
///
/// File formats:
///   .kacl = one entry per line (plain text terms).
///   .kpro = tab-separated rows, "year<TAB>setName" (e.g.
///           "2015\t2015 Panini Prizm Football"); rows may be empty.
/// </summary>
public class DictionaryService
{
    readonly string _dir;
    public IReadOnlyList<string> Names { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> Sizes { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> SpecialFeatures { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> Subtitles { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> Memorabilia { get; private set; } = Array.Empty<string>();
    /// <summary>Grader codes offered in the Card Grader menu.</summary>
    public IReadOnlyList<string> Graders { get; } =
        new[] { "TELLERO", "PSA", "BGS", "SGC", "CSG", "HGA", "GMA", "KSA", "Raw / Ungraded" };

    /// <summary>
    /// Sport keys compare ignoring case, so "football" finds the "Football" entry.
    /// </summary>
    readonly Dictionary<string, List<string>> _teams = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<string>> _sets = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<string>> _years = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Collects every set name from every .kpro file, duplicates included; it is deduplicated only
    /// when SetsFor falls back to it.
    /// </summary>
    readonly List<string> _allSets = new();  // fallback when no sport selected

    public DictionaryService()
    {
        _dir = Path.Combine(AppContext.BaseDirectory, "Resources", "dict");
        // If Load throws partway, the lists assigned before the failure keep their data and the
        // rest stay empty.
        try { Load(); } catch { /* dictionaries are an enhancement; never fatal */ }
    }

    public static DictionaryService Instance { get; } = new();

    void Load()
    {
        // Without the folder every list stays empty, and every lookup returns an empty list.
        if (!Directory.Exists(_dir)) return;

        Names = ReadList("Names.kacl");
        Sizes = ReadList("Sizes.kacl");
        SpecialFeatures = ReadList("SpecialFeature.kacl");
        Subtitles = ReadList("SubTitles.kacl");
        Memorabilia = ReadList("Memorabilia.kacl");

        foreach (var sport in new[] { "Baseball", "Basketball", "Football", "Hockey", "Soccer" })
        {
            var teams = ReadList($"T{sport}.kacl");
            // A sport whose team file is missing or blank gets no key, so TeamsFor returns empty
            // for it.
            if (teams.Count > 0) _teams[sport] = teams.ToList();
        }

        foreach (var path in Directory.GetFiles(_dir, "*.kpro"))
        {
            var sport = Path.GetFileNameWithoutExtension(path);
            var sets = new List<string>();
            var years = new List<string>();
            foreach (var line in File.ReadLines(path))
            {
                var cols = line.Split('\t');
                // Rows with fewer than two tab columns, such as blank lines, are skipped. "2015\t"
                // still adds year 2015 but no set.
                if (cols.Length < 2) continue;
                var name = cols[1].Trim();
                var year = cols[0].Trim();
                if (year.Length > 0) years.Add(year);
                if (name.Length > 0)
                {
                    sets.Add(name);
                    _allSets.Add(name);
                }
            }
            // Years are deduplicated case-sensitively and sorted descending as strings, so "2015"
            // comes before "1999".
            _sets[sport] = sets.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s).ToList();
            _years[sport] = years.Distinct().OrderByDescending(y => y).ToList();
        }
    }

    public IReadOnlyList<string> TeamsFor(string? sport) =>
        sport != null && _teams.TryGetValue(sport, out var v) ? v : Array.Empty<string>();

    /// <summary>
    /// A null or unknown sport gets every set from all files, deduplicated and sorted again on each
    /// call.
    /// </summary>
    public IReadOnlyList<string> SetsFor(string? sport) =>
        sport != null && _sets.TryGetValue(sport, out var v)
            ? v
            : _allSets.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();

    public IReadOnlyList<string> YearsFor(string? sport) =>
        sport != null && _years.TryGetValue(sport, out var v) ? v : Array.Empty<string>();

    List<string> ReadList(string file)
    {
        var path = Path.Combine(_dir, file);
        if (!File.Exists(path)) return new();
        // Keeps the file order and keeps the first of any entries that differ only in case.
        return File.ReadAllLines(path)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Items starting with the query first, then contains — case-insensitive,
    /// capped at max.
    /// </summary>
    public static IReadOnlyList<string> Filter(
        IReadOnlyList<string> source, string? query, int max = 50)
    {
        if (source.Count == 0) return Array.Empty<string>();
        // A blank query returns the first max items in source order.
        if (string.IsNullOrWhiteSpace(query)) return source.Take(max).ToList();
        var q = query.Trim();
        var starts = source.Where(s => s.StartsWith(q, StringComparison.OrdinalIgnoreCase));
        // Excluding prefix matches here keeps an item from appearing twice. For query "pri" over
        // ["Spring", "Prizm"], the result is Prizm, then Spring.
        var contains = source.Where(s =>
            !s.StartsWith(q, StringComparison.OrdinalIgnoreCase) &&
            s.Contains(q, StringComparison.OrdinalIgnoreCase));
        return starts.Concat(contains).Take(max).ToList();
    }
}
