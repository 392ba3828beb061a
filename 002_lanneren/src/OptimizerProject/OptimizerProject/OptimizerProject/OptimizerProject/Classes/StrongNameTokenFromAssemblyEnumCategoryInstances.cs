using OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes;
using System;

using System.Net;
using System.Runtime.InteropServices;
using static System.Net.WebRequestMethods;

namespace OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes
{
    /// <summary>
    /// With auto layout the runtime decides field order, so this type cannot be marshaled. CharSet
    /// is unused because nothing here is a string.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]

    class StrongNameTokenFromAssemblyEnumCategoryInstances
    {
        public object MakeGenericMethodGetTrait;
       public IntPtr TokenizerHijriCalendar;
        public object[] PathDiscoveryNullReferenceExceptionOnAV;
        public int SoapTokenMajorRevision;
        public int[] getInstantiationArgsIEnumSTORECATEGORYSUBCATEGORY;





        /// <summary>
        /// Stores the arguments with no checks. The object and int arrays are shared with the
        /// caller, nulls pass through, and the count is not checked against their lengths.
        /// </summary>
        public StrongNameTokenFromAssemblyEnumCategoryInstances(object value, IntPtr handle, object[] items, int count, int[] numbers)
        {
            MakeGenericMethodGetTrait = value;
            TokenizerHijriCalendar = handle;
            PathDiscoveryNullReferenceExceptionOnAV = items;
            SoapTokenMajorRevision = count;
            getInstantiationArgsIEnumSTORECATEGORYSUBCATEGORY = numbers;


        }
    }

}
