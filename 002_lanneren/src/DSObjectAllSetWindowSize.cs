using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;



namespace lanneren
{
    /// <summary>
    /// With Auto layout, field order is up to the runtime and cannot be used for interop.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class DSObjectAllSetWindowSize
    {
        public object Tag;
        public IntPtr Handle;
        public object[] Arguments;
        public int Code;
        public sbyte[] Data;

        /// <summary>
        /// A null tag or null arrays pass through unchecked.
        /// </summary>
        public DSObjectAllSetWindowSize(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }

}//end-of-namespace
