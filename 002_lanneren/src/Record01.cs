/*
 * Holds a target object, pointer-sized handle, argument array and 32-bit code in public fields,
 * stored exactly as its constructor receives them.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record01 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record01 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}
