using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lanneren;

public partial class CatalogGameEntry {
	/// <summary>
	/// The eight string fields are read only through the static accessors below, one accessor per
	/// field.
	/// </summary>
	private string _value1;

	private string _value2;

	private string _value3;

	private string _value4;

	private string _value5;

	private string _value6;

	private string _value7;

	private string _value8;

	private static IntPtr[] _pointerTable1;

	private static IntPtr[] _pointerTable2;

	private static IntPtr[] _pointerTable3;

	private static IntPtr[] _pointerTable4;

	private static IntPtr[] _pointerTable5;

	private static IntPtr[] _pointerTable6;

	private static IntPtr[] _pointerTable7;

	private static IntPtr[] _pointerTable8;

	private static IntPtr[] _pointerTable9;

	private static IntPtr[] _pointerTable10;

	/// <summary>
	/// Each accessor takes the instance as a parameter and throws NullReferenceException when it is
	/// given null.
	/// </summary>
	private static string GetValue1(CatalogGameEntry a) {
		return a._value1;
	}

	static CatalogGameEntry() {
		HebrewValueCMSASSEMBLYREFERENCEFLAGOPTIONAL();
		IsolatedStorageExceptionDelta();
		EndThreadAffinitygetMethodBase();
		getNativeNameCgtUn();
		ServerFaultMscorlibKeyedCollectionDebugView();
		IEnumDefinitionIdentityAddTask();
		BeginExceptFilterBlockgetRemaining();
		HasExtensionGetStubData();
		getRootScopeSizeConst();
		KeyContainerNamesetFirstDayOfWeek();
	}

	private static string GetValue2(CatalogGameEntry a) {
		return a._value2;
	}

	private static string GetValue3(CatalogGameEntry a) {
		return a._value3;
	}

	private static string GetValue4(CatalogGameEntry a) {
		return a._value4;
	}

	private static string GetValue5(CatalogGameEntry a) {
		return a._value5;
	}

	private static string GetValue6(CatalogGameEntry a) {
		return a._value6;
	}

	private static string GetValue7(CatalogGameEntry a) {
		return a._value7;
	}

	private static string GetValue8(CatalogGameEntry a) {
		return a._value8;
	}

	/// <summary>
	/// GetExe and GetExeValue both return the Exe property, so either one can be used where the
	/// other is.
	/// </summary>
	private static string GetExe(CatalogGameEntry a) {
		return a.Exe;
	}

	/// <summary>
	/// Returns true for null, for an empty string and for a string of only whitespace, so a value
	/// such as " " counts as missing.
	/// </summary>
	private static bool IsBlank(string a) {
		return string.IsNullOrWhiteSpace(a);
	}

	private static string GetName(CatalogGameEntry a) {
		return a.Name;
	}

	private static string GetExeValue(CatalogGameEntry a) {
		return a.Exe;
	}

	/// <summary>
	/// C# treats null operands as empty here, so the call never throws. For example, Concat("a",
	/// null, "c") gives "ac".
	/// </summary>
	private static string Concat(string a, string b, string c) {
		return a + b + c;
	}
}
