// Stand-in for the game's Vintagestory.API.Util.ArrayExtensions: only what the mod calls.
using System;

namespace Vintagestory.API.Util
{
    public static partial class ArrayExtensions
    {
        public static bool Contains<T>(this T[] array, T value) => Array.IndexOf(array, value) >= 0;

        // A new array with the elements after the array's own; a null side counts as empty.
        public static T[] Append<T>(this T[] array, T[] elements)
        {
            array ??= Array.Empty<T>();
            if (elements == null || elements.Length == 0) return array;
            var joined = new T[array.Length + elements.Length];
            array.CopyTo(joined, 0);
            elements.CopyTo(joined, array.Length);
            return joined;
        }

        public static void Fill<T>(this T[] array, T value) => Array.Fill(array, value);
    }
}
