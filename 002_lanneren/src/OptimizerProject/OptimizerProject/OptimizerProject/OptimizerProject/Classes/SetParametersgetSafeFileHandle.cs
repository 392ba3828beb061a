using OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes;
using System;
using System.Runtime.InteropServices;

namespace OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes
{
    /// <summary>
    /// Field order is left to the runtime, so this class cannot be marshaled by layout. CharSet has
    /// no string field to act on.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]

    class SetParametersgetSafeFileHandle
    {
        public object getAssemblyReferenceSectionHashProperty;
        public IntPtr flushStreamBinder;
        public object[] TimeoutHelpergetAsR;
        public int AllDataOpcode;
        public sbyte[] getInvariantCultureHostContext;


        /// <summary>
        /// Keeps the handle as given and never releases it. The arrays are held by reference, not
        /// copied, and nulls are allowed.
        /// </summary>
        public SetParametersgetSafeFileHandle(object value, IntPtr handle, object[] items, int count, sbyte[] bytes)
        {
            getAssemblyReferenceSectionHashProperty = value;
            flushStreamBinder = handle;
            TimeoutHelpergetAsR = items;
            AllDataOpcode = count;
            getInvariantCultureHostContext = bytes;
        }
    }
}
