namespace Cyriren.AI.OCR;

internal static class CollectionExtensions
{
    /// <summary>
    /// Returns the value under the key; when it is absent the factory creates it and it is stored.
    /// </summary>
    public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> factory)
        where TKey : notnull
    {
        if (!dictionary.TryGetValue(key, out var value))
        {
            value = factory(key);
            dictionary[key] = value;
        }

        return value;
    }

    /// <summary>
    /// Copies the outer array and every row, so changing the copy leaves the original alone.
    /// </summary>
    public static T[][] DeepClone<T>(this T[][] array)
    {
        return array.Select(row => (T[])row.Clone()).ToArray();
    }
}
