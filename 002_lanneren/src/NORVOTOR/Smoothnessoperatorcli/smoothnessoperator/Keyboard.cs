/*
 * Three plain holder classes each bundle a target object, a native-sized handle, an argument array
 * and a count with typed arrays: ints, signed bytes plus ints, or pointers. A static flag sits
 * alongside them, and the holders only store what their constructors receive.
 */
using System;
using System.Runtime.InteropServices;

namespace NORVOTOR.Smoothnessoperatorcli.smoothnessoperator
{
    /// <summary>
    /// LayoutKind.Auto lets the runtime order fields freely, so these classes cannot be marshaled
    /// to native code by layout.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class IntArrayEntry
    {
        public object Target;
        public nint Handle;
        public object[] Arguments;
        /// <summary>
        /// Count is stored as given; nothing here ties it to any array's length.
        /// </summary>
        public int Count;
        public int[] Values;

        public IntArrayEntry(object target, nint handle, object[] arguments, int count, int[] values)
        {
            // The caller's array references are kept, not copied, so later edits to those arrays
            // show through.
            Target = target;
            Handle = handle;
            Arguments = arguments;
            Count = count;
            Values = values;
        }
    }

    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class SignedByteArrayEntry
    {
        public object Target;
        public nint Handle;
        public object[] Arguments;
        public int Count;
        /// <summary>
        /// Bytes and Values are independent arrays with no enforced length relation.
        /// </summary>
        public sbyte[] Bytes;
        public int[] Values;

        public SignedByteArrayEntry(object target, nint handle, object[] arguments, int count, sbyte[] bytes, int[] values)
        {
            Target = target;
            Handle = handle;
            Arguments = arguments;
            Count = count;
            Bytes = bytes;
            Values = values;
        }
    }

    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class PointerArrayEntry
    {
        public object Target;
        public nint Handle;
        public object[] Arguments;
        public int Count;
        public nint[] Pointers;

        public PointerArrayEntry(object target, nint handle, object[] arguments, int count, nint[] pointers)
        {
            Target = target;
            Handle = handle;
            Arguments = arguments;
            Count = count;
            Pointers = pointers;
        }
    }

    internal class RuntimeFlags
    {
        /// <summary>
        /// Static, so one process-wide switch shared by every caller; it starts false.
        /// </summary>
        internal static bool Enabled = false;
    }
}
