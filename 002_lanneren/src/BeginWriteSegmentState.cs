using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;

namespace lanneren
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class BeginWriteSegmentState
    {
        public object Tag;
        /// <summary>
        /// Only the pointer value is kept; this class never frees what it refers to.
        /// </summary>
        public IntPtr Handle;
        public object[] Arguments;
        public int Code;
        public sbyte[] Data;

        /// <summary>
        /// Null inputs are stored without checks.
        /// </summary>
        public BeginWriteSegmentState(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }

}//end-of-namespace
