using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;

namespace lanneren
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class StackBuilderSinkgetAllFiles
    {
        public object Tag;
        /// <summary>
        /// Holding the value neither keeps the native resource alive nor releases it.
        /// </summary>
        public IntPtr Handle;
        public object[] Arguments;
        public int Code;
        public sbyte[] Data;

        /// <summary>
        /// No validation; nulls are stored as is.
        /// </summary>
        public StackBuilderSinkgetAllFiles(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }
}//end-of-namespace
