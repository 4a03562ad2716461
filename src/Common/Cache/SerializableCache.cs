/*
 * Keeps the dictionary in memory behind one lock. The constructor loads the file if it exists, and
 * every mutation goes through Change, which edits the dictionary and rewrites the whole file under
 * that same lock, so writes from two threads cannot interleave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Common.Cache;

/// <summary>
/// Словарь, хранимый в JSON-файле: читается при создании и записывается после каждого изменения.
/// Им пользуются одновременно таймер проверки оплат и уведомления фронта.
/// </summary>
public class SerializableCache<TKey, TValue>
{
    private readonly object _lock = new();
    private readonly string _filePath;
    private readonly Dictionary<TKey, TValue> _items;

    public SerializableCache(string filePath)
    {
        _filePath = filePath;
        // A file holding the JSON literal null yields an empty dictionary rather than null.
        _items = File.Exists(filePath)
            ? JsonConvert.DeserializeObject<Dictionary<TKey, TValue>>(File.ReadAllText(filePath)) ?? new()
            : new();
    }

    public IEnumerable<KeyValuePair<TKey, TValue>> KeyValuePair
    {
        get
        {
            // Returns an array copy, so callers may enumerate while other threads change the
            // cache.
            lock (_lock)
                return _items.ToArray();
        }
    }

    public bool Contains(TKey key)
    {
        lock (_lock)
            return _items.ContainsKey(key);
    }

    public bool TryGetById(TKey key, out TValue value)
    {
        lock (_lock)
            return _items.TryGetValue(key, out value);
    }

    public void AddOrUpdate(TKey key, TValue value) => Change(items => items[key] = value);

    public void Delete(TKey key) => Change(items => items.Remove(key));

    public void Clear() => Change(items => items.Clear());

    private void Change(Action<Dictionary<TKey, TValue>> change)
    {
        lock (_lock)
        {
            change(_items);
            File.WriteAllText(_filePath, JsonConvert.SerializeObject(_items));
        }
    }
}
