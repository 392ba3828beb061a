using OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes
{
    /// <summary>
    /// With auto layout the runtime chooses the field order, so this type cannot be handed to
    /// native code. CharSet does nothing here because no field holds a string.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    class reservedAssemblyCultureAttribute
    {
        public object getArgumentsReply;
       public IntPtr IEnumIDENTITYATTRIBUTEPrivilegeName;
        public object[] BindToObjectFindReferenceInContext;
        public int LoadDriverNMToken;
        public sbyte[] WaitSleepJoinConstructorName;


        /// <summary>
        /// Assigns each argument unchecked. Both arrays stay shared with the caller, and nothing
        /// ties the count to their lengths.
        /// </summary>
        public reservedAssemblyCultureAttribute(object value, IntPtr handle, object[] items, int count, sbyte[] bytes)
        {
            getArgumentsReply = value;
            IEnumIDENTITYATTRIBUTEPrivilegeName = handle;
            BindToObjectFindReferenceInContext = items;
            LoadDriverNMToken = count;
            WaitSleepJoinConstructorName = bytes;
        }
    }

}
