namespace CardScanSeller.Models;

/// <summary>One entry of the Messages page; a batch entry keeps its rows in ItemsJson.</summary>
public class ActivityLog
{
    public int Id { get; set; }
    public ActivityType Type { get; set; }
    public string Title { get; set; } = "";
    public string Details { get; set; } = "";
    public string Status { get; set; } = "";
    public int CardId { get; set; }
    public string ItemsJson { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>One row of a batch log entry.</summary>
public class ActivityItem
{
    public string Op { get; set; } = "";
    public string Status { get; set; } = "";
    public string Card { get; set; } = "";
    public int CardId { get; set; }
}

public class ScanBatch
{
    public string BatchId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime ScannedUtc { get; set; } = DateTime.UtcNow;
    public string Label { get; set; } = "";
}

public class ScannerOptions
{
    public int Dpi { get; set; } = 300;
    public bool Color { get; set; } = true;
    public bool ShowDeviceUi { get; set; }
    public bool UseDuplex { get; set; }
    public string PreferredSource { get; set; } = "";
}

public static class CardCategories
{
    public static IReadOnlyList<string> All { get; } = new[]
        { "Baseball", "Basketball", "Football", "Hockey", "Soccer", "Pokemon", "Magic: The Gathering", "Yu-Gi-Oh!", "Other" };
}
