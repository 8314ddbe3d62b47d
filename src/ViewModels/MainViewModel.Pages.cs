using CommunityToolkit.Mvvm.ComponentModel;

namespace CardScanSeller.ViewModels;

/// <summary>Templates, Messages, Location and Sales pages, data files and updates (JOBS § G).</summary>
public partial class MainViewModel
{
    public string LocationSearch { get => _locationSearch; set => SetProperty(ref _locationSearch, value); }
    public string LocationStatusFilter { get => _locationStatusFilter; set => SetProperty(ref _locationStatusFilter, value); }
    public string MessageTypeFilter { get => _messageTypeFilter; set => SetProperty(ref _messageTypeFilter, value); }
    public string MessageSearch { get => _messageSearch; set => SetProperty(ref _messageSearch, value); }
    public string UpdateBanner { get => _updateBanner; set => SetProperty(ref _updateBanner, value); }
    [ObservableProperty] public partial DateTime? SalesFrom { get; set; }
    [ObservableProperty] public partial DateTime? SalesTo { get; set; }

    private void LoadBlocks() => throw new NotImplementedException("JOBS § G");
    private void AddBlock() => throw new NotImplementedException("JOBS § G");
    private void RemoveBlock(DescriptionBlockVm? block) => throw new NotImplementedException("JOBS § G");
    private void MoveBlock(DescriptionBlockVm? block, int delta) => throw new NotImplementedException("JOBS § G");
    private void SaveBlocks() => throw new NotImplementedException("JOBS § G");
    private void PreviewBlocks() => throw new NotImplementedException("JOBS § G");
    private void RestoreBlocks() => throw new NotImplementedException("JOBS § G");
    private void SwitchTemplateTarget(bool tellero) => throw new NotImplementedException("JOBS § G");
    private Task SyncTemplatesFromWeb() => throw new NotImplementedException("JOBS § G");
    private void OpenWebTemplate() => throw new NotImplementedException("JOBS § G");
    private void ExportLog() => throw new NotImplementedException("JOBS § G");
    private void ClearOldLog() => throw new NotImplementedException("JOBS § G");
    private void PrintShippingLabel(Card? card) => throw new NotImplementedException("JOBS § G");
    private void PrintPackingInsert(Card? card) => throw new NotImplementedException("JOBS § G");
    private void ExportCsv() => throw new NotImplementedException("JOBS § G");
    private void ImportCsv() => throw new NotImplementedException("JOBS § G");
    private void ExportSold() => throw new NotImplementedException("JOBS § G");
    private void Backup() => throw new NotImplementedException("JOBS § G");
    private void Restore() => throw new NotImplementedException("JOBS § G");
    private Task UpdateNow() => throw new NotImplementedException("JOBS § G");
    private Task CheckUpdateManual() => throw new NotImplementedException("JOBS § G");
    private void RefreshLocation() => throw new NotImplementedException("JOBS § G");
    private void RefreshMessages() => throw new NotImplementedException("JOBS § G");
    private void RefreshSales() => throw new NotImplementedException("JOBS § G");
}
