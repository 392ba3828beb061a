using OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes;
using System;
using System.Runtime.InteropServices;

namespace OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes
{
    /// <summary>
    /// Because the runtime picks the field order under auto layout, this type cannot be marshaled.
    /// CharSet matters only for string fields, and there are none.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]


    class ChangeExtensionRemovePermission
    {
        public object LineNoRuntimeFieldHandle;
       public IntPtr LdelemURestrictedErrorObject;
        public object[] LevelInteropXmlElementEntry;
        public int ResourceHelperTracingStatusChangedEventArgs;
        public sbyte[] KeyGenerationFlagsPercentNegativePattern;


        /// <summary>
        /// Stores the arguments without validation. Arrays are kept by reference, so changes made
        /// by the caller stay visible here, and the count is not checked.
        /// </summary>
        public ChangeExtensionRemovePermission(object value, IntPtr handle, object[] items, int count, sbyte[] bytes)
        {
            LineNoRuntimeFieldHandle = value;
            LdelemURestrictedErrorObject = handle;
            LevelInteropXmlElementEntry = items;
            ResourceHelperTracingStatusChangedEventArgs = count;
            KeyGenerationFlagsPercentNegativePattern = bytes;
        }
    }
}
