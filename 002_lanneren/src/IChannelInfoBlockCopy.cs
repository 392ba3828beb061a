using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;


namespace lanneren
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class IChannelInfoBlockCopy
    {
        public object Tag;
        public IntPtr Handle;
        public object[] Arguments;
        public int Code;
        /// <summary>
        /// Takes the place of Data here: ints instead of signed bytes.
        /// </summary>
        public int[] Values;

        /// <summary>
        /// Unlike the other holders, the fifth argument is an int array.
        /// </summary>
        public IChannelInfoBlockCopy(object tag, IntPtr handle, object[] arguments, int code, int[] values)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Values = values;
        }
    }

}//end-of-namespace
