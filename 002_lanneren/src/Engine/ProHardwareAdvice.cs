using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;
using System.Runtime.CompilerServices;

namespace lanneren.Engine
{
    public sealed partial class ProHardwareAdvice
    {
        private int number;
        /// <summary>
        /// The text fields are never assigned in this type's members, so they stay null until
        /// something else sets them.
        /// </summary>
        private string text1;
        private bool flag1;
        private bool flag2;
        private bool flag3;
        private bool flag4;
        private bool flag5;
        private bool flag6;
        private bool flag7;
        private bool flag8;
        private string text2;
        private string text3;
        private string text4;

        private static nint[] NumberGetterTable = null!;
        private static nint[] Text1GetterTable = null!;
        private static nint[] Flag1GetterTable = null!;
        private static nint[] Flag2GetterTable = null!;
        private static nint[] Flag3GetterTable = null!;
        private static nint[] Flag4GetterTable = null!;
        private static nint[] Flag5GetterTable = null!;
        private static nint[] Flag6GetterTable = null!;
        private static nint[] Flag7GetterTable = null!;
        private static nint[] Flag8GetterTable = null!;
        private static nint[] Text2GetterTable = null!;
        private static nint[] Text3GetterTable = null!;
        private static nint[] Text4GetterTable = null!;
        private static nint[] ObjectActionTable = null!;

        /// <summary>
        /// Each init call writes only its own table. The reverse order here has no effect, and the
        /// calls may be reordered freely.
        /// </summary>
        static ProHardwareAdvice()
        {
            InitObjectActionTable();
            InitText4GetterTable();
            InitText3GetterTable();
            InitText2GetterTable();
            InitFlag8GetterTable();
            InitFlag7GetterTable();
            InitFlag6GetterTable();
            InitFlag5GetterTable();
            InitFlag4GetterTable();
            InitFlag3GetterTable();
            InitFlag2GetterTable();
            InitFlag1GetterTable();
            InitText1GetterTable();
            InitNumberGetterTable();
        }

        /// <summary>
        /// Static and takes the instance explicitly, so its address fits a
        /// delegate*&lt;ProHardwareAdvice, int&gt;.
        /// </summary>
        private static int GetNumber(ProHardwareAdvice a) => a.number;

        /// <summary>
        /// A one-slot table. Index 0 is the only valid index.
        /// </summary>
        private static unsafe void InitNumberGetterTable()
        {
            NumberGetterTable = new nint[1];
            NumberGetterTable[0] = (nint)(delegate*<ProHardwareAdvice, int>)&GetNumber;
        }

        /// <summary>
        /// Returns null while text1 is unset. Readers should expect that.
        /// </summary>
        private static string GetText1(ProHardwareAdvice a) => a.text1;

        private static unsafe void InitText1GetterTable()
        {
            Text1GetterTable = new nint[1];
            Text1GetterTable[0] = (nint)(delegate*<ProHardwareAdvice, string>)&GetText1;
        }

        /// <summary>
        /// The flag getters share one pattern: a static accessor with a one-slot table. An unset
        /// flag reads false.
        /// </summary>
        private static bool GetFlag1(ProHardwareAdvice a) => a.flag1;

        private static unsafe void InitFlag1GetterTable()
        {
            Flag1GetterTable = new nint[1];
            Flag1GetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetFlag1;
        }

        private static bool GetFlag2(ProHardwareAdvice a) => a.flag2;

        private static unsafe void InitFlag2GetterTable()
        {
            Flag2GetterTable = new nint[1];
            Flag2GetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetFlag2;
        }

        private static bool GetFlag3(ProHardwareAdvice a) => a.flag3;

        private static unsafe void InitFlag3GetterTable()
        {
            Flag3GetterTable = new nint[1];
            Flag3GetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetFlag3;
        }

        private static bool GetFlag4(ProHardwareAdvice a) => a.flag4;

        private static unsafe void InitFlag4GetterTable()
        {
            Flag4GetterTable = new nint[1];
            Flag4GetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetFlag4;
        }

        private static bool GetFlag5(ProHardwareAdvice a) => a.flag5;

        private static unsafe void InitFlag5GetterTable()
        {
            Flag5GetterTable = new nint[1];
            Flag5GetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetFlag5;
        }

        private static bool GetFlag6(ProHardwareAdvice a) => a.flag6;

        private static unsafe void InitFlag6GetterTable()
        {
            Flag6GetterTable = new nint[1];
            Flag6GetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetFlag6;
        }

        private static bool GetFlag7(ProHardwareAdvice a) => a.flag7;

        private static unsafe void InitFlag7GetterTable()
        {
            Flag7GetterTable = new nint[1];
            Flag7GetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetFlag7;
        }

        private static bool GetFlag8(ProHardwareAdvice a) => a.flag8;

        private static unsafe void InitFlag8GetterTable()
        {
            Flag8GetterTable = new nint[1];
            Flag8GetterTable[0] = (nint)(delegate*<ProHardwareAdvice, bool>)&GetFlag8;
        }

        /// <summary>
        /// The text getters share text1's pattern and return null until the field is set.
        /// </summary>
        private static string GetText2(ProHardwareAdvice a) => a.text2;

        private static unsafe void InitText2GetterTable()
        {
            Text2GetterTable = new nint[1];
            Text2GetterTable[0] = (nint)(delegate*<ProHardwareAdvice, string>)&GetText2;
        }

        private static string GetText3(ProHardwareAdvice a) => a.text3;

        private static unsafe void InitText3GetterTable()
        {
            Text3GetterTable = new nint[1];
            Text3GetterTable[0] = (nint)(delegate*<ProHardwareAdvice, string>)&GetText3;
        }

        private static string GetText4(ProHardwareAdvice a) => a.text4;

        private static unsafe void InitText4GetterTable()
        {
            Text4GetterTable = new nint[1];
            Text4GetterTable[0] = (nint)(delegate*<ProHardwareAdvice, string>)&GetText4;
        }

        /// <summary>
        /// Filled first in the static constructor. The stored method takes an object argument, so
        /// its pointer must be cast back as delegate*&lt;object, void&gt;.
        /// </summary>
        private static unsafe void InitObjectActionTable()
        {
            ObjectActionTable = new nint[1];
        }
    }
}
