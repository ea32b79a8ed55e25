/*
 * Finds the position and value of the smallest or largest element in one forward pass, using
 * IComparable<T>.CompareTo and counting indexes from zero in enumeration order.
 */
using System.Collections.Generic;

namespace Eltador.Integration.Extensions;


public static class EnumerableExtensions
{
    public static (int Index, T Value) MinIndex<T>(this IEnumerable<T> self) where T : IComparable<T>
    {
        ArgumentNullException.ThrowIfNull(self);

        using IEnumerator<T> enumerator = self.GetEnumerator();

        // An empty sequence has no answer, so it throws ArgumentException; a null source has
        // already thrown ArgumentNullException.
        if (!enumerator.MoveNext())
        {
            throw new ArgumentException("Sequence does not contain any elements.");
            
        }
        T minValue = enumerator.Current;
    
        int minIndex = 0;
        int currentIndex = 0;

        while (enumerator.MoveNext())
        {
            currentIndex++;
            // Strict less-than keeps the first of equal minima: for 3, 1, 1 the result is (1, 1),
            // not (2, 1).
            if (enumerator.Current.CompareTo(minValue) < 0)
            {
                minValue = enumerator.Current;
                minIndex = currentIndex;
            }
        }

        return (minIndex, minValue);
    }
    
    public static (int Index, T Value) MaxIndex<T>(this IEnumerable<T> self)
        where T : IComparable<T>
    {
        ArgumentNullException.ThrowIfNull(self);
    
        using IEnumerator<T> enumerator = self.GetEnumerator();
    
        if (!enumerator.MoveNext())
        {
            throw new ArgumentException("Sequence does not contain any elements.");
        }
    
        T maxValue = enumerator.Current;
        int maxIndex = 0;
        int currentIndex = 0;
    
        while (enumerator.MoveNext())
        {
            currentIndex++;
            // Strict greater-than keeps the earliest maximum, so 2, 5, 5 yields (1, 5).
            if (enumerator.Current.CompareTo(maxValue) > 0)
            {
                maxValue = enumerator.Current;
                maxIndex = currentIndex;
            }
        }
    
        return (maxIndex, maxValue);
    }
}
