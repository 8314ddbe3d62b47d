using CommunityToolkit.Mvvm.ComponentModel;
using CardScanSeller.Services;

namespace CardScanSeller.ViewModels;

/// <summary>Cards page: filters, counts, editing and images (JOBS § C).</summary>
public partial class MainViewModel
{
    public IReadOnlyList<FilterOption> LocationStatusFilters { get; }

    public Card? SelectedCard
    {
        get => _selectedCard;
        set
        {
            if (!SetProperty(ref _selectedCard, value)) return;
            GalleryImages.Clear();
            if (value != null) foreach (var i in value.Images) GalleryImages.Add(i);
            RefreshSportSuggestions();
            OnPropertyChanged(nameof(CurrentStep));
        }
    }
    private Card? _selectedCard;

    public string SearchText { get => _searchText; set { if (SetProperty(ref _searchText, value)) ApplyFilter(); } }
    public string StatusFilter { get => _statusFilter; set { if (SetProperty(ref _statusFilter, value)) ApplyFilter(); } }
    public IReadOnlyList<string> TeamSuggestions { get => _teamSuggestions; set => SetProperty(ref _teamSuggestions, value); }
    public IReadOnlyList<string> SetSuggestions { get => _setSuggestions; set => SetProperty(ref _setSuggestions, value); }
    public IReadOnlyList<string> YearSuggestions { get => _yearSuggestions; set => SetProperty(ref _yearSuggestions, value); }
    public string CurrentPage { get => _currentPage; set { if (SetProperty(ref _currentPage, value)) OnPageChanged(); } }

    [ObservableProperty] public partial bool FilterRookie { get; set; }
    [ObservableProperty] public partial bool FilterAuto { get; set; }
    [ObservableProperty] public partial bool FilterMem { get; set; }
    [ObservableProperty] public partial bool FilterSerial { get; set; }
    partial void OnFilterRookieChanged(bool value) => ApplyFilter();
    partial void OnFilterAutoChanged(bool value) => ApplyFilter();
    partial void OnFilterMemChanged(bool value) => ApplyFilter();
    partial void OnFilterSerialChanged(bool value) => ApplyFilter();

    public int TotalCount => _all.Count;
    public int DraftCount => _all.Count(c => c.Status == CardStatus.Draft);
    public int ReadyCount => _all.Count(c => c.Status == CardStatus.ReadyToList);
    public int ListedCount => _all.Count(c => c.Status == CardStatus.Listed);
    public int SoldCount => _all.Count(c => c.Status == CardStatus.Sold);
    public int QueueCount => _all.Count(c => c.InQueue);
    public decimal InventoryValue => _all.Where(c => c.Status != CardStatus.Sold).Sum(c => c.Price * c.Quantity);
    private IEnumerable<Card> Stale => _all.Where(c => c.Status == CardStatus.Listed
        && c.Listing?.PublishedUtc is { } p && p < DateTime.UtcNow.AddDays(-90));
    public int StaleCount => Stale.Count();
    public decimal StaleValue => Stale.Sum(c => c.Price * c.Quantity);

    private bool CanRunHeavy() => throw new NotImplementedException("JOBS § C");
    /// <summary>Refreshes the collections of the page being shown.</summary>
    private void OnPageChanged()
    {
        switch (CurrentPage)
        {
            case "Cards": case "Grid": ApplyFilter(); break;
            case "Scan": RefreshScanHistory(); break;
            case "Listings": RefreshListings(); break;
            case "Location": RefreshLocation(); break;
            case "Messages": RefreshMessages(); break;
            case "Sales": RefreshSales(); break;
        }
    }
    private void SaveCard() => throw new NotImplementedException("JOBS § C");
    private void SaveAllGrid() => throw new NotImplementedException("JOBS § C");
    private void Undo() => throw new NotImplementedException("JOBS § C");
    private Task DeleteCard() => throw new NotImplementedException("JOBS § C");
    private void OpenTrash() => throw new NotImplementedException("JOBS § C");
    private void SetSelectedStatus(string? status) => throw new NotImplementedException("JOBS § C");
    private Task MarkSold() => throw new NotImplementedException("JOBS § C");
    private void FileToBox(IReadOnlyList<Card> cards) => throw new NotImplementedException("JOBS § C");
    private void GenerateSku() => throw new NotImplementedException("JOBS § C");
    private Task ScanSide(CardSide side) => throw new NotImplementedException("JOBS § C");
    private void ImportSide(CardSide side) => throw new NotImplementedException("JOBS § C");
    private void RemoveSide(CardSide side) => throw new NotImplementedException("JOBS § C");
    private Task AddExtra(bool scan) => throw new NotImplementedException("JOBS § C");
    private void RemoveImage(CardImage? image) => throw new NotImplementedException("JOBS § C");
    private void OpenSettings() => throw new NotImplementedException("JOBS § C");
}
