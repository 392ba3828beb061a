using OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes;
using System;

using System.Runtime.InteropServices;


namespace OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes
{
    /// <summary>
    /// Auto layout lets the runtime order these fields as it likes, so this type cannot be passed
    /// to native code by layout. CharSet has no effect because there are no string fields.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class EnvironmentVariableTargetpartitionerSource
    {
        public object getIsVirtualComInterfaceType;
       public IntPtr IntegerMetadataImport;
       public object[] MulOvfArgumentCount;
        public int SingleCallCreateSHA;
        public int[] GetDateTimeArrayUnverifiableCodeAttribute;


        /// <summary>
        /// Stores every argument as given, with no null or length check. The arrays are shared with
        /// the caller, not copied. The count is not compared with either array's length.
        /// </summary>
        public EnvironmentVariableTargetpartitionerSource(object value, IntPtr handle, object[] items, int count, int[] numbers)
        {
            getIsVirtualComInterfaceType = value;
            IntegerMetadataImport = handle;
            MulOvfArgumentCount = items;
            SingleCallCreateSHA = count;
            GetDateTimeArrayUnverifiableCodeAttribute=numbers;


        }
    }

}
