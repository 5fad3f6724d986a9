/*
 * A List that owns its items. Elements leaving through the indexer setter, Remove, RemoveAt,
 * RemoveRange or Clear are disposed, and Dispose clears and disposes everything once. These
 * members hide the List members rather than override them, so calls made through a List<T> or
 * IList<T> reference remove items without disposing them. Add, Insert and AddRange only forward to
 * the base list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace FidoKeyManager.Components;

public class DisposableList<T> : List<T>, IDisposable where T : IDisposable
{
    private bool _disposed;

    public DisposableList()
    {
    }

    public DisposableList(int capacity) : base(capacity)
    {
    }

    public DisposableList(IEnumerable<T> collection) : base(collection ?? throw new ArgumentNullException(nameof(collection)))
    {
    }

    public new T this[int index]
    {
        get { return base[index]; }
        set
        {
            if (index < 0 || index >= Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            var old = base[index];
            base[index] = value;
            // The replaced item is disposed only after the new one has been stored.
            DisposeItemSafely(old);
        }
    }

    public new void Add(T item)
    {
        base.Add(item);
    }

    public new void Insert(int index, T item)
    {
        base.Insert(index, item);
    }

    public new bool Remove(T item)
    {
        int idx = base.IndexOf(item);
        if (idx < 0) return false;

        // The stored instance at the first matching index is the one disposed, which matters when
        // the argument only compares equal to it.
        var toDispose = base[idx];
        bool removed = base.Remove(item);
        if (removed)
        {
            DisposeItemSafely(toDispose);
        }
        return removed;
    }

    public new void RemoveAt(int index)
    {
        var toDispose = base[index];
        base.RemoveAt(index);
        DisposeItemSafely(toDispose);
    }

    public new void RemoveRange(int index, int count)
    {
        if (count <= 0)
        {
            // Zero or negative counts go straight to the base method, which applies its own
            // argument checks.
            base.RemoveRange(index, count);
            return;
        }

        if (index < 0 || count < 0 || index + count > Count)
        {
            throw new ArgumentOutOfRangeException();
        }

        // dispose the elements removed by this operation
        for (int i = index; i < index + count; i++)
        {
            DisposeItemSafely(base[i]);
        }
        base.RemoveRange(index, count);
    }

    public new void Clear()
    {
        // dispose all items then clear
        for (int i = 0; i < Count; i++)
        {
            DisposeItemSafely(base[i]);
        }
        base.Clear();
    }

    public new void AddRange(IEnumerable<T> collection)
    {
        base.AddRange(collection);
    }

    protected virtual void DisposeItemSafely(T item)
    {
        // Exceptions are swallowed so that one faulty item cannot stop Clear or RemoveRange from
        // disposing the rest; null items are skipped.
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
        // A second call returns at once.
        if (_disposed) return;
        Clear(); // dispose everything
        _disposed = true;
        GC.SuppressFinalize(this);
    }

}
