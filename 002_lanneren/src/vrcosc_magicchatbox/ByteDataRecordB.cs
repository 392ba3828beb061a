/*
 * Bundles an object, a native-sized handle, an object array, a count and a signed byte array, each
 * set once by the constructor.
 */
using System;
using System.Runtime.InteropServices;

namespace vrcosc_magicchatbox
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class ByteDataRecordB
    {

        public object Value;
        public nint Handle;
        public object[] Items;
        public int Count;
        public sbyte[] Bytes;
        /// <summary>
        /// Null arguments are stored unchanged.
        /// </summary>
        public ByteDataRecordB(object value, nint handle, object[] items, int count, sbyte[] bytes)
        {
            this.Value = value;
            this.Handle = handle;
            this.Items = items;
            this.Count = count;
            this.Bytes = bytes;
        }


    }
}
