/*
 * Wraps an object, a handle, an object array, a count and a signed byte array in public fields set
 * by the constructor.
 */
using System;
using System.Runtime.InteropServices;

namespace vrcosc_magicchatbox
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class ByteDataRecordF
    {

         public object Value;

    public nint Handle;

    public object[] Items;

    public int Count;

    public sbyte[] Bytes;


    /// <summary>
    /// Any argument may be null.
    /// </summary>
    public ByteDataRecordF(object value, nint handle, object[] items, int count, sbyte[] bytes)
    {
        Value = value;
        Handle = handle;
        Items = items;
        Count = count;
        Bytes = bytes;
    }


    }


}
