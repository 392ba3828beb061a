using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Microsoft.UI.Xaml.Documents;
using WinRT;
using ABI.System.Collections.Generic;
using ABI.System.Collections.Specialized;
using ABI.Microsoft.UI.Xaml.Documents;
#pragma warning disable CS0618
namespace WinRT.lannerenGenericHelpers
{
    using global::System;
    using global::System.ComponentModel;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    using global::WinRT;
    
    internal static partial class IReadOnlyList_System_Collections_Specialized_INotifyCollectionChanged
    {
        /// <summary>
        /// Native-callable thunk for the WinRT vector view GetAt. Managed exceptions must not cross
        /// the ABI boundary, so they are turned into an HRESULT plus error info.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_GetAt_0(IntPtr thisPtr, uint index, IntPtr* __return_value__)
        {
            // The out slot is zeroed before the call, so a failed call leaves the native caller a
            // null pointer, not garbage.
            global::System.Collections.Specialized.INotifyCollectionChanged __result = default;
            *__return_value__ = default;
            try
            {
                __result = global::ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Specialized.INotifyCollectionChanged>.Abi_GetAt_0(thisPtr, index);
                *__return_value__ = MarshalInterface<global::System.Collections.Specialized.INotifyCollectionChanged>.FromManaged(__result);
            }
            catch (Exception __exception__)
            {
                // Records the error info first, then returns the HRESULT, so the native side can
                // read the message.
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            // S_OK.
            return 0;
        }
        
        /// <summary>
        /// IndexOf for the native view. The found flag is passed back as a byte, 1 or 0, because
        /// the ABI has no bool type.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_IndexOf_2(IntPtr thisPtr, IntPtr value, uint* index, byte* __return_value__)
        {
            bool __result = default;
            *index = default;
            *__return_value__ = default;
            // Holds the index until the call succeeds, so *index stays 0 if it throws.
            uint __valueParameter = default;
            try
            {
                __result = global::ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Specialized.INotifyCollectionChanged>.Abi_IndexOf_2(thisPtr, MarshalInterface<global::System.Collections.Specialized.INotifyCollectionChanged>.FromAbi(value), out __valueParameter);
                *index = __valueParameter;
                *__return_value__ = __result ? (byte)1 : (byte)0;
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
        
        /// <summary>
        /// GetMany fills a buffer the caller provides. The array is built from that buffer before
        /// the call, and its elements are copied back afterwards.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_GetMany_3(IntPtr thisPtr, uint startIndex, int __itemsSize, IntPtr items, uint* __return_value__)
        {
            uint __result = default;
            *__return_value__ = default;
            // The conversion runs outside the try, so a marshalling failure here throws instead of
            // returning an HRESULT.
            global::System.Collections.Specialized.INotifyCollectionChanged[] __itemsArray = MarshalInterface<global::System.Collections.Specialized.INotifyCollectionChanged>.FromAbiArray((__itemsSize, items));
            try
            {
                __result = global::ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Specialized.INotifyCollectionChanged>.Abi_GetMany_3(thisPtr, startIndex, ref __itemsArray);
                // Copies the results back into the native buffer. The return value is the number
                // of items filled.
                MarshalInterface<global::System.Collections.Specialized.INotifyCollectionChanged>.CopyManagedArray(__itemsArray, items);
                *__return_value__ = __result;
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
        // IReadOnlyList<T>
        
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_get_Size_1(IntPtr thisPtr, uint* __return_value__)
        {
            uint __result = default;
            *__return_value__ = default;
            try
            {
                __result = global::ABI.System.Collections.Generic.IReadOnlyListMethods<global::System.Collections.Specialized.INotifyCollectionChanged>.Abi_get_Size_1(thisPtr);
                *__return_value__ = __result;
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        /// <summary>
        /// Calls Init when the type is first initialised, which registers these thunks.
        /// </summary>
        private static readonly bool _initialized = Init();
        internal static bool Initialized => _initialized;
    }
}

namespace WinRT.lannerenGenericHelpers
{
    using global::System;
    using global::System.ComponentModel;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    using global::WinRT;
    
    internal static partial class IDictionary_string_int
    {
        /// <summary>
        /// Lookup for a string-to-int map. The HSTRING key is converted to a managed string before
        /// the call.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_Lookup_0(IntPtr thisPtr, IntPtr key, int* __return_value__)
        {
            // A failed lookup (for example a missing key) returns an error HRESULT with 0 written
            // as the value.
            int __result = default;
            *__return_value__ = default;
            try
            {
                __result = global::ABI.System.Collections.Generic.IDictionaryMethods<string, int>.Abi_Lookup_0(thisPtr, global::WinRT.MarshalString.FromAbi(key));
                *__return_value__ = __result;
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
        
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_HasKey_2(IntPtr thisPtr, IntPtr key, byte* __return_value__)
        {
            bool __result = default;
            *__return_value__ = default;
            try
            {
                __result = global::ABI.System.Collections.Generic.IDictionaryMethods<string, int>.Abi_HasKey_2(thisPtr, global::WinRT.MarshalString.FromAbi(key));
                *__return_value__ = __result ? (byte)1 : (byte)0;
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
        
        /// <summary>
        /// Returns a read-only view marshalled as an interface pointer. On failure the pointer
        /// stays null.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_GetView_3(IntPtr thisPtr, IntPtr* __return_value__)
        {
            global::System.Collections.Generic.IReadOnlyDictionary<string, int> __result = default;
            *__return_value__ = default;
            try
            {
                __result = global::ABI.System.Collections.Generic.IDictionaryMethods<string, int>.Abi_GetView_3(thisPtr);
                *__return_value__ = MarshalInterface<global::System.Collections.Generic.IReadOnlyDictionary<string, int>>.FromManaged(__result);
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
        
        /// <summary>
        /// The byte result tells the native caller whether the key already existed and was
        /// replaced.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_Insert_4(IntPtr thisPtr, IntPtr key, int value, byte* __return_value__)
        {
            bool __result = default;
            *__return_value__ = default;
            try
            {
                __result = global::ABI.System.Collections.Generic.IDictionaryMethods<string, int>.Abi_Insert_4(thisPtr, global::WinRT.MarshalString.FromAbi(key), value);
                *__return_value__ = __result ? (byte)1 : (byte)0;
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
        
        /// <summary>
        /// Has no out pointer, so only the HRESULT reports success or failure.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static int Do_Abi_Remove_5(IntPtr thisPtr, IntPtr key)
        {
            try
            {
                global::ABI.System.Collections.Generic.IDictionaryMethods<string, int>.Abi_Remove_5(thisPtr, global::WinRT.MarshalString.FromAbi(key));
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
        
        /// <summary>
        /// Clear reports only through the HRESULT.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static int Do_Abi_Clear_6(IntPtr thisPtr)
        {
            try
            {
                global::ABI.System.Collections.Generic.IDictionaryMethods<string, int>.Abi_Clear_6(thisPtr);
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
        
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_get_Size_1(IntPtr thisPtr, uint* __return_value__)
        {
            uint __result = default;
            *__return_value__ = default;
            try
            {
                __result = global::ABI.System.Collections.Generic.IDictionaryMethods<string, int>.Abi_get_Size_1(thisPtr);
                *__return_value__ = __result;
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        /// <summary>
        /// Calls Init once on first use of this type.
        /// </summary>
        private static readonly bool _initialized = Init();
        internal static bool Initialized => _initialized;
    }
}

namespace WinRT.lannerenGenericHelpers
{
    using global::System;
    using global::System.ComponentModel;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    using global::WinRT;
    
    internal static partial class IEnumerator_Microsoft_UI_Xaml_Documents_Inline
    {
        /// <summary>
        /// MoveNext for an iterator over XAML Inline elements. The byte result means the iterator
        /// still has a current item.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_MoveNext_2(IntPtr thisPtr, byte* __return_value__)
        {
            bool __result = default;
            *__return_value__ = default;
            try
            {
                __result = global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.UI.Xaml.Documents.Inline>.Abi_MoveNext_2(thisPtr);
                *__return_value__ = __result ? (byte)1 : (byte)0;
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
        
        /// <summary>
        /// Fills the caller's buffer from the current position and returns the number of items
        /// written.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_GetMany_3(IntPtr thisPtr, int __itemsSize, IntPtr items, uint* __return_value__)
        {
            uint __result = default;
            *__return_value__ = default;
            // Built from the native buffer before the try, so a failure in this conversion is not
            // turned into an HRESULT.
            global::Microsoft.UI.Xaml.Documents.Inline[] __itemsArray = global::ABI.Microsoft.UI.Xaml.Documents.Inline.FromAbiArray((__itemsSize, items));
            try
            {
                __result = global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.UI.Xaml.Documents.Inline>.Abi_GetMany_3(thisPtr, ref __itemsArray);
                Marshaler<global::Microsoft.UI.Xaml.Documents.Inline>.CopyManagedArray(__itemsArray, items);
                *__return_value__ = __result;
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
        // IEnumerator<T>
        
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_get_Current_0(IntPtr thisPtr, IntPtr* __return_value__)
        {
            global::Microsoft.UI.Xaml.Documents.Inline __result = default;
            *__return_value__ = default;
            try
            {
                __result = global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.UI.Xaml.Documents.Inline>.Abi_get_Current_0(thisPtr);
                *__return_value__ = global::ABI.Microsoft.UI.Xaml.Documents.Inline.FromManaged(__result);
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
        
        [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_get_HasCurrent_1(IntPtr thisPtr, byte* __return_value__)
        {
            bool __result = default;
            *__return_value__ = default;
            try
            {
                __result = global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.UI.Xaml.Documents.Inline>.Abi_get_HasCurrent_1(thisPtr);
                *__return_value__ = __result ? (byte)1 : (byte)0;
            }
            catch (Exception __exception__)
            {
                ExceptionHelpers.SetErrorInfo(__exception__);
                return ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        /// <summary>
        /// Runs Init on first use of this type.
        /// </summary>
        private static readonly bool _initialized = Init();
        internal static bool Initialized => _initialized;
    }
}
