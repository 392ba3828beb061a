using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;

namespace lanneren
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class IntSizedArrayUnicodeEncoded
    {
        public object Tag;
        public IntPtr Handle;
        public object[] Arguments;
        public int Code;
        /// <summary>
        /// Holds signed bytes; 200 as a raw byte reads back here as -56.
        /// </summary>
        public sbyte[] Data;

        /// <summary>
        /// Performs no checks, so any argument may be null.
        /// </summary>
        public IntSizedArrayUnicodeEncoded(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }
}//end-of-namespace
