/*
 * Lists soft-deleted cards from the database, newest deletion first, and lets the user either
 * restore them to the queue or remove them permanently along with their image files. Each action
 * opens its own short-lived AppDbContext, saves, and then calls Reload to rebuild the list from
 * the database. Changed is set whenever a restore or purge has saved something, so whoever opened
 * the window can check it after closing and decide whether to refresh.
 */
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using CardScanSeller.Data;

namespace CardScanSeller.Views;

public partial class TrashWindow : Window
{
    public bool Changed { get; private set; }

    /// "最近删掉的"行：id 用看不见的列传出去，显示文本只有用户能认的信息。
    public class Row
    {
        public int Id { get; init; }
        public string Title { get; init; } = "";
        public string Deleted { get; init; } = "";
    }

    private static string L(string k) => Localization.Loc.Instance[k];
    private static string LF(string k, params object[] a) =>
        string.Format(Localization.Loc.Instance[k], a);

    public TrashWindow()
    {
        InitializeComponent();
        Reload();
    }

    private void Reload()
    {
        using var db = new AppDbContext();
        // The first Select fetches only the needed columns, and ToList ends the database query so
        // the string building below runs in memory. Example: year 2020, set Prizm, player Smith
        // and number 12 give "2020 Prizm Smith #12"; blank parts are dropped, and an empty number
        // adds no "#".
        var rows = db.Cards.Where(c => c.IsDeleted)
                           .OrderByDescending(c => c.DeletedUtc)
                           .Select(c => new
                           {
                               c.Id, c.Year, c.SetName, c.Player, c.CardNumber, c.DeletedUtc
                           }).ToList()
                           .Select(c => new Row
                           {
                               Id = c.Id,
                               Title = string.Join(" ", new[] { c.Year, c.SetName, c.Player,
                                   c.CardNumber.Length > 0 ? "#" + c.CardNumber : "" }
                                   .Where(s => !string.IsNullOrWhiteSpace(s))).Trim(),
                               Deleted = c.DeletedUtc?.ToLocalTime().ToString("g") ?? ""
                           })
                           .ToList();
        TrashList.ItemsSource = rows;
        EmptyNotice.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Yields the ids of the selected rows, or an empty list when nothing is selected, in which
    /// case each button handler returns early.
    /// </summary>
    private System.Collections.Generic.List<int> SelectedIds() =>
        TrashList.SelectedItems.Cast<Row>().Select(r => r.Id).ToList();

    /// 从垃圾桶拿回来——清掉删除标记，重新放回队列。
    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        var ids = SelectedIds();
        if (ids.Count == 0) return;
        using var db = new AppDbContext();
        foreach (var c in db.Cards.Where(c => ids.Contains(c.Id)))
        {
            c.IsDeleted = false;
            c.DeletedUtc = null;
            // InQueue is set as well, so a restored card goes back into the queue instead of only
            // leaving the trash.
            c.InQueue = true;
        }
        db.SaveChanges();
        Changed = true;
        Reload();
    }

    /// DB 行 + images 目录里的本地文件，永久丢失。listing 已在 eBay 上的
    /// 只在本地消失。
    private void DeleteForever_Click(object sender, RoutedEventArgs e)
    {
        var ids = SelectedIds();
        if (ids.Count == 0) return;
        if (MessageBox.Show(LF("Trash_ConfirmForever", ids.Count), L("Dlg_Confirm"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        Purge(ids);
        Reload();
    }

    private void Empty_Click(object sender, RoutedEventArgs e)
    {
        System.Collections.Generic.List<int> ids;
        using (var db = new AppDbContext())
        {
            // Collects every trashed id, not just the selected rows, so emptying works with
            // nothing selected.
            ids = db.Cards.Where(c => c.IsDeleted).Select(c => c.Id).ToList();
        }
        if (ids.Count == 0) return;
        if (MessageBox.Show(LF("Trash_ConfirmForever", ids.Count), L("Dlg_Confirm"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        Purge(ids);
        Reload();
    }

    private void Purge(System.Collections.Generic.List<int> ids)
    {
        using var db = new AppDbContext();
        // Include loads each card's images, so their file paths are known before the card row is
        // removed.
        foreach (var card in db.Cards.Where(c => ids.Contains(c.Id)).Include(c => c.Images).ToList())
        {
            foreach (var img in card.Images)
            {
                try
                {
                    // Blank paths and files that no longer exist are skipped, and a file that
                    // cannot be deleted stays on disk while its card row is still removed.
                    if (!string.IsNullOrEmpty(img.FilePath) && System.IO.File.Exists(img.FilePath))
                        System.IO.File.Delete(img.FilePath);
                }
                catch
                {
                    // 文件正被占用 / 权限问题 — DB 行照删。
                }
            }
            db.Cards.Remove(card);
        }
        // A single SaveChanges commits all the removals together, after every file has been tried.
        db.SaveChanges();
        Changed = true;
    }
}
