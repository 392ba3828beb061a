using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;


namespace lanneren
{
    /// <summary>
    /// Field order is left to the runtime, so this type has no fixed native layout.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class RemoteAppEntryRetargetable
    {
        public object Tag;
        public IntPtr Handle;
        /// <summary>
        /// Stored by reference; null is allowed.
        /// </summary>
        public object[] Arguments;
        public int Code;
        public sbyte[] Data;

        public RemoteAppEntryRetargetable(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }

}//end-of-namespace
