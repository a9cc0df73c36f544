using System.Collections.Generic;

namespace Halfling.Application;

/// <summary>
/// The user's small remembered choices (editor defaults, dismissed messages...), by key.
/// </summary>
public class Preferences
{
    private readonly Dictionary<string, object?> _values = new Dictionary<string, object?>();
    private readonly object _lockObj = new object();

    public bool ContainsKey(string key)
    {
        lock (_lockObj)
            return _values.ContainsKey(key);
    }

    /// <summary>
    /// Gets the value stored under <paramref name="key"/>; false when there is none or it is not a
    /// <typeparamref name="T"/>.
    /// </summary>
    public bool TryGet<T>(string key, out T value)
    {
        lock (_lockObj)
        {
            if (_values.TryGetValue(key, out var stored) && stored is T typed)
            {
                value = typed;
                return true;
            }
        }
        value = default!;
        return false;
    }

    /// <summary>
    /// The value stored under <paramref name="key"/>, or <paramref name="defaultValue"/> when
    /// there is none.
    /// </summary>
    public T Get<T>(string key, T defaultValue)
    {
        return TryGet(key, out T value) ? value : defaultValue;
    }

    /// <exception cref="KeyNotFoundException">No <typeparamref name="T"/> is stored under the key.</exception>
    public T Get<T>(string key)
    {
        if (!TryGet(key, out T value))
            throw new KeyNotFoundException($"No preference \"{key}\" of type {typeof(T).Name}.");
        return value;
    }

    public void Set<T>(string key, T value)
    {
        lock (_lockObj)
            _values[key] = value;
    }
}
