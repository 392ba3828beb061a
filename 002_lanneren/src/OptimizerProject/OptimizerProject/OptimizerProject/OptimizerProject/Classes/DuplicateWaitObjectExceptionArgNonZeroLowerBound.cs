using OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes;
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using static System.Net.WebRequestMethods;

namespace OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes
{
    /// <summary>
    /// Auto layout lets the runtime place fields in any order, so this class cannot be passed to
    /// native code. CharSet is inert because no field is a string.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]


    class DuplicateWaitObjectExceptionArgNonZeroLowerBound
    {
        public object SetLastWriteTimeUtcXmlNsForClrType;
       public IntPtr MarkSequencePointSplit;
        public object[] GuidArrayIsProperty;
        public int getByteLengthGetRuntimeMethod;
        public sbyte[] VarEnumGetSafeWaitHandle;
        /// <summary>
        /// This is the only holder here that keeps both an sbyte array and an int array.
        /// </summary>
        public int[] ClaimsUsagePatterns;





        /// <summary>
        /// Stores all six arguments unchecked. Both arrays are shared with the caller rather than
        /// copied, and the count is not tied to the length of either array.
        /// </summary>
        public DuplicateWaitObjectExceptionArgNonZeroLowerBound(object value, IntPtr handle, object[] items, int count, sbyte[] bytes, int[] numbers)
        {
            SetLastWriteTimeUtcXmlNsForClrType = value;
            MarkSequencePointSplit = handle;
            GuidArrayIsProperty = items;
            getByteLengthGetRuntimeMethod = count;
            VarEnumGetSafeWaitHandle = bytes;
            ClaimsUsagePatterns = numbers;


        }
    }
}
