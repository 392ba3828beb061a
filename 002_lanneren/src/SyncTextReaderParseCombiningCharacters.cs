using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;


namespace lanneren
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class SyncTextReaderParseCombiningCharacters
    {
        public object Tag;
        public IntPtr Handle;
        /// <summary>
        /// May be null or empty; both are stored unchanged.
        /// </summary>
        public object[] Arguments;
        public int Code;
        public sbyte[] Data;

        /// <summary>
        /// Arrays are shared with the caller rather than copied, so edits show on both sides.
        /// </summary>
        public SyncTextReaderParseCombiningCharacters(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
        }
    }

}//end-of-namespace
