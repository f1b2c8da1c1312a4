/*
 * Keeps long keys in arrival order alongside a key-to-value map, so each key is queued once while
 * its value can still be replaced until it is taken out. set inserts or updates under
 * _capacityLock. It adds a key to the queue only the first time the key enters the map, and it
 * drops new keys once the queue count reaches the capacity. TryDequeue pops keys in arrival order
 * and returns the value the map holds at that moment. get, count, containsKey and enumeration read
 * only the map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using SharpRaven.Data;

namespace ValmeLor;

// Concurrent Queue with Duplicate Event Detection
public class ConcurrentEventQueue {
    private ConcurrentQueue<KeyValuePair<long, object>> _queue;
    private ConcurrentDictionary<long, object> _lookupDict;
    private int _capacity;
    private readonly object _capacityLock = new object();

    public ConcurrentEventQueue() {
        _queue = new ConcurrentQueue<KeyValuePair<long, object>>();
        _lookupDict = new ConcurrentDictionary<long, object>();
        _capacity = Int32.MaxValue;
    }

    public ConcurrentEventQueue(int capacity) {
        _queue = new ConcurrentQueue<KeyValuePair<long, object>>();
        _lookupDict = new ConcurrentDictionary<long, object>();
        _capacity = capacity;
    }

    public object get(long key) {
        if (_lookupDict.TryGetValue(key, out var value)) {
            return value;
        }
        return null;
    }

    public void set(long key, object value) {
        lock (_capacityLock) {
            if (value == null) {
                // Handle removal if needed
                _lookupDict.TryRemove(key, out _);
                return;
            }

            // For new entries, check if total enqueued is still at capacity
            if (_queue.Count >= _capacity && !_lookupDict.ContainsKey(key)) {
                return; // Queue at capacity
            }

            // This must be read before AddOrUpdate, because the key is always present afterwards;
            // it decides whether the key gets a queue slot.
            bool isNewKey = !_lookupDict.ContainsKey(key);

            _lookupDict.AddOrUpdate(key, value, (k, oldValue) => value);

            if (isNewKey) {
                _queue.Enqueue(new KeyValuePair<long, object>(key, value));
            }
        }
    }

    // Duplicate Event Detection
    public bool TryDequeue(out long key, out object value) {
        key = 0;
        value = null;

        while (_queue.TryDequeue(out var item)) {
            // A queued key that set(key, null) has taken out of the map is discarded here and the
            // loop moves on. The value returned is the latest one set, not the one stored in the
            // queue entry.
            if (_lookupDict.TryGetValue(item.Key, out var lookupValue)) {
                key = item.Key;
                value = lookupValue;
                _lookupDict.TryRemove(item.Key, out _);
                return true;
            }
        }
        return false;
    }

    public void removeAll() {
        lock (_capacityLock) {
            _queue = new ConcurrentQueue<KeyValuePair<long, object>>();
            _lookupDict.Clear();
        }
    }

    public int count() {
        return _lookupDict.Count;
    }

    // Enumerator
    public IEnumerator GetEnumerator() {
        foreach (var pair in _lookupDict) {
            yield return pair.Value;
        }
    }

    public bool containsKey(long key) {
        return _lookupDict.ContainsKey(key);
    }

    public int getCapacity() {
        return _capacity;
    }
}
