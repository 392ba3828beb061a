using OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes;
using System;
using System.Runtime.InteropServices;

namespace OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes
{
    /// <summary>
    /// Field order is up to the runtime under auto layout, so this type cannot be marshaled to
    /// native code. CharSet has no effect because there are no string fields.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]


    class ByteTypeInfoSetStateMachine
    {
        public object EventTagSectionGetManagedThunkForUnmanagedMethodPtr;
       public IntPtr getKeyAlgorithmFileSystemAccessRule;
        public object[] getIsParamDefGetActivationFactory;
        public int STORECATEGORYSUBCATEGORYKERBSULOGON;
        public sbyte[] TreatControlCAsInputLSATRANSLATEDNAME;


        /// <summary>
        /// Assigns the arguments directly, nulls included. The arrays stay shared with the caller,
        /// and the stored handle is never released by this class.
        /// </summary>
        public ByteTypeInfoSetStateMachine(object value, IntPtr handle, object[] items, int count, sbyte[] bytes)
        {
            EventTagSectionGetManagedThunkForUnmanagedMethodPtr = value;
            getKeyAlgorithmFileSystemAccessRule = handle;
            getIsParamDefGetActivationFactory = items;
            STORECATEGORYSUBCATEGORYKERBSULOGON = count;
            TreatControlCAsInputLSATRANSLATEDNAME = bytes;
        }
    }
}
