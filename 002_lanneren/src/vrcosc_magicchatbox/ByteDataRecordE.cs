/*
 * Holds five public fields set straight from constructor arguments, with no validation.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Policy;

namespace vrcosc_magicchatbox
{
    /// <summary>
    /// Auto layout lets the runtime order the fields, so this type cannot be marshaled to unmanaged
    /// code.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class ByteDataRecordE
    {
        public object Value;
        public nint Handle;
        public object[] Items;
        public int Count;
        public sbyte[] Bytes;

        public ByteDataRecordE(object value, nint handle, object[] items, int count, sbyte[] bytes)
        {
            Value = value;
            Handle = handle;
            Items = items;
            Count = count;
            Bytes = bytes;
        }
    }
}
