// Stand-in for the game's HG utility library: inserting into and removing from an array that
// holds its own count of used slots, growing it when full.
using System;

namespace HG
{
    public static class ArrayUtils
    {
        public static void ArrayInsert<T>(ref T[] array, ref int count, int position, ref T value)
        {
            if (count == array.Length)
            {
                Array.Resize(ref array, Math.Max(4, array.Length * 2));
            }
            Array.Copy(array, position, array, position + 1, count - position);
            array[position] = value;
            count++;
        }

        public static void ArrayRemoveAt<T>(T[] array, ref int count, int position)
        {
            Array.Copy(array, position + 1, array, position, count - position - 1);
            count--;
            array[count] = default;
        }
    }
}
