/*
 * Combines a signed byte array and an int array with an object, a handle, an object array and a
 * count, all set by the constructor.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace vrcosc_magicchatbox
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class MixedDataRecord
    {

        public object Value;
    public nint Handle;
    public object[] Items;
    public int Count;
    public sbyte[] Bytes;
    public int[] Numbers;

    /// <summary>
    /// Both arrays are kept by reference.
    /// </summary>
    public MixedDataRecord(object value, nint handle, object[] items, int count, sbyte[] bytes, int[] numbers)
    {
        Value = value;
        Handle = handle;
        Items = items;
        Count = count;
        Bytes = bytes;
        Numbers = numbers;
    }


    }


}
