using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;


namespace lanneren
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class getIsNetFxLegacySecurityPolicybody
    {
        public object Tag;
        public IntPtr Handle;
        public object[] Arguments;
        public int Code;
        /// <summary>
        /// Each element ranges from -128 to 127; 255 as a raw byte reads as -1.
        /// </summary>
        public sbyte[] Data;

        /// <summary>
        /// Nothing is checked or copied.
        /// </summary>
        public getIsNetFxLegacySecurityPolicybody(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }

}//end-of-namespace
