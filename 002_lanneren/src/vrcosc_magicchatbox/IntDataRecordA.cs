/*
 * Holds an int array in Numbers instead of a byte array, with every field set directly by the
 * constructor.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace vrcosc_magicchatbox
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class IntDataRecordA
    {
        public object Value;
    public nint Handle;
    public object[] Items;
    public int Count;
    public int[] Numbers;

    /// <summary>
    /// The numbers array is shared with the caller, not copied.
    /// </summary>
    public IntDataRecordA(object value, nint handle, object[] items, int count, int[] numbers)
    {
        Value = value;
        Handle = handle;
        Items = items;
        Count = count;
        Numbers = numbers;
    }


    }


}
