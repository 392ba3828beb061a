using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;

namespace lanneren
{
    /// <summary>
    /// Field order is chosen by the runtime under Auto layout, so nothing may rely on native
    /// offsets.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class ErrorWrapperPerMilleSymbol
    {
        public object Tag;
        public IntPtr Handle;
        public object[] Arguments;
        public int Code;
        /// <summary>
        /// Signed bytes, -128 to 127; a raw 0xFF reads as -1.
        /// </summary>
        public sbyte[] Data;

        public ErrorWrapperPerMilleSymbol(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }
}
