/*
 * Holds one card's batch-publish outcome for display, where StatusText is computed from the
 * success flag rather than stored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CardScanSeller.Localization;
using CardScanSeller.Models;

namespace CardScanSeller.ViewModels;

/// 批量上架一行的结果。显示文字在属性里定死，进 UI 前先翻好。
public sealed class BatchPublishResult : ObservableObject
{
    public Card Card { get; }

    public BatchPublishResult(Card card) => Card = card;

    public string Title => Card.DisplayTitle;

    public bool Success
    {
        get => _success;
        // StatusText has no setter, so it is re-announced here only when SetProperty reports a
        // real change of the flag.
        set { if (SetProperty(ref _success, value)) OnPropertyChanged(nameof(StatusText)); }
    }
    private bool _success;

    public string? Error { get => _error; set => SetProperty(ref _error, value); }
    private string? _error;

    public string StatusText => Loc.Instance[_success ? "St_Listed" : "Lst_Error"];
}
