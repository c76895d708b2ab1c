/*
 * Joins two arrays into one whose length is the sum of both lengths.
 */
using System;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.FrameworkHelpers
{
    public static class ArrayExtensions
    {
        public static T[] Concat<T>(this T[] self, params T[] other)
        {
            if (self == null)
            {
                throw new ArgumentNullException("self");
            }

            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            var selfLength = self.Length;
            // Array.Resize rebinds only the local parameter, so the caller's array keeps its
            // length; the returned array holds self's items followed by other's.
            Array.Resize(ref self, selfLength + other.Length);
            other.CopyTo(self, selfLength);

            return self;
        }
    }
}
