using System.Windows;
using System.Windows.Input;
using CardScanSeller.ViewModels;

namespace CardScanSeller.Views;

public partial class MainWindow : Window
{
    /// <summary>The page names of the nav bar (MainViewModel.CurrentPage values).</summary>
    public static readonly string[] Pages = { "Cards", "Grid", "Scan", "Listings", "Location", "Messages", "Sales", "Templates" };

    public MainWindow() => InitializeComponent();

    private MainViewModel Vm => (MainViewModel)DataContext;

    // FindBySku is a method, not a command, so the SKU box calls it from here.
    private void FindSku_Click(object sender, RoutedEventArgs e) => Vm.FindBySku(SkuBox.Text);

    // A barcode scanner types the SKU and ends with Enter.
    private void SkuBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Vm.FindBySku(SkuBox.Text);
    }

    // A TreeView's SelectedItem cannot be bound, so the chosen node is handed over here.
    private void LocationTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        => Vm.SelectedLocationNode = e.NewValue as LocationNode;
}
