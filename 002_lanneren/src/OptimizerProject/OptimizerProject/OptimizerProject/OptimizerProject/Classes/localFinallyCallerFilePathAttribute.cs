using OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes;
using System;
using System.Runtime.InteropServices;

namespace OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes
{
    /// <summary>
    /// Auto layout leaves field order to the runtime, so this class cannot be marshaled to native
    /// code. CharSet has no effect because no field is a string.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]

    class localFinallyCallerFilePathAttribute
    {
        public object DependentHandlegetSize;
        public IntPtr OrdinalIgnoreCasegetMinimumRequiredVersion;
        public object[] MacroTryGetSwitch;
        public int setAppDomainInitializerArgumentsIsNumber;
        public int[] EraTokenOne;




        /// <summary>
        /// Assigns everything unchecked. The arrays remain the caller's own instances, so a later
        /// change on either side shows on both, and the handle is not freed here.
        /// </summary>
        public localFinallyCallerFilePathAttribute(object value, IntPtr handle, object[] items, int count, int[] numbers)
        {
            DependentHandlegetSize = value;
            OrdinalIgnoreCasegetMinimumRequiredVersion = handle;
            MacroTryGetSwitch = items;
            setAppDomainInitializerArgumentsIsNumber = count;
            EraTokenOne = numbers;


        }
    }

}
