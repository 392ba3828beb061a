using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;

namespace lanneren
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class GetGlobalVariablesScopeAction
    {
        public object Tag;
        /// <summary>
        /// A bare pointer value; this class never frees or validates it.
        /// </summary>
        public IntPtr Handle;
        public object[] Arguments;
        public int Code;
        public sbyte[] Data;

        /// <summary>
        /// Arguments and Data are kept by reference, so later edits by the caller show through.
        /// </summary>
        public GetGlobalVariablesScopeAction(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }

}//end-of-namespace
