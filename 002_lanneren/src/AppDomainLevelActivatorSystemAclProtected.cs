using System;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;

namespace lanneren
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class AppDomainLevelActivatorSystemAclProtected
    {
        public object Tag;
        public IntPtr Handle;
        public object[] Arguments;
        public int Code;
        public sbyte[] Data;
        /// <summary>
        /// This is an extra field beyond the shared five, and it can be null because the
        /// constructor does not check it.
        /// </summary>
        public int[] Values;

        /// <summary>
        /// Takes six arguments and stores them in order; the arrays stay shared with the caller.
        /// </summary>
        public AppDomainLevelActivatorSystemAclProtected(object tag, IntPtr handle, object[] arguments, int code, sbyte[] data, int[] values)
        {
            Tag = tag;
            Handle = handle;
            Arguments = arguments;
            Code = code;
            Data = data;
            Values = values;
        }
    }
}//end-of-namespace
