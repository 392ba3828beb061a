/*
 * A constructor copies an object, a native-sized integer handle, an object array, a count and a
 * signed byte array into public fields.
 */
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows;

namespace vrcosc_magicchatbox
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class ByteDataRecordC
    {
        public object Value;
        public nint Handle;
        public object[] Items;
        public int Count;
        public sbyte[] Bytes;
        /// <summary>
        /// Count is not checked against the length of either array.
        /// </summary>
        public ByteDataRecordC(object value, nint handle, object[] items, int count, sbyte[] bytes)
        {
            this.Value = value;
            this.Handle = handle;
            this.Items = items;
            this.Count = count;
            this.Bytes = bytes;
        }
    }
}
