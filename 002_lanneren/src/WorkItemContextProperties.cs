using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;



namespace lanneren
{
    /// <summary>
    /// Auto layout lets the runtime pick field order, so native code must not assume offsets.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class WorkItemContextProperties
    {
        public object Tag;
        public IntPtr Handle;
        public object[] Arguments;
        public int Code;
        /// <summary>
        /// Each element ranges from -128 to 127.
        /// </summary>
        public sbyte[] Data;

        public WorkItemContextProperties(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }

}//end-of-namespace
