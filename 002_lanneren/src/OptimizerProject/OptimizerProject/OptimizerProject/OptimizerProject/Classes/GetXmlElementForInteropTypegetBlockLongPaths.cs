using OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes;
using System;
using System.Runtime.InteropServices;

namespace OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes
{
    /// <summary>
    /// Auto layout hands field ordering to the runtime, so this class cannot be given to native
    /// code by layout. CharSet does nothing because no field is a string.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]

    class GetXmlElementForInteropTypegetBlockLongPaths
    {
        public object getGuaranteesSoapMonth;
       public IntPtr GetHRForExceptionGetITypeInfoForType;
        public object[] SetBaseTypeConstraintUnsafeValueTypeAttribute;
        public int EtwSelfDescribingEventFormatOperational;
        public sbyte[] getMinSupportedDateTimeRemotingAssert;


        /// <summary>
        /// Keeps each argument as given. The arrays are referenced, not copied, and the count need
        /// not match the length of either array.
        /// </summary>
        public GetXmlElementForInteropTypegetBlockLongPaths(object value, IntPtr handle, object[] items, int count, sbyte[] bytes)
        {
            getGuaranteesSoapMonth = value;
            GetHRForExceptionGetITypeInfoForType = handle;
            SetBaseTypeConstraintUnsafeValueTypeAttribute = items;
            EtwSelfDescribingEventFormatOperational = count;
            getMinSupportedDateTimeRemotingAssert = bytes;


        }
    }
}
