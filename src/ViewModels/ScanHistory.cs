using System.Collections.ObjectModel;

namespace CardScanSeller.ViewModels;

/// <summary>A key and its shown label, for filter combos.</summary>
public record FilterOption(string Key, string Label);

/// <summary>One scan batch of the scan history with its cards.</summary>
public class ScanSessionVm
{
    public string BatchId { get; init; } = "";
    public string Label { get; init; } = "";
    public DateTime ScannedLocal { get; init; }
    public List<Card> Cards { get; } = new();
    public string Header => $"{ScannedLocal:HH:mm} · {Label} ({Cards.Count})";
}

/// <summary>One day of the scan history.</summary>
public class ScanDayVm
{
    public DateTime Date { get; init; }
    public ObservableCollection<ScanSessionVm> Sessions { get; } = new();
    public string Header => $"{Date:yyyy-MM-dd} ({Sessions.Sum(s => s.Cards.Count)})";
}

/// <summary>Year → month → day tree of the scan history.</summary>
public class ScanDateNode
{
    public string Name { get; init; } = "";
    public ObservableCollection<ScanDateNode> Children { get; } = new();
    public ScanDayVm? Day { get; init; }
}
