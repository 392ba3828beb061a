/*
 * Holds one cached fingerprint string and a set of static one-call wrappers over WMI lookups, MD5
 * hashing, string joins and comparisons. Each method forwards a single call to the framework or to
 * another member of the class and returns its result unchanged. The two parallel sets of
 * ManagementClass wrappers follow one order: create the class, get its instances, get an
 * enumerator, call MoveNext before reading Current, read a property by name, then dispose. The
 * hashing wrappers chain ASCII bytes into MD5 ComputeHash and then into GetHexString. Each RunStep
 * method calls one parameterless member and returns nothing.
 */
namespace lanneren
{
    using System;
    using System.Runtime.ExceptionServices;
    using System.Security.Principal;
    using System.Security.Cryptography;
    using System.Windows;
    using System.Windows.Media.Animation;
    using System.Runtime.CompilerServices;
    using System.Runtime.Versioning;
    using System.Text;
    using System.Security.AccessControl;
    using System.ServiceProcess;
    using System.Net.Sockets;
    using Microsoft.Win32.TaskScheduler;
    using System.Security;
    using System.Security.Permissions;
    using System.Management;
    using Hardware.Info;

    public partial class FingerPrint
    {
        /// <summary>
        /// Static cache read by GetFingerPrintValue; it stays null until some member assigns it.
        /// </summary>
        static string fingerPrint;

        /// <summary>
        /// These thirteen static IntPtr arrays start null, as static fields do, until something
        /// assigns them.
        /// </summary>
        static System.IntPtr[] offsetTable1;

        static System.IntPtr[] offsetTable2;

        static System.IntPtr[] offsetTable3;

        static System.IntPtr[] offsetTable4;

        static System.IntPtr[] offsetTable5;

        static System.IntPtr[] offsetTable6;

        static System.IntPtr[] offsetTable7;

        static System.IntPtr[] offsetTable8;

        static System.IntPtr[] offsetTable9;

        static System.IntPtr[] offsetTable10;

        static System.IntPtr[] offsetTable11;

        static System.IntPtr[] offsetTable12;

        static System.IntPtr[] offsetTable13;

        static string GetFingerPrintValue()
        {
            return fingerPrint;
        }

        /// <summary>
        /// Treats null and "" alike, so a missing value and an empty value get the same answer.
        /// </summary>
        static bool IsNullOrEmptyText(string a)
        {
            return string.IsNullOrEmpty(a);
        }

        /// <summary>
        /// Forwards to cpuId; the other Get*Id wrappers below do the same for their own member.
        /// </summary>
        static string GetCpuId()
        {
            return cpuId();
        }

        static string GetBiosId()
        {
            return biosId();
        }

        static string GetBaseId()
        {
            return baseId();
        }

        static string GetVideoId()
        {
            return videoId();
        }

        static string GetMacId()
        {
            return macId();
        }

        /// <summary>
        /// string.Concat treats null array elements as empty, so {"A", null, "B"} gives "AB".
        /// </summary>
        static string ConcatParts(string[] a)
        {
            return string.Concat(a);
        }

        static string HashText(string a)
        {
            return GetHash(a);
        }

        /// <summary>
        /// The provider is IDisposable and the caller owns it; MD5 output is always 16 bytes.
        /// </summary>
        static MD5CryptoServiceProvider CreateMd5Provider()
        {
            return new MD5CryptoServiceProvider();
        }

        /// <summary>
        /// ASCIIEncoding replaces each character above 0x7F with '?', so non-ASCII text loses
        /// detail before it is hashed.
        /// </summary>
        static ASCIIEncoding CreateAsciiEncoding()
        {
            return new ASCIIEncoding();
        }

        static byte[] GetTextBytes(Encoding a , string b)
        {
            return a.GetBytes(b);
        }

        /// <summary>
        /// Throws if b is null; with an MD5 provider the result is always 16 bytes.
        /// </summary>
        static byte[] ComputeHashBytes(HashAlgorithm a , byte[] b)
        {
            return a.ComputeHash(b);
        }

        /// <summary>
        /// Forwards to GetHexString, which turns the hash bytes into text.
        /// </summary>
        static string ToHexString(byte[] a)
        {
            return GetHexString(a);
        }

        static string GetEmptyText()
        {
            return string.Empty;
        }

        /// <summary>
        /// The ref only passes the char by reference; the value is never changed.
        /// </summary>
        static string CharToString(ref char a)
        {
            return a.ToString();
        }

        /// <summary>
        /// A null operand counts as empty, so "a" + null gives "a".
        /// </summary>
        static string AppendText(string a , string b)
        {
            return a + b;
        }

        static string IntToString(ref int a)
        {
            return a.ToString();
        }

        /// <summary>
        /// The argument is a WMI class name; no query runs until GetInstances is called.
        /// </summary>
        static ManagementClass CreateManagementClass(string a)
        {
            return new ManagementClass(a);
        }

        static ManagementObjectCollection GetClassInstances(ManagementClass a)
        {
            // Returns a disposable collection; the caller must dispose it once enumeration ends.
            return a.GetInstances();
        }

        static ManagementObjectCollection.ManagementObjectEnumerator GetInstanceEnumerator(ManagementObjectCollection a)
        {
            return a.GetEnumerator();
        }

        /// <summary>
        /// Current is only valid after MoveNext has returned true.
        /// </summary>
        static ManagementBaseObject GetCurrentInstance(ManagementObjectCollection.ManagementObjectEnumerator a)
        {
            return a.Current;
        }

        /// <summary>
        /// The indexer throws ManagementException for an unknown property name, and it returns null
        /// when the property exists but has no value.
        /// </summary>
        static object GetPropertyValue(ManagementBaseObject a, string b)
        {
            return a[b];
        }

        /// <summary>
        /// Throws NullReferenceException when it is given the null that GetPropertyValue returns
        /// for an empty property.
        /// </summary>
        static string ValueToString(object a)
        {
            return a.ToString();
        }

        /// <summary>
        /// The comparison mode decides the match, e.g. OrdinalIgnoreCase makes "TRUE" equal "True".
        /// </summary>
        static bool EqualsWithComparison(string a , string b , StringComparison c)
        {
            return string.Equals(a, b, c);
        }

        /// <summary>
        /// Ordinal and case-sensitive; two nulls compare equal.
        /// </summary>
        static bool AreEqual(string a , string b)
        {
            return a == b;
        }

        /// <summary>
        /// Returns false once every instance has been read; after that Current must not be used.
        /// </summary>
        static bool MoveToNextInstance(ManagementObjectCollection.ManagementObjectEnumerator a)
        {
            return a.MoveNext();
        }

        /// <summary>
        /// Throws NullReferenceException when a is null.
        /// </summary>
        static void DisposeObject(IDisposable a)
        {
            a.Dispose();
        }

        /// <summary>
        /// Same behaviour as CreateManagementClass; this second set of wrappers serves a separate
        /// lookup loop.
        /// </summary>
        static ManagementClass CreatePropertyClass(string a)
        {
            return new ManagementClass(a);
        }

        static ManagementObjectCollection GetPropertyClassInstances(ManagementClass a)
        {
            return a.GetInstances();
        }

        static ManagementObjectCollection.ManagementObjectEnumerator GetPropertyEnumerator(ManagementObjectCollection a)
        {
            return a.GetEnumerator();
        }

        static ManagementBaseObject GetCurrentPropertyInstance(ManagementObjectCollection.ManagementObjectEnumerator a)
        {
            return a.Current;
        }

        /// <summary>
        /// Ordinal and case-sensitive, so "abc" != "ABC" is true.
        /// </summary>
        static bool AreNotEqual(string a , string b)
        {
            return a != b;
        }

        /// <summary>
        /// Same indexer rules as GetPropertyValue: throws for an unknown name and returns null for
        /// an empty value.
        /// </summary>
        static object ReadPropertyValue(ManagementBaseObject a , string b)
        {
            return a[b];
        }

        /// <summary>
        /// Throws if the value read is null.
        /// </summary>
        static string PropertyValueToString(object a)
        {
            return a.ToString();
        }

        /// <summary>
        /// Must return true before GetCurrentPropertyInstance is called.
        /// </summary>
        static bool MoveToNextPropertyInstance(ManagementObjectCollection.ManagementObjectEnumerator a)
        {
            return a.MoveNext();
        }

        /// <summary>
        /// Call this after enumeration ends so the WMI enumerator and collection are released.
        /// </summary>
        static void DisposePropertyObject(IDisposable a)
        {
            a.Dispose();
        }

        /// <summary>
        /// QueryIdentifier1 through QueryIdentifier13 each pass both strings to identifier
        /// unchanged.
        /// </summary>
        static string QueryIdentifier1(string a , string b)
        {
            return identifier(a, b);
        }

        static bool IsSameText(string a , string b)
        {
            return a == b;
        }

        static string QueryIdentifier2(string a , string b)
        {
            return identifier(a, b);
        }

        /// <summary>
        /// + concatenation, so null parts count as empty.
        /// </summary>
        static string JoinTwo(string a , string b)
        {
            return a + b;
        }

        static string QueryIdentifier3(string a , string b)
        {
            return identifier(a, b);
        }

        static string JoinParts(string[] a)
        {
            return string.Concat(a);
        }

        static string QueryIdentifier4(string a , string b)
        {
            return identifier(a, b);
        }

        static string QueryIdentifier5(string a , string b)
        {
            return identifier(a, b);
        }

        static string QueryIdentifier6(string a , string b)
        {
            return identifier(a, b);
        }

        static string QueryIdentifier7(string a , string b)
        {
            return identifier(a, b);
        }

        /// <summary>
        /// Joins left to right; e.g. "A" + null + "C" + "D" gives "ACD".
        /// </summary>
        static string JoinFour(string a , string b , string c , string d)
        {
            return a + b + c + d;
        }

        static string QueryIdentifier8(string a , string b)
        {
            return identifier(a, b);
        }

        static string QueryIdentifier9(string a , string b)
        {
            return identifier(a, b);
        }

        static string QueryIdentifier10(string a , string b)
        {
            return identifier(a, b);
        }

        static string QueryIdentifier11(string a , string b)
        {
            return identifier(a, b);
        }

        /// <summary>
        /// Same result as JoinFour.
        /// </summary>
        static string JoinFourParts(string a , string b , string c , string d)
        {
            return a + b + c + d;
        }

        static string QueryIdentifier12(string a , string b)
        {
            return identifier(a, b);
        }

        static string QueryIdentifier13(string a , string b)
        {
            return identifier(a, b);
        }

        static string JoinPair(string a , string b)
        {
            return a + b;
        }

        /// <summary>
        /// Uses the three-argument identifier overload, unlike the two-argument QueryIdentifier
        /// methods.
        /// </summary>
        static string QueryIdentifierWithFilter(string a , string b , string c)
        {
            return identifier(a, b, c);
        }

        /// <summary>
        /// RunStep1 through RunStep12 each call one parameterless member; they take no input and
        /// return nothing.
        /// </summary>
        static void RunStep1()
        {
            setSerializationFormatterFromBaseCharArray();
        }

        static void RunStep2()
        {
            IsSubclassOfgetFileName();
        }

        static void RunStep3()
        {
            MethodBodyLastEvent();
        }

        static void RunStep4()
        {
            getThreeLetterWindowsLanguageNameProcessingExclusiveTask();
        }

        static void RunStep5()
        {
            ObjectHandleTokenType();
        }

        static void RunStep6()
        {
            EntityDeclgetTokenType();
        }

        static void RunStep7()
        {
            ASSEMBLYFLAGSTOKENMASKgetComparer();
        }

        static void RunStep8()
        {
            getUserModel();
        }

        static void RunStep9()
        {
            CompilationRelaxationsTimeZoneToken();
        }

        static void RunStep10()
        {
            DateMappingtail();
        }

        static void RunStep11()
        {
            getPropagationFlagsNoteChangeTime();
        }

        static void RunStep12()
        {
            getWrapperRevision();
        }

        /// <summary>
        /// Gives the same result as GetEmptyText.
        /// </summary>
        static string GetEmptyValue()
        {
            return string.Empty;
        }

    }

}
