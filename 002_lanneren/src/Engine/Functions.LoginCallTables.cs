/*
 * Gathers small static forwarding methods that read or write shared static fields
 * (LastAutoLoginUrl, _hashAL, _autologinchecker) and fields of a Functions instance passed in, so
 * none of them keeps state of its own. The groups cover stored user data, auto-login requests and
 * their timer, status polling, saving credentials, HWID registration, desktop login checks, stored
 * logins, URL slicing, and folder and file creation. Most groups also have an Initialize method
 * that allocates an nint array and fills it with typed function pointers, one per slot. A slot's
 * index is how its method is found later, so slot positions and the signature used in each cast
 * form a fixed contract with the code that reads the array. A slot can only be used after its
 * Initialize method has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Engine.Management;
using lanneren.Models;
using lanneren.Properties.Langs;

namespace lanneren.Engine
{
    public partial class Functions
    {
        /// <summary>
        /// Returns true for null, for "" and for whitespace-only text such as " \t". It is stored
        /// in slot 2 of the meta table.
        /// </summary>
        private static bool MetaIsNullOrWhiteSpace(string a)
        {
            return string.IsNullOrWhiteSpace(a);
        }

        /// <summary>
        /// Passes both arguments to ExtractJsonValue in the same order, so swapping them at a call
        /// site changes what ExtractJsonValue receives.
        /// </summary>
        private static string MetaExtractJsonValue(string a, string b)
        {
            return lanneren.Engine.Functions.ExtractJsonValue(a, b);
        }

        /// <summary>
        /// Takes each address through a typed delegate* cast, so the compiler checks that the
        /// method matches the signature before the pointer is stored as nint. A reader must cast
        /// the slot back to exactly that signature, because a call through a mismatched function
        /// pointer has undefined behavior.
        /// </summary>
        private static unsafe void InitializeMetaTable()
        {
            // A new array replaces any table from an earlier call. Slots are never appended.
            getNoPromptMeta = new nint[4];
            getNoPromptMeta[0] = (nint)(delegate*<bool>)(&PreventClassMembersEventChannelType);
            getNoPromptMeta[1] = (nint)(delegate*<string>)(&FileRemotingMethodCachedData);
            getNoPromptMeta[2] = (nint)(delegate*<string, bool>)(&MetaIsNullOrWhiteSpace);
            getNoPromptMeta[3] = (nint)(
                delegate*<string, string, string>
            )(&MetaExtractJsonValue);
        }

        /// <summary>
        /// Slot 0 of the vault table: it reports whether UserDataVault already holds a user-data
        /// JSON.
        /// </summary>
        private static bool VaultUserDataExists()
        {
            return lanneren.Engine.Management.UserDataVault.UserDataJsonExists();
        }

        /// <summary>
        /// Returns string.Empty and never null, so its result can go to VaultTrim without a null
        /// check.
        /// </summary>
        private static string VaultEmptyString()
        {
            return string.Empty;
        }

        /// <summary>
        /// Returns the JSON text exactly as UserDataVault reads it. Slot 0 can be used first to
        /// check that a stored copy exists.
        /// </summary>
        private static string VaultReadUserData()
        {
            return lanneren.Engine.Management.UserDataVault.ReadUserDataJson();
        }

        private static string VaultExtractJsonValue(string a, string b)
        {
            return lanneren.Engine.Functions.ExtractJsonValue(a, b);
        }

        /// <summary>
        /// Trim throws NullReferenceException on null. On text it strips whitespace at both ends,
        /// so " abc \n" becomes "abc".
        /// </summary>
        private static string VaultTrim(string a)
        {
            return a.Trim();
        }

        /// <summary>
        /// Fills five slots in this order: existence check, empty string, read, JSON value
        /// extraction and trim. Any reader picks them by these indices.
        /// </summary>
        private static unsafe void InitializeVaultTable()
        {
            EnableEventgetInvalidHandle = new nint[5];
            EnableEventgetInvalidHandle[0] = (nint)(delegate*<bool>)(&VaultUserDataExists);
            EnableEventgetInvalidHandle[1] = (nint)(delegate*<string>)(&VaultEmptyString);
            EnableEventgetInvalidHandle[2] = (nint)(delegate*<string>)(&VaultReadUserData);
            EnableEventgetInvalidHandle[3] = (nint)(
                delegate*<string, string, string>
            )(&VaultExtractJsonValue);
            EnableEventgetInvalidHandle[4] = (nint)(
                delegate*<string, string>
            )(&VaultTrim);
        }

        /// <summary>
        /// Overwrites the static LastAutoLoginUrl. StoreLastAutoLoginUrl writes the same field, so
        /// whichever runs last wins.
        /// </summary>
        private static void SetLastAutoLoginUrl(string a)
        {
            LastAutoLoginUrl = a;
        }

        /// <summary>
        /// Each call returns a new random Guid.
        /// </summary>
        private static Guid NewGuid()
        {
            return Guid.NewGuid();
        }

        /// <summary>
        /// The Guid comes in by ref. ToString uses the default "D" format: 36 lowercase characters
        /// in hyphenated 8-4-4-4-12 hex groups.
        /// </summary>
        private static string GuidToString(ref Guid a)
        {
            return a.ToString();
        }

        /// <summary>
        /// Stores into the static _hashAL, which StatusGetHashAL and SaveGetHashAL read back. It
        /// must be set before those groups build their requests, or they send whatever value the
        /// field held before.
        /// </summary>
        private static void SetHashAL(string a)
        {
            _hashAL = a;
        }

        /// <summary>
        /// The collection expression creates an empty Dictionary with the default string comparer,
        /// which is ordinal and case-sensitive, so "Id" and "id" are separate keys.
        /// </summary>
        private static Dictionary<string, string> NewAutoLoginDictionary()
        {
            return [];
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a duplicate key and ArgumentNullException on
        /// a null key, so each field name can be added only once per dictionary.
        /// </summary>
        private static void AddAutoLoginEntry(Dictionary<string, string> a, string b, string c)
        {
            a.Add(b, c);
        }

        /// <summary>
        /// This getter and the next three read the API login, password, hash and URL from the given
        /// instance each time they are called, so a change on that instance shows up in the next
        /// request.
        /// </summary>
        private static string GetAutoLoginApiLogin(Functions a)
        {
            return a.mysql_api_login;
        }

        private static string GetAutoLoginApiPass(Functions a)
        {
            return a.mysql_api_pass;
        }

        private static string GetAutoLoginApiHash(Functions a)
        {
            return a.mysql_api_hash;
        }

        private static string GetAutoLoginApiUrl(Functions a)
        {
            return a.mysql_api_url;
        }

        /// <summary>
        /// Passes the URL and the field dictionary to PostRequest on the given instance and returns
        /// its result unchanged.
        /// </summary>
        private static string PostAutoLoginRequest(
            Functions a,
            string b,
            Dictionary<string, string> c
        )
        {
            return a.PostRequest(b, c);
        }

        /// <summary>
        /// Returns a reference to the instance's mysqlid field, so an assignment through the result
        /// changes the field itself. Only a is read, and it must be a Functions or the cast throws
        /// InvalidCastException.
        /// </summary>
        private static ref string GetMysqlIdRef(
            object a,
            nint b,
            object[] c,
            sbyte[] d
        )
        {
            return ref ((Functions)a).mysqlid;
        }

        /// <summary>
        /// Turns an out parameter into a ref. TryParseAutoLoginSessionId must assign its out value,
        /// so b is overwritten even when the call returns false.
        /// </summary>
        private static bool TryParseSessionId(string a, ref string b)
        {
            return TryParseAutoLoginSessionId(a, out b);
        }

        /// <summary>
        /// Reads the session-failed text from the lang resources, not from a literal.
        /// </summary>
        private static string GetSessionFailedText()
        {
            return lang.AutoLogin_SessionFailed;
        }

        /// <summary>
        /// Forwards both strings to ShowMessage in the same order.
        /// </summary>
        private static void ShowAutoLoginMessage(string a, string b)
        {
            ShowMessage(a, b);
        }

        /// <summary>
        /// Returns the current static timer. CreateTimer followed by SetAutoLoginChecker replaces
        /// it, and an old timer that was not stopped and disposed first can still raise Elapsed.
        /// </summary>
        private static Timer GetAutoLoginChecker()
        {
            return _autologinchecker;
        }

        /// <summary>
        /// Stop sets Enabled to false. An Elapsed callback already queued on the thread pool can
        /// still run after this returns.
        /// </summary>
        private static void StopTimer(Timer a)
        {
            a.Stop();
        }

        /// <summary>
        /// Takes Component so a System.Timers.Timer can be passed. Setting Enabled on a disposed
        /// timer throws ObjectDisposedException, so a disposed timer can't be restarted.
        /// </summary>
        private static void DisposeComponent(System.ComponentModel.Component a)
        {
            a.Dispose();
        }

        /// <summary>
        /// A new System.Timers.Timer starts disabled, with a 100 ms interval and AutoReset true,
        /// until SetTimerInterval and SetTimerEnabled change it.
        /// </summary>
        private static Timer CreateTimer()
        {
            return new Timer();
        }

        /// <summary>
        /// Replaces the shared timer that GetAutoLoginChecker and StatusGetChecker both return.
        /// </summary>
        private static void SetAutoLoginChecker(Timer a)
        {
            _autologinchecker = a;
        }

        /// <summary>
        /// Handlers pile up: adding the same handler twice makes it run twice per tick. With no
        /// SynchronizingObject, Elapsed runs on a thread-pool thread and not on the UI thread.
        /// </summary>
        private static void AddElapsedHandler(Timer a, ElapsedEventHandler b)
        {
            a.Elapsed += b;
        }

        /// <summary>
        /// The interval is in milliseconds, so 5000 fires every five seconds. A value of zero or
        /// less, or one above Int32.MaxValue, throws ArgumentException.
        /// </summary>
        private static void SetTimerInterval(Timer a, double b)
        {
            a.Interval = b;
        }

        /// <summary>
        /// true starts the timer and false stops it. With AutoReset true it keeps firing every
        /// interval until it is stopped.
        /// </summary>
        private static void SetTimerEnabled(Timer a, bool b)
        {
            a.Enabled = b;
        }

        private static string GetMysqlId(Functions a)
        {
            return a.mysqlid;
        }

        /// <summary>
        /// Calls GetHwid on the instance on every call, so the value is not cached here.
        /// </summary>
        private static string GetAutoLoginHwid(Functions a)
        {
            return a.GetHwid();
        }

        private static string SanitizeAutoLoginHwid(string a)
        {
            return SanitizeHwidForUrl(a);
        }

        /// <summary>
        /// Passes all four strings, in order, to TrialUpsellService.GetDesktopAutologinUrl.
        /// Swapping two arguments at a call site builds a different URL.
        /// </summary>
        private static string GetDesktopAutologinUrl(
            string a,
            string b,
            string c,
            string d
        )
        {
            return lanneren.Services.TrialUpsellService.GetDesktopAutologinUrl(a, b, c, d);
        }

        private static void StoreLastAutoLoginUrl(string a)
        {
            LastAutoLoginUrl = a;
        }

        /// <summary>
        /// Returns the int? from the instance's OpenBrowserSafe, which HasProcessId and
        /// GetProcessIdOrDefault then inspect.
        /// </summary>
        private static int? OpenAutoLoginBrowser(
            Functions a,
            string b,
            TrayUrlBrowserMode c,
            string d
        )
        {
            return a.OpenBrowserSafe(b, c, d);
        }

        /// <summary>
        /// Unlike OpenAutoLoginBrowser, this calls the static InstalledBrowserHelper and needs no
        /// Functions instance. It returns an int? of the same shape.
        /// </summary>
        private static int? LaunchUrlWithFallbacks(
            string a,
            TrayUrlBrowserMode b,
            string c
        )
        {
            return InstalledBrowserHelper.TryLaunchUrlWithFallbacks(a, b, c);
        }

        /// <summary>
        /// HasProcessId and HasLaunchResult make the same HasValue check under two names.
        /// </summary>
        private static bool HasProcessId(ref int? a)
        {
            return a.HasValue;
        }

        /// <summary>
        /// Returns 0 when the value is null, so HasValue has to be checked first to tell a real
        /// result from no result.
        /// </summary>
        private static int GetProcessIdOrDefault(ref int? a)
        {
            return a.GetValueOrDefault();
        }

        private static bool HasLaunchResult(ref int? a)
        {
            return a.HasValue;
        }

        /// <summary>
        /// Forwards its one string to ShowBrowserLaunchFailed.
        /// </summary>
        private static void ShowLaunchFailed(string a)
        {
            ShowBrowserLaunchFailed(a);
        }

        /// <summary>
        /// Reads the instance's timeout each time, so a change on the instance affects the next
        /// status check.
        /// </summary>
        private static int StatusGetTimeout(Functions a)
        {
            return a.timeout;
        }

        /// <summary>
        /// Returns the same static timer as GetAutoLoginChecker, so stopping it here stops the
        /// auto-login checker.
        /// </summary>
        private static Timer StatusGetChecker()
        {
            return _autologinchecker;
        }

        private static void StatusStopTimer(Timer a)
        {
            a.Stop();
        }

        private static void StatusShowMessage(string a, string b)
        {
            ShowMessage(a, b);
        }

        private static string StatusGetMysqlId(Functions a)
        {
            return a.mysqlid;
        }

        /// <summary>
        /// String != compares ordinally and treats two nulls as equal. null against "" counts as
        /// different, and "1" against "1 " also differs.
        /// </summary>
        private static bool StatusNotEqual(string a, string b)
        {
            return a != b;
        }

        private static Dictionary<string, string> StatusNewDictionary()
        {
            return [];
        }

        private static void StatusAddEntry(Dictionary<string, string> a, string b, string c)
        {
            a.Add(b, c);
        }

        private static string StatusGetApiLogin(Functions a)
        {
            return a.mysql_api_login;
        }

        private static string StatusGetApiPass(Functions a)
        {
            return a.mysql_api_pass;
        }

        private static string StatusGetApiHash(Functions a)
        {
            return a.mysql_api_hash;
        }

        /// <summary>
        /// Reads _hashAL as SetHashAL last left it.
        /// </summary>
        private static string StatusGetHashAL()
        {
            return _hashAL;
        }

        private static string StatusGetApiUrl(Functions a)
        {
            return a.mysql_api_url;
        }

        private static string StatusPostRequest(
            Functions a,
            string b,
            Dictionary<string, string> c
        )
        {
            return a.PostRequest(b, c);
        }

        /// <summary>
        /// Reads the instance's status field at the moment of the call.
        /// </summary>
        private static string StatusGetStatus(Functions a)
        {
            return a.status;
        }

        /// <summary>
        /// Ordinal and case-sensitive: "OK" == "ok" is false, and null == null is true.
        /// </summary>
        private static bool StatusEquals(
            string a,
            string b
        )
        {
            return a == b;
        }

        /// <summary>
        /// Calls AutoLoginPasswordGenerateSucces on the given instance.
        /// </summary>
        private static void StatusPasswordGenerated(Functions a)
        {
            a.AutoLoginPasswordGenerateSucces();
        }

        /// <summary>
        /// Seventeen slots grouped by role: timeout, timer and message at 0 to 3, id read and
        /// comparison at 4 and 5, request building and sending at 6 to 13, and status read,
        /// equality and the success call at 14 to 16.
        /// </summary>
        private static unsafe void InitializeStatusTable()
        {
            SerStackgetExceptionTypeToken = new nint[17];
            SerStackgetExceptionTypeToken[0] = (nint)(
                delegate*<Functions, int>
            )(&StatusGetTimeout);
            SerStackgetExceptionTypeToken[1] = (nint)(
                delegate*<Timer>
            )(&StatusGetChecker);
            SerStackgetExceptionTypeToken[2] = (nint)(
                delegate*<Timer, void>
            )(&StatusStopTimer);
            SerStackgetExceptionTypeToken[3] = (nint)(
                delegate*<string, string, void>
            )(&StatusShowMessage);
            SerStackgetExceptionTypeToken[4] = (nint)(
                delegate*<Functions, string>
            )(&StatusGetMysqlId);
            SerStackgetExceptionTypeToken[5] = (nint)(
                delegate*<string, string, bool>
            )(&StatusNotEqual);
            SerStackgetExceptionTypeToken[6] = (nint)(
                delegate*<Dictionary<string, string>>
            )(&StatusNewDictionary);
            SerStackgetExceptionTypeToken[7] = (nint)(
                delegate*<Dictionary<string, string>, string, string, void>
            )(&StatusAddEntry);
            SerStackgetExceptionTypeToken[8] = (nint)(
                delegate*<Functions, string>
            )(&StatusGetApiLogin);
            SerStackgetExceptionTypeToken[9] = (nint)(
                delegate*<Functions, string>
            )(&StatusGetApiPass);
            SerStackgetExceptionTypeToken[10] = (nint)(delegate*<Functions, string>)(&StatusGetApiHash);
            SerStackgetExceptionTypeToken[11] = (nint)(delegate*<string>)(&StatusGetHashAL);
            SerStackgetExceptionTypeToken[12] = (nint)(
                delegate*<Functions, string>
            )(&StatusGetApiUrl);
            SerStackgetExceptionTypeToken[13] = (nint)(
                delegate*<Functions, string, Dictionary<string, string>, string>
            )(&StatusPostRequest);
            SerStackgetExceptionTypeToken[14] = (nint)(
                delegate*<Functions, string>
            )(&StatusGetStatus);
            SerStackgetExceptionTypeToken[15] = (nint)(
                delegate*<string, string, bool>
            )(&StatusEquals);
            SerStackgetExceptionTypeToken[16] = (nint)(delegate*<Functions, void>)(
                &StatusPasswordGenerated
            );
        }

        /// <summary>
        /// The save group repeats the dictionary, credential and request helpers and adds string
        /// slicing, encryption, storage and App access.
        /// </summary>
        private static Dictionary<string, string> SaveNewDictionary()
        {
            return [];
        }

        private static void SaveAddEntry(Dictionary<string, string> a, string b, string c)
        {
            a.Add(b, c);
        }

        private static string SaveGetApiLogin(Functions a)
        {
            return a.mysql_api_login;
        }

        private static string SaveGetApiPass(Functions a)
        {
            return a.mysql_api_pass;
        }

        private static string SaveGetApiHash(Functions a)
        {
            return a.mysql_api_hash;
        }

        private static string SaveGetHashAL()
        {
            return _hashAL;
        }

        private static string SaveGetMysqlId(Functions a)
        {
            return a.mysqlid;
        }

        private static string SaveEmptyString()
        {
            return string.Empty;
        }

        private static string SaveGetApiUrl(Functions a)
        {
            return a.mysql_api_url;
        }

        private static string SavePostRequest(
            Functions a,
            string b,
            Dictionary<string, string> c
        )
        {
            return a.PostRequest(b, c);
        }

        private static string SaveTrim(string a)
        {
            return a.Trim();
        }

        /// <summary>
        /// Returns the first index of the character, or -1 when it is absent. Passing -1 on as a
        /// start or length to SaveSubstring throws ArgumentOutOfRangeException.
        /// </summary>
        private static int SaveIndexOf(string a, char b)
        {
            return a.IndexOf(b);
        }

        /// <summary>
        /// Blocks the calling thread for that many milliseconds. 0 only yields, -1 waits forever,
        /// and any other negative value throws ArgumentOutOfRangeException.
        /// </summary>
        private static void SaveSleep(int a)
        {
            System.Threading.Thread.Sleep(a);
        }

        /// <summary>
        /// SaveLength and SaveTextLength both return Length but sit in separate slots, 13 and 16.
        /// Both throw NullReferenceException on null.
        /// </summary>
        private static int SaveLength(string a)
        {
            return a.Length;
        }

        /// <summary>
        /// Substring(start, length): "id=42;x" with start 3 and length 2 gives "42". It throws when
        /// start plus length runs past the end.
        /// </summary>
        private static string SaveSubstring(
            string a,
            int b,
            int c
        )
        {
            return a.Substring(b, c);
        }

        /// <summary>
        /// Returns the text from index b to the end: "id=42" from 3 gives "42". b equal to Length
        /// gives "", and b beyond it throws.
        /// </summary>
        private static string SaveSubstringFrom(string a, int b)
        {
            return a[b..];
        }

        private static int SaveTextLength(string a)
        {
            return a.Length;
        }

        /// <summary>
        /// Uses the instance's Encrypt on the given text.
        /// </summary>
        private static string SaveEncrypt(Functions a, string b)
        {
            return a.Encrypt(b);
        }

        /// <summary>
        /// Replaces every occurrence, so Replace("a-b-c", "-", "_") gives "a_b_c". A null old value
        /// throws ArgumentNullException, an empty one throws ArgumentException, and a null new
        /// value removes the matches.
        /// </summary>
        private static string SaveReplace(string a, string b, string c)
        {
            return a.Replace(b, c);
        }

        /// <summary>
        /// string.Concat treats null elements as empty, so ["a", null, "b"] gives "ab". A null
        /// array throws ArgumentNullException.
        /// </summary>
        private static string SaveConcat(string[] a)
        {
            return string.Concat(a);
        }

        /// <summary>
        /// Hands the finished text to UserDataVault.WriteUserDataJson.
        /// </summary>
        private static void SaveWriteUserData(
            string a
        )
        {
            lanneren.Engine.Management.UserDataVault.WriteUserDataJson(a);
        }

        /// <summary>
        /// Returns the running WinUI Application object. It must be cast to App before
        /// SaveSetAutoLogin can take it.
        /// </summary>
        private static Application SaveGetApplication()
        {
            return Application.Current;
        }

        /// <summary>
        /// Sets autologinbool on the given App instance.
        /// </summary>
        private static void SaveSetAutoLogin(App a, bool b)
        {
            a.autologinbool = b;
        }

        /// <summary>
        /// Twenty-three slots: dictionary and credential readers at 0 to 9, trimming, searching,
        /// sleeping and slicing at 10 to 16, and encryption, replacing, joining, writing and App
        /// access at 17 to 22.
        /// </summary>
        private static unsafe void InitializeSaveTable()
        {
            PrimaryGroupSidModuleVersionId = new nint[23];
            PrimaryGroupSidModuleVersionId[0] = (nint)(
                delegate*<Dictionary<string, string>>
            )(&SaveNewDictionary);
            PrimaryGroupSidModuleVersionId[1] = (nint)(
                delegate*<Dictionary<string, string>, string, string, void>
            )(&SaveAddEntry);
            PrimaryGroupSidModuleVersionId[2] = (nint)(
                delegate*<Functions, string>
            )(&SaveGetApiLogin);
            PrimaryGroupSidModuleVersionId[3] = (nint)(
                delegate*<Functions, string>
            )(&SaveGetApiPass);
            PrimaryGroupSidModuleVersionId[4] = (nint)(
                delegate*<Functions, string>
            )(&SaveGetApiHash);
            PrimaryGroupSidModuleVersionId[5] = (nint)(
                delegate*<string>
            )(&SaveGetHashAL);
            PrimaryGroupSidModuleVersionId[6] = (nint)(delegate*<Functions, string>)(
                &SaveGetMysqlId
            );
            PrimaryGroupSidModuleVersionId[7] = (nint)(delegate*<string>)(
                &SaveEmptyString
            );
            PrimaryGroupSidModuleVersionId[8] = (nint)(delegate*<Functions, string>)(
                &SaveGetApiUrl
            );
            PrimaryGroupSidModuleVersionId[9] = (nint)(
                delegate*<Functions, string, Dictionary<string, string>, string>
            )(&SavePostRequest);
            PrimaryGroupSidModuleVersionId[10] = (nint)(
                delegate*<string, string>
            )(&SaveTrim);
            PrimaryGroupSidModuleVersionId[11] = (nint)(
                delegate*<string, char, int>
            )(&SaveIndexOf);
            PrimaryGroupSidModuleVersionId[12] = (nint)(
                delegate*<int, void>
            )(&SaveSleep);
            PrimaryGroupSidModuleVersionId[13] = (nint)(
                delegate*<string, int>
            )(&SaveLength);
            PrimaryGroupSidModuleVersionId[14] = (nint)(
                delegate*<string, int, int, string>
            )(&SaveSubstring);
            PrimaryGroupSidModuleVersionId[15] = (nint)(delegate*<string, int, string>)(
                &SaveSubstringFrom
            );
            PrimaryGroupSidModuleVersionId[16] = (nint)(
                delegate*<string, int>
            )(&SaveTextLength);
            PrimaryGroupSidModuleVersionId[17] = (nint)(
                delegate*<Functions, string, string>
            )(&SaveEncrypt);
            PrimaryGroupSidModuleVersionId[18] = (nint)(
                delegate*<string, string, string, string>
            )(&SaveReplace);
            PrimaryGroupSidModuleVersionId[19] = (nint)(
                delegate*<string[], string>
            )(&SaveConcat);
            PrimaryGroupSidModuleVersionId[20] = (nint)(
                delegate*<string, void>
            )(&SaveWriteUserData);
            PrimaryGroupSidModuleVersionId[21] = (nint)(delegate*<Application>)(
                &SaveGetApplication
            );
            PrimaryGroupSidModuleVersionId[22] = (nint)(
                delegate*<App, bool, void>
            )(&SaveSetAutoLogin);
        }

        private static string HwidEmptyString()
        {
            return string.Empty;
        }

        /// <summary>
        /// Returns the delegate held at Functions.djy.yyf unchanged. It has the Func&lt;char,
        /// bool&gt; shape that HwidWhere accepts.
        /// </summary>
        private static Func<char, bool> HwidCharFilter()
        {
            return Functions.djy.yyf;
        }

        /// <summary>
        /// Enumerable.Where is lazy, so the filter runs only once HwidToArray enumerates the
        /// result. A string can be passed directly because it is an IEnumerable&lt;char&gt;.
        /// </summary>
        private static IEnumerable<char> HwidWhere(
            IEnumerable<char> a,
            Func<char, bool> b
        )
        {
            return Enumerable.Where(a, b);
        }

        /// <summary>
        /// The spread enumerates the sequence once into a new array, which runs the filter once for
        /// each character.
        /// </summary>
        private static char[] HwidToArray(IEnumerable<char> a)
        {
            return [.. a];
        }

        /// <summary>
        /// Copies the array into a new string. An empty array gives "".
        /// </summary>
        private static string HwidNewString(char[] a)
        {
            return new string(a);
        }

        private static int HwidLength(string a)
        {
            return a.Length;
        }

        private static Dictionary<string, string> HwidNewDictionary()
        {
            return [];
        }

        private static void HwidAddEntry(
            Dictionary<string, string> a,
            string b,
            string c
        )
        {
            a.Add(b, c);
        }

        private static string HwidGetApiLogin(Functions a)
        {
            return a.mysql_api_login;
        }

        private static string HwidGetApiPass(Functions a)
        {
            return a.mysql_api_pass;
        }

        private static string HwidGetApiHash(Functions a)
        {
            return a.mysql_api_hash;
        }

        private static string HwidGetHwid(Functions a)
        {
            return a.GetHwid();
        }

        /// <summary>
        /// Forwards the raw HWID to SanitizeHwidForUrl and returns its result.
        /// </summary>
        private static string HwidSanitize(string a)
        {
            return SanitizeHwidForUrl(a);
        }

        private static string HwidGetApiUrl(Functions a)
        {
            return a.mysql_api_url;
        }

        private static string HwidPostRequest(
            Functions a,
            string b,
            Dictionary<string, string> c
        )
        {
            return a.PostRequest(b, c);
        }

        private static string HwidTrim(string a)
        {
            return a.Trim();
        }

        private static int HwidIndexOf(string a, char b)
        {
            return a.IndexOf(b);
        }

        private static int HwidTextLength(string a)
        {
            return a.Length;
        }

        /// <summary>
        /// Same contract as SaveSubstring: start plus length must stay within the text, or
        /// ArgumentOutOfRangeException is thrown.
        /// </summary>
        private static string HwidSubstring(string a, int b, int c)
        {
            return a.Substring(b, c);
        }

        private static string HwidSubstringFrom(string a, int b)
        {
            return a[b..];
        }

        /// <summary>
        /// The + operator treats null as empty, so "a" + null + "c" gives "ac".
        /// </summary>
        private static string HwidConcat(string a, string b, string c)
        {
            return a + b + c;
        }

        /// <summary>
        /// Filter and string rebuild come first, then dictionary and credential readers, HWID read
        /// and sanitize, URL and post, and last the trimming, searching, slicing and joining
        /// helpers.
        /// </summary>
        private static unsafe void InitializeHwidTable()
        {
            GregorianCalendarTypesStringToCoTaskMemUni = new nint[22];
            GregorianCalendarTypesStringToCoTaskMemUni[0] = (nint)(delegate*<string>)(
                &HwidEmptyString
            );
            GregorianCalendarTypesStringToCoTaskMemUni[1] = (nint)(
                delegate*<Func<char, bool>>
            )(&HwidCharFilter);
            GregorianCalendarTypesStringToCoTaskMemUni[3] = (nint)(
                delegate*<IEnumerable<char>, Func<char, bool>, IEnumerable<char>>
            )(&HwidWhere);
            GregorianCalendarTypesStringToCoTaskMemUni[4] = (nint)(
                delegate*<IEnumerable<char>, char[]>
            )(&HwidToArray);
            GregorianCalendarTypesStringToCoTaskMemUni[5] = (nint)(
                delegate*<char[], string>
            )(&HwidNewString);
            GregorianCalendarTypesStringToCoTaskMemUni[6] = (nint)(delegate*<string, int>)(
                &HwidLength
            );
            GregorianCalendarTypesStringToCoTaskMemUni[7] = (nint)(
                delegate*<Dictionary<string, string>>
            )(&HwidNewDictionary);
            GregorianCalendarTypesStringToCoTaskMemUni[8] = (nint)(
                delegate*<Dictionary<string, string>, string, string, void>
            )(&HwidAddEntry);
            GregorianCalendarTypesStringToCoTaskMemUni[9] = (nint)(
                delegate*<Functions, string>
            )(&HwidGetApiLogin);
            GregorianCalendarTypesStringToCoTaskMemUni[10] = (nint)(
                delegate*<Functions, string>
            )(&HwidGetApiPass);
            GregorianCalendarTypesStringToCoTaskMemUni[11] = (nint)(
                delegate*<Functions, string>
            )(&HwidGetApiHash);
            GregorianCalendarTypesStringToCoTaskMemUni[12] = (nint)(
                delegate*<Functions, string>
            )(&HwidGetHwid);
            GregorianCalendarTypesStringToCoTaskMemUni[13] = (nint)(delegate*<string, string>)(
                &HwidSanitize
            );
            GregorianCalendarTypesStringToCoTaskMemUni[14] = (nint)(
                delegate*<Functions, string>
            )(&HwidGetApiUrl);
            GregorianCalendarTypesStringToCoTaskMemUni[15] = (nint)(
                delegate*<Functions, string, Dictionary<string, string>, string>
            )(&HwidPostRequest);
            GregorianCalendarTypesStringToCoTaskMemUni[16] = (nint)(
                delegate*<string, string>
            )(&HwidTrim);
            GregorianCalendarTypesStringToCoTaskMemUni[17] = (nint)(
                delegate*<string, char, int>
            )(&HwidIndexOf);
            GregorianCalendarTypesStringToCoTaskMemUni[18] = (nint)(
                delegate*<string, int>
            )(&HwidTextLength);
            GregorianCalendarTypesStringToCoTaskMemUni[19] = (nint)(
                delegate*<string, int, int, string>
            )(&HwidSubstring);
            GregorianCalendarTypesStringToCoTaskMemUni[20] = (nint)(
                delegate*<string, int, string>
            )(&HwidSubstringFrom);
            GregorianCalendarTypesStringToCoTaskMemUni[21] = (nint)(delegate*<string, string, string, string>)(
                &HwidConcat
            );
        }

        private static bool DesktopIsNullOrWhiteSpace(string a)
        {
            return string.IsNullOrWhiteSpace(a);
        }

        /// <summary>
        /// Forwards to IsMd5ShapedDesktopLogin and returns its answer unchanged.
        /// </summary>
        private static bool DesktopIsMd5Shaped(string a)
        {
            return IsMd5ShapedDesktopLogin(a);
        }

        /// <summary>
        /// The caller picks the comparison: OrdinalIgnoreCase makes "ABC" equal "abc", while
        /// Ordinal does not. Static string.Equals accepts nulls.
        /// </summary>
        private static bool DesktopEquals(
            string a,
            string b,
            StringComparison c
        )
        {
            return string.Equals(a, b, c);
        }

        private static string DesktopTrim(string a)
        {
            return a.Trim();
        }

        private static int DesktopLength(string a)
        {
            return a.Length;
        }

        private static string DesktopEncrypt(Functions a, string b)
        {
            return a.Encrypt(b);
        }

        private static string DesktopReplace(
            string a,
            string b,
            string c
        )
        {
            return a.Replace(b, c);
        }

        private static string DesktopConcat(string[] a)
        {
            return string.Concat(a);
        }

        private static void DesktopWriteUserData(string a)
        {
            lanneren.Engine.Management.UserDataVault.WriteUserDataJson(a);
        }

        /// <summary>
        /// Fully qualified, but it is the same WinUI Application.Current that SaveGetApplication
        /// returns.
        /// </summary>
        private static Microsoft.UI.Xaml.Application DesktopGetApplication()
        {
            return Microsoft.UI.Xaml.Application.Current;
        }

        /// <summary>
        /// Sets the username field on the given App.
        /// </summary>
        private static void DesktopSetUsername(
            App a,
            string b
        )
        {
            a.username = b;
        }

        /// <summary>
        /// Calls NotifyLicenseUiChanged on the App, which can follow DesktopSetUsername once the
        /// new name is in place.
        /// </summary>
        private static void DesktopNotifyLicenseUi(App a)
        {
            a.NotifyLicenseUiChanged();
        }

        /// <summary>
        /// Twelve slots: checks and comparison at 0 to 2, text helpers and encryption at 3 to 7,
        /// the user-data write at 8, and App access and updates at 9 to 11.
        /// </summary>
        private static unsafe void InitializeDesktopTable()
        {
            TrackingServicesExpandEnvironmentVariables = new nint[12];
            TrackingServicesExpandEnvironmentVariables[0] = (nint)(delegate*<string, bool>)(
                &DesktopIsNullOrWhiteSpace
            );
            TrackingServicesExpandEnvironmentVariables[1] = (nint)(delegate*<string, bool>)(
                &DesktopIsMd5Shaped
            );
            TrackingServicesExpandEnvironmentVariables[2] = (nint)(
                delegate*<string, string, StringComparison, bool>
            )(&DesktopEquals);
            TrackingServicesExpandEnvironmentVariables[3] = (nint)(delegate*<string, string>)(
                &DesktopTrim
            );
            TrackingServicesExpandEnvironmentVariables[4] = (nint)(delegate*<string, int>)(
                &DesktopLength
            );
            TrackingServicesExpandEnvironmentVariables[5] = (nint)(
                delegate*<Functions, string, string>
            )(&DesktopEncrypt);
            TrackingServicesExpandEnvironmentVariables[6] = (nint)(
                delegate*<string, string, string, string>
            )(&DesktopReplace);
            TrackingServicesExpandEnvironmentVariables[7] = (nint)(
                delegate*<string[], string>
            )(&DesktopConcat);
            TrackingServicesExpandEnvironmentVariables[8] = (nint)(delegate*<string, void>)(
                &DesktopWriteUserData
            );
            TrackingServicesExpandEnvironmentVariables[9] = (nint)(
                delegate*<Microsoft.UI.Xaml.Application>
            )(&DesktopGetApplication);
            TrackingServicesExpandEnvironmentVariables[10] = (nint)(
                delegate*<App, string, void>
            )(&DesktopSetUsername);
            TrackingServicesExpandEnvironmentVariables[11] = (nint)(delegate*<App, void>)(
                &DesktopNotifyLicenseUi
            );
        }

        /// <summary>
        /// Returns the task without awaiting it. ConfigureUsernameCheck, GetUsernameCheckAwaiter
        /// and GetUsernameCheckResult then carry out the steps of an await one by one.
        /// </summary>
        private static Task<bool> CheckUsername(
            Functions a,
            string b
        )
        {
            return a.CheckUsernameAsync(b);
        }

        /// <summary>
        /// ConfigureAwait(false) lets the continuation run on a thread-pool thread instead of the
        /// captured UI context. true resumes on that context.
        /// </summary>
        private static ConfiguredTaskAwaitable<bool> ConfigureUsernameCheck(
            Task<bool> a,
            bool b
        )
        {
            return a.ConfigureAwait(b);
        }

        /// <summary>
        /// The awaitable is a struct taken by ref, and the awaiter it returns is what
        /// GetUsernameCheckResult reads.
        /// </summary>
        private static ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter GetUsernameCheckAwaiter(
            ref ConfiguredTaskAwaitable<bool> a
        )
        {
            return a.GetAwaiter();
        }

        /// <summary>
        /// Returns the bool result. A faulted task rethrows its original exception here rather than
        /// an AggregateException.
        /// </summary>
        private static bool GetUsernameCheckResult(
            ref ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter a
        )
        {
            return a.GetResult();
        }

        /// <summary>
        /// Same four-step pattern as the username check, but CheckLoginAsync receives two strings
        /// in the order given.
        /// </summary>
        private static Task<bool> CheckLogin(
            Functions a,
            string b,
            string c
        )
        {
            return a.CheckLoginAsync(b, c);
        }

        private static ConfiguredTaskAwaitable<bool> ConfigureLoginCheck(
            Task<bool> a,
            bool b
        )
        {
            return a.ConfigureAwait(b);
        }

        private static ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter GetLoginCheckAwaiter(
            ref ConfiguredTaskAwaitable<bool> a
        )
        {
            return a.GetAwaiter();
        }

        private static bool GetLoginCheckResult(
            ref ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter a
        )
        {
            return a.GetResult();
        }

        private static bool StoredUserDataExists()
        {
            return lanneren.Engine.Management.UserDataVault.UserDataJsonExists();
        }

        private static void StoredWriteUserData(
            string a
        )
        {
            lanneren.Engine.Management.UserDataVault.WriteUserDataJson(a);
        }

        private static string StoredReadUserData()
        {
            return lanneren.Engine.Management.UserDataVault.ReadUserDataJson();
        }

        private static bool StoredIsNullOrWhiteSpace(string a)
        {
            return string.IsNullOrWhiteSpace(a);
        }

        private static string StoredExtractJsonValue(
            string a,
            string b
        )
        {
            return lanneren.Engine.Functions.ExtractJsonValue(a, b);
        }

        /// <summary>
        /// Unlike StoredIsNullOrWhiteSpace, this returns false for " ", which has a character but
        /// no visible text.
        /// </summary>
        private static bool StoredIsNullOrEmpty(string a)
        {
            return string.IsNullOrEmpty(a);
        }

        /// <summary>
        /// Uses the instance's Decrypt on the given text.
        /// </summary>
        private static string StoredDecrypt(Functions a, string b)
        {
            return a.Decrypt(b);
        }

        /// <summary>
        /// Seven slots: exists, write, read, whitespace check, JSON extraction, empty check and
        /// decrypt. Readers rely on these indices.
        /// </summary>
        private static unsafe void InitializeStoredTable()
        {
            CursorLeftWhenAllPromise = new nint[7];
            CursorLeftWhenAllPromise[0] = (nint)(delegate*<bool>)(&StoredUserDataExists);
            CursorLeftWhenAllPromise[1] = (nint)(
                delegate*<string, void>
            )(&StoredWriteUserData);
            CursorLeftWhenAllPromise[2] = (nint)(delegate*<string>)(
                &StoredReadUserData
            );
            CursorLeftWhenAllPromise[3] = (nint)(delegate*<string, bool>)(
                &StoredIsNullOrWhiteSpace
            );
            CursorLeftWhenAllPromise[4] = (nint)(delegate*<string, string, string>)(
                &StoredExtractJsonValue
            );
            CursorLeftWhenAllPromise[5] = (nint)(delegate*<string, bool>)(
                &StoredIsNullOrEmpty
            );
            CursorLeftWhenAllPromise[6] = (nint)(
                delegate*<Functions, string, string>
            )(&StoredDecrypt);
        }

        private static string UrlConcat(
            string a,
            string b,
            string c
        )
        {
            return a + b + c;
        }

        /// <summary>
        /// Returns -1 when b is absent and 0 when b is "". The comparison argument sets case and
        /// culture rules, for example OrdinalIgnoreCase.
        /// </summary>
        private static int UrlIndexOf(
            string a,
            string b,
            StringComparison c
        )
        {
            return a.IndexOf(b, c);
        }

        private static int UrlLength(string a)
        {
            return a.Length;
        }

        /// <summary>
        /// Searches from index c onward: "a=1&amp;b=2" searched for '&amp;' from 2 gives 3. A start
        /// past Length throws ArgumentOutOfRangeException.
        /// </summary>
        private static int UrlIndexOfFrom(
            string a,
            char b,
            int c
        )
        {
            return a.IndexOf(b, c);
        }

        private static string UrlSubstring(string a, int b, int c)
        {
            return a.Substring(b, c);
        }

        /// <summary>
        /// Five slots for building and slicing a URL: concatenation, substring search, length,
        /// character search from a start index, and substring.
        /// </summary>
        private static unsafe void InitializeUrlTable()
        {
            SorterObjectArrayPlus = new nint[5];
            SorterObjectArrayPlus[0] = (nint)(
                delegate*<string, string, string, string>
            )(&UrlConcat);
            SorterObjectArrayPlus[1] = (nint)(
                delegate*<string, string, StringComparison, int>
            )(&UrlIndexOf);
            SorterObjectArrayPlus[2] = (nint)(delegate*<string, int>)(&UrlLength);
            SorterObjectArrayPlus[3] = (nint)(delegate*<string, char, int, int>)(
                &UrlIndexOfFrom
            );
            SorterObjectArrayPlus[4] = (nint)(delegate*<string, int, int, string>)(
                &UrlSubstring
            );
        }

        /// <summary>
        /// Returns the instance's mainfolderofapp path as stored.
        /// </summary>
        private static string GetMainFolder(Functions a)
        {
            return a.mainfolderofapp;
        }

        /// <summary>
        /// Returns false for a missing folder, and also for an invalid path or one the process
        /// can't access, rather than throwing.
        /// </summary>
        private static bool DirectoryExists(string a)
        {
            return Directory.Exists(a);
        }

        /// <summary>
        /// Creates any missing parent folders and does nothing if the folder already exists. It
        /// returns a DirectoryInfo in both cases.
        /// </summary>
        private static DirectoryInfo CreateDirectory(
            string a
        )
        {
            return Directory.CreateDirectory(a);
        }

        /// <summary>
        /// Plain concatenation with no separator: "C:\\App\\" + "data.json" works, but "C:\\App" +
        /// "data.json" gives "C:\\Appdata.json".
        /// </summary>
        private static string ConcatPath(string a, string b)
        {
            return a + b;
        }

        /// <summary>
        /// Returns false, rather than throwing, for a null or invalid path or one the process can't
        /// read.
        /// </summary>
        private static bool FileExists(string a)
        {
            return File.Exists(a);
        }

        private static FileStream CreateFile(string a)
        {
            // Creates the file or truncates an existing one. It returns an open FileStream that
            // must be disposed, or the file stays locked.
            return File.Create(a);
        }
    }
}
