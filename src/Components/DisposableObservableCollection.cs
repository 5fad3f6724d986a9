/*
 * An ObservableCollection that disposes items when they leave it. Because it overrides the
 * protected hooks, Remove, RemoveAt, Clear and indexer assignment all dispose items through any
 * reference type. Moving an item does not dispose it.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace FidoKeyManager.Components;

public class DisposableObservableCollection<T> : ObservableCollection<T>, IDisposable where T : IDisposable
{
    private bool _disposed;

    public DisposableObservableCollection()
    {
    }

    public DisposableObservableCollection(IEnumerable<T> collection)
        : base(collection)
    {
    }

    public DisposableObservableCollection(List<T> list)
        : base(list)
    {
    }

    protected override void RemoveItem(int index)
    {
        T item = this[index];
        // Disposal comes after the base call, so the change notification is raised while the item
        // is still usable.
        base.RemoveItem(index);
        DisposeItemSafely(item);
    }

    protected override void ClearItems()
    {
        foreach (var item in this)
        {
            DisposeItemSafely(item);
        }
        base.ClearItems();
    }

    protected override void SetItem(int index, T item)
    {
        T oldItem = this[index];
        base.SetItem(index, item);
        DisposeItemSafely(oldItem);
    }

    /// <summary>
    /// Dispose errors are swallowed so that clearing continues past a failing item.
    /// </summary>
    private static void DisposeItemSafely(T item)
    {
        try
        {
            item?.Dispose();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        if (_disposed) return;

        this.Clear();

        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
