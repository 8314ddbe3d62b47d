using CommunityToolkit.Mvvm.ComponentModel;
using CardScanSeller.Services.Ebay;

namespace CardScanSeller.ViewModels;

/// <summary>eBay publishing, revising, ending, tracking, sync and the Listings page (JOBS § E).</summary>
public partial class MainViewModel
{
    public string ListingFilter { get => _listingFilter; set => SetProperty(ref _listingFilter, value); }
    public string ListingSearch { get => _listingSearch; set => SetProperty(ref _listingSearch, value); }
    [ObservableProperty] public partial DateTime? ListingsFrom { get; set; }
    [ObservableProperty] public partial DateTime? ListingsTo { get; set; }
    public string PendingEndBanner { get => _pendingEndBanner; set => SetProperty(ref _pendingEndBanner, value); }

    private Task PublishToEbay() => throw new NotImplementedException("JOBS § E");
    private Task RetryFailedBatch() => throw new NotImplementedException("JOBS § E");
    private void ReviseEbay(Card? card) => throw new NotImplementedException("JOBS § E");
    private void EndEbay(Card? card) => throw new NotImplementedException("JOBS § E");
    private void UploadTracking(Card? card) => throw new NotImplementedException("JOBS § E");
    private Task SyncEbay() => throw new NotImplementedException("JOBS § E");
    private void ApplySyncToMemory(EbayService.SyncResult r) => throw new NotImplementedException("JOBS § E");
    private decimal EstimateEbayFee(decimal total, bool includePerOrderFee) => throw new NotImplementedException("JOBS § E");
    private void PreviewDescription() => throw new NotImplementedException("JOBS § E");
    private void OpenListingUrl(Listing? listing) => throw new NotImplementedException("JOBS § E");
    private static void ClearDeletedListing(Listing? listing, bool ebayEndFailed, bool telleroDelistFailed) => throw new NotImplementedException("JOBS § E");
    private void RefreshPendingEndBanner() => throw new NotImplementedException("JOBS § E");
    private Task RetryPendingTakedowns() => throw new NotImplementedException("JOBS § E");
    private void RefreshListings() => throw new NotImplementedException("JOBS § E");
}
