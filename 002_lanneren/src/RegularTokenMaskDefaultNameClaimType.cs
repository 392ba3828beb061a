using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;


namespace lanneren
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class RegularTokenMaskDefaultNameClaimType
    {
        public object Tag;
        public IntPtr Handle;
        public object[] Arguments;
        /// <summary>
        /// No range is enforced; any int, including a negative one, is kept.
        /// </summary>
        public int Code;
        public sbyte[] Data;

        /// <summary>
        /// Arguments go straight into public fields that callers can later overwrite.
        /// </summary>
        public RegularTokenMaskDefaultNameClaimType(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }

}//end-of-namespace
