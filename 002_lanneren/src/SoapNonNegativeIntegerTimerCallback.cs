using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;


namespace lanneren
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class SoapNonNegativeIntegerTimerCallback
    {
        public object Tag;
        /// <summary>
        /// Only the pointer value is kept; nothing here closes it.
        /// </summary>
        public IntPtr Handle;
        public object[] Arguments;
        public int Code;
        public sbyte[] Data;

        /// <summary>
        /// Nulls are accepted, and arrays are shared with the caller, not copied.
        /// </summary>
        public SoapNonNegativeIntegerTimerCallback(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }

}//end-of-namespace
