using OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes;
using System;
using System.Runtime.InteropServices;

namespace OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes
{
    /// <summary>
    /// Auto layout gives the runtime the field order, so this type cannot be passed to native code.
    /// CharSet is unused because there are no string fields.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]

    class SerializationFieldInfosetDelegate
    {
        public object URLStringsetVersion;
       public IntPtr IMPLTYPEFLAGFRESTRICTEDgetEBCDICCodePage;
        public object[] StringBuilderUnicodegetPercentDecimalDigits;
        public int NoInlininggetSequencePointCount;
        public sbyte[] EncodedTypeTraceLoggingDataType;


        /// <summary>
        /// Stores the arguments unchecked. The object and sbyte arrays remain shared with the
        /// caller, and the count may differ from either array's length.
        /// </summary>
        public SerializationFieldInfosetDelegate(object value, IntPtr handle, object[] items, int count, sbyte[] bytes)
        {
            URLStringsetVersion = value;
            IMPLTYPEFLAGFRESTRICTEDgetEBCDICCodePage = handle;
            StringBuilderUnicodegetPercentDecimalDigits = items;
            NoInlininggetSequencePointCount = count;
            EncodedTypeTraceLoggingDataType = bytes;


        }
    }
}
