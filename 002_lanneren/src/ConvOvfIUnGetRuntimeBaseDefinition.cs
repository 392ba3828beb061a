using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;

namespace lanneren
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class ConvOvfIUnGetRuntimeBaseDefinition
    {
        public object Tag;
        /// <summary>
        /// Stored as a value; IntPtr.Zero is accepted like any other value.
        /// </summary>
        public IntPtr Handle;
        public object[] Arguments;
        public int Code;
        public sbyte[] Data;

        /// <summary>
        /// Every field remains public and writable after this runs.
        /// </summary>
        public ConvOvfIUnGetRuntimeBaseDefinition(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }
}//end-of-namespace
