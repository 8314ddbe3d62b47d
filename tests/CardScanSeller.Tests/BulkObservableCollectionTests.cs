/*
 * Checks that ReplaceAll puts in the new items with a single Reset notice instead of one notice
 * per item, followed by the Count and indexer property changes in that order.
 */
using System.Collections.Specialized;
using CardScanSeller.ViewModels;

namespace CardScanSeller.Tests;

public class BulkObservableCollectionTests
{
    [Fact]
    public void ReplaceAllRaisesOneResetAndTheCountChange()
    {
        var c = new BulkObservableCollection<int> { 1, 2 };
        var actions = new List<NotifyCollectionChangedAction>();
        var props = new List<string?>();
        c.CollectionChanged += (_, e) => actions.Add(e.Action);
        ((System.ComponentModel.INotifyPropertyChanged)c).PropertyChanged += (_, e) => props.Add(e.PropertyName);

        c.ReplaceAll(new[] { 7, 8, 9 });

        Assert.Equal(new[] { 7, 8, 9 }, c);
        // Exactly one Reset, with no Add or Remove notices, so bound views redraw once.
        Assert.Equal(new[] { NotifyCollectionChangedAction.Reset }, actions);
        Assert.Equal(new[] { "Count", "Item[]" }, props);
    }
}
