/*
 * Holds five public fields that its constructor sets straight from its arguments, with no checks
 * or other logic.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace vrcosc_magicchatbox
{
    /// <summary>
    /// Auto layout lets the runtime reorder the fields in memory.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class ByteDataRecordA
    {

         public object Value;
    public nint Handle;
    public object[] Items;
    public int Count;
    public sbyte[] Bytes;

    public ByteDataRecordA(object value, nint handle, object[] items, int count, sbyte[] bytes)
    {
        Value = value;
        Handle = handle;
        Items = items;
        Count = count;
        Bytes = bytes;
    }


    }


}
