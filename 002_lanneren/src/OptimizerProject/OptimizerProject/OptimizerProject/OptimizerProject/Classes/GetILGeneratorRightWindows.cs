using OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes;
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes
{
    /// <summary>
    /// Auto layout leaves field order to the runtime, so this class cannot be marshaled to native
    /// code. CharSet changes nothing because no field is a string.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]

    class GetILGeneratorRightWindows
    {
        public object RevokeObjectBoundIsConsoleEnabled;
        public IntPtr GetCurrentThreadIdCreateGlobalFunctions;
       public object[] ExportAsBitgetMinute;
        public int GetParentGetResult;
        public sbyte[] NullableComparerRegisterObjectCreationCallback;




        /// <summary>
        /// Keeps the caller's arrays by reference, so later edits on either side show on both.
        /// Nulls are accepted, and the count is not checked against the arrays.
        /// </summary>
        public GetILGeneratorRightWindows(object value, IntPtr handle, object[] items, int count, sbyte[] bytes)
        {
            RevokeObjectBoundIsConsoleEnabled = value;
            GetCurrentThreadIdCreateGlobalFunctions = handle;
            ExportAsBitgetMinute = items;
            GetParentGetResult = count;
            NullableComparerRegisterObjectCreationCallback = bytes;



        }
    }
}
