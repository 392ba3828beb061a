using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;


namespace lanneren
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class CustomAttributeTypeImportAsArm
    {
        public object Tag;
        public IntPtr Handle;
        public object[] Arguments;
        public int Code;
        /// <summary>
        /// Signed: a raw 0x80 byte is stored as -128.
        /// </summary>
        public sbyte[] Data;

        /// <summary>
        /// Plain assignment only; the arrays are referenced, so the caller can still change their
        /// contents.
        /// </summary>
        public CustomAttributeTypeImportAsArm(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }

}//end-of-namespace
