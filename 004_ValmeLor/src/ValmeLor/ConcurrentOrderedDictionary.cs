/*
 * Maps long keys to values in a ConcurrentDictionary with an optional cap on the number of keys.
 * Enumeration yields values in the dictionary's own order; no insertion order is recorded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;

namespace ValmeLor;

public class ConcurrentOrderedDictionary {
    private ConcurrentDictionary<long, object> _dictionary;
    private int _capacity;

    public ConcurrentOrderedDictionary() {
        _dictionary = new ConcurrentDictionary<long, object>();
        _capacity = Int32.MaxValue;
    }

    public ConcurrentOrderedDictionary(int capacity) {
        _dictionary = new ConcurrentDictionary<long, object>();
        _capacity = capacity;
    }

    public object get(long key) {
        if (_dictionary.TryGetValue(key, out var value)) {
            return value;
        }
        return null;
    }

    public void set(long key, object value) {
        // A null value removes the key instead of storing null, so a null from get covers both a
        // missing key and a removed one.
        if (value == null) {
            _dictionary.TryRemove(key, out _);
        } else {
            // At capacity, existing keys can still be updated; only new keys are dropped, and
            // without any signal to the caller.
            if (_dictionary.Count >= _capacity && !_dictionary.ContainsKey(key)) {
                return;
            }
            _dictionary.AddOrUpdate(key, value, (k, oldValue) => value);
        }
    }

    public void removeAll() {
        _dictionary.Clear();
    }

    public int count() {
        return _dictionary.Count;
    }

    // Enumerator
    public IEnumerator GetEnumerator() {
        foreach (var pair in _dictionary) {
            yield return pair.Value;
        }
    }

    public bool containsKey(long key) {
        return _dictionary.ContainsKey(key);
    }

    public int getCapacity() {
        return _capacity;
    }
}
