/*
 * Wraps a ConcurrentQueue<object> with an optional upper bound on the number of items. Enqueue
 * checks the count and adds under _capacityLock, so concurrent producers cannot push the queue
 * past the capacity; it returns false when the queue is full. Dequeue, peek and the read methods
 * do not take the lock. Clear swaps in a new empty queue instead of draining the old one.
 */
using System;
using System.Collections;

namespace ValmeLor;

public class ConcurrentEventQueueSimple {
    private System.Collections.Concurrent.ConcurrentQueue<object> _queue;
    private int _capacity;
    private readonly object _capacityLock = new object();

    public ConcurrentEventQueueSimple()
    {
        _queue = new System.Collections.Concurrent.ConcurrentQueue<object>();
        _capacity = Int32.MaxValue;
    }

    public ConcurrentEventQueueSimple(int capacity)
    {
        _queue = new System.Collections.Concurrent.ConcurrentQueue<object>();
        _capacity = capacity;
    }

    public bool Enqueue(object item)
    {
        lock (_capacityLock)
        {
            // With capacity 3 and three items queued, Count 3 >= 3 rejects the item. Lowering the
            // capacity with SetCapacity below the current count keeps the existing items but
            // blocks new ones until enough are dequeued.
            if (_queue.Count >= _capacity)
            {
                return false;
            }
            _queue.Enqueue(item);
            return true;
        }
    }

    public bool TryDequeue(out object item)
    {
        var result = _queue.TryDequeue(out item);
        return result;
    }

    public bool TryPeek(out object item)
    {
        var result = _queue.TryPeek(out item);
        return result;
    }

    public void Clear()
    {
        lock (_capacityLock)
        {
            _queue = new System.Collections.Concurrent.ConcurrentQueue<object>();
        }
    }

    public int Count()
    {
        return _queue.Count;
    }

    public bool IsEmpty()
    {
        return _queue.IsEmpty;
    }

    public int GetCapacity()
    {
        return _capacity;
    }

    public void SetCapacity(int capacity)
    {
        lock (_capacityLock)
        {
            _capacity = capacity;
        }
    }

    // Enumerator
    public IEnumerator GetEnumerator()
    {
        foreach (var item in _queue)
        {
            yield return item;
        }
    }

    // Method to get all items as an array
    public object[] ToArray()
    {
        var result = _queue.ToArray();
        return result;
    }
}
