/*
 * Wraps a persisted description block as a bindable editor row, and ToModel turns the edited
 * values back into a block.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CardScanSeller.Services.Ebay;

namespace CardScanSeller.ViewModels;

/// One description block as shown in the editor.
public partial class DescriptionBlockVm : ObservableObject
{
    public string Key { get; set; } = "";

    /// <summary>
    /// The constructor taking a block assigns these backing fields directly, so loading raises no
    /// change notifications.
    /// </summary>
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _html = "";
    [ObservableProperty] private bool _enabled = true;

    public DescriptionBlockVm() { }

    /// From a persisted block.
    public DescriptionBlockVm(DescriptionBlock b) { Key = b.Key; _title = b.Title; _html = b.Html; _enabled = b.Enabled; }

    /// <summary>
    /// Builds a fresh model from the current property values, so edits made through the bindings
    /// are what get saved.
    /// </summary>
    public DescriptionBlock ToModel() => new()
    {
        Key = Key,
        Title = Title,
        Html = Html,
        Enabled = Enabled
    };
}
