using OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes;
using System;
using System.Runtime.InteropServices;

namespace OptimizerProject.OptimizerProject.OptimizerProject.OptimizerProject.Classes
{
    /// <summary>
    /// Auto layout lets the runtime reorder fields, which rules out marshaling this class to native
    /// code. CharSet has no effect because nothing here is a string.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]


    class FriendlyNameISerializationRootObject
    {
        public object GetDefaultWriterImpersonationLevel;
        public IntPtr RuntimeTypeHandleIPrincipal;
       public object[] getMachineNameDefaultAlias;
        public int ReadToEndThreeLetterWindowsLanguageName;
        public sbyte[] ComSourceInterfacesAttributeCMSSECTIONIDFILESECTION;


        /// <summary>
        /// Takes every argument as is, including nulls. The arrays are not copied, so callers share
        /// them, and the handle is never freed by this class.
        /// </summary>
        public FriendlyNameISerializationRootObject(object value, IntPtr handle, object[] items, int count, sbyte[] bytes)
        {
            GetDefaultWriterImpersonationLevel = value;
            RuntimeTypeHandleIPrincipal = handle;
            getMachineNameDefaultAlias = items;
            ReadToEndThreeLetterWindowsLanguageName = count;
            ComSourceInterfacesAttributeCMSSECTIONIDFILESECTION = bytes;
        }
    }
}
