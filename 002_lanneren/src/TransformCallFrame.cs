using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class TransformCallFrame
{
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Index;

    public TransformCallFrame(object target, IntPtr handle, object[] arguments, int index)
    {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Index = index;
    }
}
