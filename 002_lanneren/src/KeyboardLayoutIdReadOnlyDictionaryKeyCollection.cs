using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;

namespace lanneren
{
    /// <summary>
    /// Auto layout gives no fixed field order, so this type cannot be marshaled to native code by
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class KeyboardLayoutIdReadOnlyDictionaryKeyCollection
    {
        /// <summary>
        /// Fields stay writable after construction.
        /// </summary>
        public object Tag;
        public IntPtr Handle;
        public object[] Arguments;
        public int Code;
        public sbyte[] Data;

        public KeyboardLayoutIdReadOnlyDictionaryKeyCollection(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }

}//end-of-namespace
