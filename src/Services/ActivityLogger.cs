using System.Text.Json;
using CardScanSeller.Data;

namespace CardScanSeller.Services;

/// <summary>Writes the Messages page entries. A logging failure never breaks the caller.</summary>
public static class ActivityLogger
{
    public static void Log(ActivityType type, string title, string details, string status, int cardId = 0) =>
        Write(new ActivityLog { Type = type, Title = title, Details = details, Status = status, CardId = cardId });

    /// <summary>One entry for a whole batch; its rows are kept as JSON for the Messages page.</summary>
    public static void LogBatch(ActivityType type, string title, List<ActivityItem> items) =>
        Write(new ActivityLog
        {
            Type = type, Title = title, Details = string.Join("; ", items.Select(i => $"{i.Op}: {i.Card}")),
            Status = items.Count.ToString(), ItemsJson = JsonSerializer.Serialize(items)
        });

    public static List<ActivityItem> ItemsOf(ActivityLog log)
    {
        try { return string.IsNullOrEmpty(log.ItemsJson) ? new() : JsonSerializer.Deserialize<List<ActivityItem>>(log.ItemsJson) ?? new(); }
        catch { return new(); }
    }

    private static void Write(ActivityLog entry)
    {
        try
        {
            entry.CreatedUtc = DateTime.UtcNow;
            using var db = new AppDbContext();
            db.ActivityLogs.Add(entry);
            db.SaveChanges();
        }
        catch { }
    }
}
