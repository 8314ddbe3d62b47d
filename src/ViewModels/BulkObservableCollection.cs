/*
 * Swaps a collection's whole contents while raising a single Reset notification instead of one
 * event per added item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace CardScanSeller.ViewModels;

public class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(System.Collections.Generic.IEnumerable<T> items)
    {
        // Writing to the inner Items list raises no events; the three notices below then tell
        // bindings once that count, indexer and contents all changed.
        Items.Clear();
        foreach (var item in items)
            Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
