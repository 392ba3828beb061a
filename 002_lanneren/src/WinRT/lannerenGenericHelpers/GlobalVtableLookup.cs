using System;
using System.Runtime.InteropServices.Marshalling;
using WinRT;

#pragma warning disable CS0436 // Type conflicts with imported type

namespace WinRT.lannerenGenericHelpers
{
    /// <summary>
    /// A class to look up the global vtable for generic instantiations and provided APIs.
    /// </summary>
    internal static partial class GlobalVtableLookup
    {
        /// <summary>
        /// Initializes global vtable lookup.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            // Module initializers run before any other code in this module, so both lookups are
            // registered before this module's objects get marshaled to native code.
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }
    }
}
