/*
 * Stores an object, a handle, an object array, a count and an int array in public fields filled by
 * its constructor.
 */
using System;
using System.Runtime.InteropServices;


namespace vrcosc_magicchatbox
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class IntDataRecordB
    {

        public object Value;

        public nint Handle;

        public object[] Items;

        /// <summary>
        /// Count is set on its own and is not derived from either array.
        /// </summary>
        public int Count;

        public int[] Numbers;

        public IntDataRecordB(object value, nint handle, object[] items, int count, int[] numbers)
        {
            Value = value;
            Handle = handle;
            Items = items;
            Count = count;
            Numbers = numbers;
        }
    }
}
