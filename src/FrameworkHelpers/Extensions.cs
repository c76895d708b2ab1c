/*
 * Finds the zero-based position of the first element equal to a given value in any sequence.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.FrameworkHelpers
{
    public static class Extensions
    {
        public static int IndexOf<TSource>(this IEnumerable<TSource> sequence, TSource element)
        {
            if (sequence == null)
            {
                throw new ArgumentNullException("sequence");
            }

            // The default comparer honours IEquatable and overridden Equals, and it matches a null
            // element against a null item. When no item matches, the scan runs to the end and
            // returns -1.
            var comparer = EqualityComparer<TSource>.Default;
            var index = 0;
            foreach (var item in sequence)
            {
                if (comparer.Equals(element, item))
                {
                    return index;
                }

                ++index;
            }

            return -1;
        }
    }
}
