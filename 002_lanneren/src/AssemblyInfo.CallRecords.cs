/*
 * Defines thirty-eight plain holder classes, Record02 through Record39, each bundling a target
 * object, a pointer-sized handle, an argument array and a 32-bit code; some also add a signed-byte
 * array, an int array or a handle array. No member here reads or checks these values: each
 * constructor only assigns its parameters to public fields, so what they mean is fixed wholly by
 * the code that builds and reads the records. The classes share no state and need no call order.
 * An instance is filled as soon as its constructor returns, though any field can be reassigned
 * later.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// LayoutKind.Auto lets the runtime choose the field order in memory, so this class cannot be
/// marshaled to unmanaged code as a formatted type; CharSet.Auto affects only string fields, and
/// none are declared here.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record02 {
    /// <summary>
    /// Typed as object, so it takes any reference or boxed value type, and null is stored without
    /// complaint.
    /// </summary>
    public object Target;
    /// <summary>
    /// IntPtr is 4 bytes in a 32-bit process and 8 bytes in a 64-bit one, so converting this value
    /// to int can overflow on 64-bit; IntPtr.Zero passes through unchecked.
    /// </summary>
    public IntPtr Handle;
    /// <summary>
    /// The array reference is kept, not copied, so later writes to its elements by the caller show
    /// up through this field; a null or empty array is accepted.
    /// </summary>
    public object[] Arguments;
    /// <summary>
    /// Any int is accepted, negatives and zero included; the constructor applies no range check.
    /// </summary>
    public int Code;

    /// <summary>
    /// Assigns each parameter straight to the matching field and does nothing else, so a record
    /// built entirely from nulls and zeros is still a valid instance.
    /// </summary>
    public Record02 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        // Code is the last assignment, but the order is free here because no assignment reads
        // another field.
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record03 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record03 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record04 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;
    /// <summary>
    /// Signed bytes range from -128 to 127, so a raw byte 0xFF placed here reads back as -1; the
    /// array is held by reference, like Arguments.
    /// </summary>
    public sbyte[] Data;

    /// <summary>
    /// Takes the four shared values first and the data array last, the same order used by every
    /// class in this file that adds a single extra array.
    /// </summary>
    public Record04 (object target, IntPtr handle, object[] arguments, int code, sbyte[] data) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
        Data = data;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record05 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record05 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record06 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record06 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record07 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;
    /// <summary>
    /// Holds 32-bit integers by reference; unlike Data, its length counts ints rather than bytes,
    /// so three values occupy 12 bytes of element storage.
    /// </summary>
    public int[] Values;

    public Record07 (object target, IntPtr handle, object[] arguments, int code, int[] values) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
        Values = values;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record08 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record08 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record09 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record09 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record10 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record10 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record11 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record11 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record12 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    /// <summary>
    /// Record12 is built the same way as Record02: four assignments, no checks and no side effects
    /// beyond the new object.
    /// </summary>
    public Record12 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record13 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;
    /// <summary>
    /// Same signed-byte array as in Record04; Record13 and Record04 have identical fields yet
    /// remain distinct, unrelated types.
    /// </summary>
    public sbyte[] Data;

    public Record13 (object target, IntPtr handle, object[] arguments, int code, sbyte[] data) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
        Data = data;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record14 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record14 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record15 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record15 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record16 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record16 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record17 {
    /// <summary>
    /// Target may refer to any object, including another record, so records can be nested without
    /// this class knowing.
    /// </summary>
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record17 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record18 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;
    /// <summary>
    /// An array of pointer-sized values, found only in Record18 in this file; in a 64-bit process
    /// three handles take 24 bytes of element storage, and in a 32-bit one they take 12.
    /// </summary>
    public IntPtr[] Handles;

    /// <summary>
    /// Stores the handles array as given, so it may differ in length from Arguments or be null; no
    /// link between the single Handle and this array is enforced.
    /// </summary>
    public Record18 (object target, IntPtr handle, object[] arguments, int code, IntPtr[] handles) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
        Handles = handles;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record19 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record19 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

/// <summary>
/// Fields are public and writable, so code holding a Record20 can replace Handle or Arguments at
/// any time; nothing marks an instance as finished.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record20 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record20 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record21 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record21 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record22 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record22 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record23 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;
    public sbyte[] Data;
    /// <summary>
    /// Record23 is the only class here with both Data and Values, each an independent reference
    /// that may be null or of any length.
    /// </summary>
    public int[] Values;

    /// <summary>
    /// Data comes before values; because sbyte[] and int[] are different types, passing them in
    /// swapped order fails to compile rather than mixing them up.
    /// </summary>
    public Record23 (object target, IntPtr handle, object[] arguments, int code, sbyte[] data, int[] values) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
        Data = data;
        Values = values;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record24 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;
    /// <summary>
    /// Same int array field as Record07 and Record29, held by reference.
    /// </summary>
    public int[] Values;

    public Record24 (object target, IntPtr handle, object[] arguments, int code, int[] values) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
        Values = values;
    }
}

/// <summary>
/// One of nine classes here whose only addition is a signed-byte Data array, alongside Record04,
/// Record13, Record26, Record27, Record28, Record31, Record32 and Record38.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record25 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;
    public sbyte[] Data;

    public Record25 (object target, IntPtr handle, object[] arguments, int code, sbyte[] data) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
        Data = data;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record26 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;
    public sbyte[] Data;

    public Record26 (object target, IntPtr handle, object[] arguments, int code, sbyte[] data) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
        Data = data;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record27 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;
    public sbyte[] Data;

    public Record27 (object target, IntPtr handle, object[] arguments, int code, sbyte[] data) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
        Data = data;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record28 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;
    public sbyte[] Data;

    public Record28 (object target, IntPtr handle, object[] arguments, int code, sbyte[] data) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
        Data = data;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record29 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;
    public int[] Values;

    /// <summary>
    /// Record29 takes values last; a null values array is stored as is, so readers must check for
    /// null before using its Length.
    /// </summary>
    public Record29 (object target, IntPtr handle, object[] arguments, int code, int[] values) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
        Values = values;
    }
}

/// <summary>
/// A four-field record like Record02, with nothing beyond the shared target, handle, arguments and
/// code.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record30 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record30 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record31 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;
    public sbyte[] Data;

    public Record31 (object target, IntPtr handle, object[] arguments, int code, sbyte[] data) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
        Data = data;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record32 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;
    public sbyte[] Data;

    public Record32 (object target, IntPtr handle, object[] arguments, int code, sbyte[] data) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
        Data = data;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record33 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record33 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

/// <summary>
/// Being a class, not a struct, a Record34 is passed by reference, so two variables can share one
/// instance and see each other's field changes.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record34 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record34 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record35 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record35 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record36 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record36 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record37 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    public Record37 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record38 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;
    /// <summary>
    /// Signed-byte array stored by reference; Record38 is the last class in the file to carry one.
    /// </summary>
    public sbyte[] Data;

    public Record38 (object target, IntPtr handle, object[] arguments, int code, sbyte[] data) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
        Data = data;
    }
}

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class Record39 {
    public object Target;
    public IntPtr Handle;
    public object[] Arguments;
    public int Code;

    /// <summary>
    /// As in every constructor here, the four shared values are assigned in the order target,
    /// handle, arguments, code, and the new instance keeps the caller's argument array itself.
    /// </summary>
    public Record39 (object target, IntPtr handle, object[] arguments, int code) {
        Target = target;
        Handle = handle;
        Arguments = arguments;
        Code = code;
    }
}
