using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;

namespace lanneren
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class ListToBindableVectorAdaptersetKeyContainerName
    {
        public object Tag;
        public IntPtr Handle;
        public object[] Arguments;
        /// <summary>
        /// Any int is accepted, including zero and negatives.
        /// </summary>
        public int Code;
        public sbyte[] Data;

        /// <summary>
        /// No copy is made: the holder and the caller share the same Arguments and Data arrays.
        /// </summary>
        public ListToBindableVectorAdaptersetKeyContainerName(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }

}//end-of-namespace
