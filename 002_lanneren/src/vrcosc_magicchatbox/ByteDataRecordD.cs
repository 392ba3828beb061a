/*
 * Carries one value, a handle, an object array, a count and signed bytes as public mutable fields
 * filled by its constructor.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace vrcosc_magicchatbox
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class ByteDataRecordD
    {
        public object Value;
        public nint Handle;
        public object[] Items;
        public int Count;
        public sbyte[] Bytes;
        /// <summary>
        /// The arrays are stored by reference, so no copy is made.
        /// </summary>
        public ByteDataRecordD(object value, nint handle, object[] items, int count, sbyte[] bytes)
        {
            Value = value;
            Handle = handle;
            Items = items;
            Count = count;
            Bytes = bytes;
        }
    }
}
