/*
 * Checks ActivityLogger against a freshly reset database. A Log row keeps its type, title,
 * details, status, card id and a current UTC time. A LogBatch row keeps its items, so ItemsOf
 * gives back the same JSON. ItemsOf returns an empty list for a row without items or with
 * unreadable JSON. Logging after the database is deleted is expected not to throw.
 */
using System.Text.Json;
using CardScanSeller.Data;
using CardScanSeller.Services;

namespace CardScanSeller.Tests;

public class ActivityLoggerTests
{
    [Fact]
    public void LogAndLogBatchWriteRowsWhoseItemsReadBack()
    {
        TestData.ResetDatabase();
        ActivityLogger.Log(ActivityType.Sale, "Sold", "details", "OK", 7);
        var items = new List<ActivityItem>
        {
            new() { Op = "Publish", Status = "OK", Card = "A", CardId = 1 },
            new() { Op = "Publish", Status = "Failed", Card = "B", CardId = 2 },
        };
        ActivityLogger.LogBatch(ActivityType.Ebay, "Batch", items);

        using (var db = new AppDbContext())
        {
            var logs = db.ActivityLogs.OrderBy(l => l.Id).ToList();
            Assert.Equal(2, logs.Count);
            var one = logs[0];
            Assert.Equal((ActivityType.Sale, "Sold", "details", "OK", 7), (one.Type, one.Title, one.Details, one.Status, one.CardId));
            // The one-minute margin keeps a slow test run from failing.
            Assert.True((DateTime.UtcNow - one.CreatedUtc).Duration() < TimeSpan.FromMinutes(1));
            Assert.Equal(ActivityType.Ebay, logs[1].Type);
            // Comparing the serialized forms checks every field of every item, in order, in one
            // step.
            Assert.Equal(JsonSerializer.Serialize(items), JsonSerializer.Serialize(ActivityLogger.ItemsOf(logs[1])));
            Assert.Empty(ActivityLogger.ItemsOf(one));
            Assert.Empty(ActivityLogger.ItemsOf(new ActivityLog { ItemsJson = "not json" }));
            db.Database.EnsureDeleted();
        }
        ActivityLogger.Log(ActivityType.Error, "no table", "", ""); // must not throw
    }
}
