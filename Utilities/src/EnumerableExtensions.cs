/*
 * Lazy sequence helpers that drop the final element, average nullable doubles, and keep the first
 * element for each key.
 */
using System;
using System.Collections.Generic;

namespace Utilities;

public static class EnumerableExtensions
{
    public static IEnumerable<T> SkipLast<T>(this IEnumerable<T> source)
    {
        using var enumerator = source.GetEnumerator();

        if (!enumerator.MoveNext()) yield break;

        // Each element is held back until a later one arrives, so the last one is never yielded;
        // empty or single-element input yields nothing.
        var current = enumerator.Current;
        while (enumerator.MoveNext())
        {
            yield return current;
            current = enumerator.Current;
        }
    }

    public static double? AverageOrNull(this IEnumerable<double?> source)
    {
        double sum = 0;
        long count = 0;

        foreach (var value in source)
        {
            // Any null makes the whole average null, and so does an empty sequence.
            if (!value.HasValue) return null;

            sum += value.Value;
            count++;
        }

        return count > 0 ? sum / count : null;
    }

    public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector)
    {
        var keys = new HashSet<TKey>();

        foreach (var element in source)
        {
            if (keys.Add(selector(element)))
            {
                yield return element;
            }
        }
    }
}
