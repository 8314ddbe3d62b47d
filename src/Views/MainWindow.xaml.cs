using System.Windows;

namespace CardScanSeller.Views;

public partial class MainWindow : Window
{
    /// <summary>The page names of the nav bar (MainViewModel.CurrentPage values).</summary>
    public static readonly string[] Pages = { "Cards", "Grid", "Scan", "Listings", "Location", "Messages", "Sales", "Templates" };

    public MainWindow() => InitializeComponent();
}
