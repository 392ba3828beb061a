/*
 * Holds the caps, the shareable-list set and the result type for comparing exported settings with
 * local ones, and wraps many string, collection, LINQ and JSON calls in small static methods. Each
 * group of wrappers has an InitProxyTable method that stores the wrappers' addresses as unmanaged
 * function pointers in an nint array. C# function pointers can target only static methods, so
 * instance members such as Length or Add each get a static shim that takes the instance as its
 * first parameter. The RunInit methods call the initializers in a fixed order. Difference carries
 * one compared key with both sides' text and, for lists, both sides' items, and it compares by
 * value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>
/// Compares a friends' share export against this machine's state.
/// </summary>
internal static partial class FriendsDiff
{
    /// <summary>
    /// Caps counted in keys, characters and list items. Because they are const values, each is
    /// copied into every use at compile time, so changing one means rebuilding the code that reads
    /// it.
    /// </summary>
    private const int MaxKeys    = 300;
    private const int MaxText    = 32;
    private const int MaxListItems = 150;
    private const int MaxListItemLength = 64;

    /// <summary>
    /// Character allowance of 16,000. GetListBudget reads the separate mutable _listBudget, not
    /// this constant.
    /// </summary>
    private const int ListBudgetChars = 16_000;

    /// <summary>
    /// Shared mutable prefix. GetListPrefixRef hands out a ref to this field, so a write through
    /// that ref changes the value every caller sees.
    /// </summary>
    private static string ListPrefix;
    /// <summary>
    /// GetShareableLists returns this same instance, and SetContains checks against whatever set is
    /// stored here. If this field is null, SetContains throws NullReferenceException.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> ShareableLists;
    /// <summary>
    /// Running character count read by GetListBudget. It is one static slot shared by all callers.
    /// </summary>
    private static int _listBudget;

    [System.Serializable]
    private sealed partial class LambdaCache {
        /// <summary>
        /// Created once when the class's static fields initialise. GetLambdaCache1 and
        /// GetLambdaCache2 both return this one object.
        /// </summary>
        public static readonly LambdaCache Instance = new();
        /// <summary>
        /// A null slot is returned as null by its getter, and passing that null to Sum, Where or
        /// Select throws ArgumentNullException.
        /// </summary>
        public static System.Func<string, int>LengthSelector;
        public static System.Func<JsonElement, bool>ElementFilter;
        public static System.Func<JsonElement, string>ElementSelector;
        public static System.Func<string, bool>StringFilter;
        /// <summary>
        /// One-entry function-pointer tables filled by the InitProxyTable methods below. Each table
        /// stays null until its initializer runs.
        /// </summary>
        private static nint[] _proxyTable1;
        private static nint[] _proxyTable2;
        private static nint[] _proxyTable3;
        private static nint[] _proxyTable4;
        private static nint[] _proxyTable5;
        private static nint[] _proxyTable6;
        /// <summary>
        /// Static factory, so its address can be stored as a delegate*&lt;LambdaCache&gt; in table
        /// 1.
        /// </summary>
        private static FriendsDiff.LambdaCache Create()=>new();
        private static unsafe void InitProxyTable1(){_proxyTable1=new nint[1];_proxyTable1[0] = (nint)(delegate*<FriendsDiff.LambdaCache>)(&Create);}
        private static unsafe void InitProxyTable2(){_proxyTable2=new nint[1];_proxyTable2[0] = (nint)(delegate*<object, void>)(&MemoryBarrierNoRootDirectory);}
        private static unsafe void InitProxyTable3(){_proxyTable3=new nint[1];_proxyTable3[0] = (nint)(delegate*<string, int>)(&Length1);}
        private static int Length1(string text)=>text.Length;
        /// <summary>
        /// Takes the element by ref so the struct is read in place rather than copied on each call.
        /// </summary>
        private static JsonValueKind ElementKind(ref JsonElement element)=>element.ValueKind;
        /// <summary>
        /// JsonElement.GetString returns null for a JSON null. It throws InvalidOperationException
        /// for any kind other than String or Null.
        /// </summary>
        private static string GetString(ref JsonElement element)=>element.GetString();
        private static int Length2(string text)=>text.Length;
        private static unsafe void InitProxyTable6(){_proxyTable6=new nint[1];_proxyTable6[0] = (nint)(delegate*<string, int>)(&Length2);}
    }
    /// <summary>
    /// The caller chooses the comparison. With Ordinal, "Abc".StartsWith("ab") is false; with
    /// OrdinalIgnoreCase it is true.
    /// </summary>
    private static bool StartsWith1(string text, string value, System.StringComparison comparison)=>text.StartsWith(value, comparison);
    private static System.Collections.Generic.IReadOnlySet<string>GetShareableLists()=>ShareableLists;
    private static int Length1(string text)=>text.Length;
    private static int Length2(string text)=>text.Length;
    /// <summary>
    /// Throws ArgumentOutOfRangeException when start is negative or start + length runs past the
    /// end. For example, "settings" with start 0 and length 3 gives "set".
    /// </summary>
    private static string Substring1(string text, int start, int length)=>text.Substring(start, length);
    /// <summary>
    /// Membership uses the set's own comparer, so case handling depends on how the set was built.
    /// </summary>
    private static bool SetContains(System.Collections.Generic.IReadOnlySet<string>set, string item)=>set.Contains(item);
    private static int Length3(string text)=>text.Length;
    private static int Length4(string text)=>text.Length;
    private static string Substring2(string text, int start, int length)=>text.Substring(start, length);
    /// <summary>
    /// Fills nine slots in this order: StartsWith1, GetShareableLists, Length1, Length2,
    /// Substring1, SetContains, Length3, Length4, Substring2. Anything indexing the table depends
    /// on these positions, so reordering them changes which method a slot calls.
    /// </summary>
    private static unsafe void InitProxyTable1(){_proxyTable1=new nint[9];_proxyTable1[0] = (nint)(delegate*<string, string, System.StringComparison, bool>)(&StartsWith1);_proxyTable1[1] = (nint)(delegate*<System.Collections.Generic.IReadOnlySet<string>>)(&GetShareableLists);_proxyTable1[2] = (nint)(delegate*<string, int>)(&Length1);_proxyTable1[3] = (nint)(delegate*<string, int>)(&Length2);_proxyTable1[4] = (nint)(delegate*<string, int, int, string>)(&Substring1);_proxyTable1[5] = (nint)(delegate*<System.Collections.Generic.IReadOnlySet<string>, string, bool>)(&SetContains);_proxyTable1[6] = (nint)(delegate*<string, int>)(&Length3);_proxyTable1[7] = (nint)(delegate*<string, int>)(&Length4);_proxyTable1[8] = (nint)(delegate*<string, int, int, string>)(&Substring2);}
    private static nint[] _proxyTable1;
    /// <summary>
    /// Case-insensitive ordinal comparer: "Key" and "KEY" count as the same string.
    /// </summary>
    private static System.StringComparer IgnoreCaseComparer1()=>System.StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// HashSet built with the given comparer. With IgnoreCaseComparer1, adding "a" and then "A"
    /// keeps one item.
    /// </summary>
    private static System.Collections.Generic.HashSet<string>NewHashSet1(System.Collections.Generic.IEqualityComparer<string>comparer)=>new System.Collections.Generic.HashSet<string>(comparer);
    private static System.Collections.Generic.List<string>NewStringList1()=>new System.Collections.Generic.List<string>();
    /// <summary>
    /// Copies a field's embedded constant data into the array. The runtime throws if the array's
    /// size or element type does not match that data.
    /// </summary>
    private static void InitializeArray1(System.Array array, System.RuntimeFieldHandle field)=>System.Runtime.CompilerServices.RuntimeHelpers.InitializeArray(array, field);
    /// <summary>
    /// With RemoveEmptyEntries, splitting "a,,b" on ',' yields two parts. With None it yields
    /// three, one of them empty.
    /// </summary>
    private static string[]Split(string text, char[]separators, System.StringSplitOptions options)=>text.Split(separators, options);
    /// <summary>
    /// Removes leading and trailing white space only; interior spaces remain.
    /// </summary>
    private static string Trim(string text)=>text.Trim();
    private static int Length5(string text)=>text.Length;
    /// <summary>
    /// Returns the first index of any listed char, or -1 when none of them occurs.
    /// </summary>
    private static int IndexOfAny1(string text, char[]chars)=>text.IndexOfAny(chars);
    /// <summary>
    /// Returns false and leaves the set unchanged when an equal item, judged by the set's comparer,
    /// is already present.
    /// </summary>
    private static bool HashSetAdd1(System.Collections.Generic.HashSet<string>set, string item)=>set.Add(item);
    /// <summary>
    /// List.Add keeps duplicates, unlike HashSetAdd1.
    /// </summary>
    private static void ListAdd(System.Collections.Generic.List<string>list, string item)=>list.Add(item);
    private static int ListCount1(System.Collections.Generic.List<string>list)=>list.Count;
    /// <summary>
    /// Eleven slots: the comparer and collection factories at 0 to 2, InitializeArray1 at 3, Split,
    /// Trim, Length5 and IndexOfAny1 at 4 to 7, then HashSetAdd1, ListAdd and ListCount1 at 8 to
    /// 10.
    /// </summary>
    private static unsafe void InitProxyTable2(){_proxyTable2=new nint[11];_proxyTable2[0] = (nint)(delegate*<System.StringComparer>)(&IgnoreCaseComparer1);_proxyTable2[1] = (nint)(delegate*<System.Collections.Generic.IEqualityComparer<string>, System.Collections.Generic.HashSet<string>>)(&NewHashSet1);_proxyTable2[2] = (nint)(delegate*<System.Collections.Generic.List<string>>)(&NewStringList1);_proxyTable2[3] = (nint)(delegate*<System.Array, System.RuntimeFieldHandle, void>)(&InitializeArray1);_proxyTable2[4] = (nint)(delegate*<string, char[], System.StringSplitOptions, string[]>)(&Split);_proxyTable2[5] = (nint)(delegate*<string, string>)(&Trim);_proxyTable2[6] = (nint)(delegate*<string, int>)(&Length5);_proxyTable2[7] = (nint)(delegate*<string, char[], int>)(&IndexOfAny1);_proxyTable2[8] = (nint)(delegate*<System.Collections.Generic.HashSet<string>, string, bool>)(&HashSetAdd1);_proxyTable2[9] = (nint)(delegate*<System.Collections.Generic.List<string>, string, void>)(&ListAdd);_proxyTable2[10] = (nint)(delegate*<System.Collections.Generic.List<string>, int>)(&ListCount1);}
    private static nint[] _proxyTable2;
    /// <summary>
    /// Exact, case-sensitive comparer: "Key" and "key" are different keys.
    /// </summary>
    private static System.StringComparer OrdinalComparer1()=>System.StringComparer.Ordinal;
    /// <summary>
    /// When paired with OrdinalComparer1, keys that differ only in case stay as separate entries.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object>NewDictionary(System.Collections.Generic.IEqualityComparer<string>comparer)=>new System.Collections.Generic.Dictionary<string, object>(comparer);
    /// <summary>
    /// Forwards the list names to SettingsShareExport.Build.
    /// </summary>
    private static SettingsShareExport.ExportDocument BuildExport(System.Collections.Generic.IEnumerable<string>lists)=>SettingsShareExport.Build(lists);
    private static Newtonsoft.Json.Linq.JObject GetPayload(SettingsShareExport.ExportDocument document)=>document.Payload;
    /// <summary>
    /// Static forwarder to Flatten so that it can occupy a slot in table 3. Flatten2 forwards to
    /// the same method for table 4.
    /// </summary>
    private static void Flatten1(Newtonsoft.Json.Linq.JToken token, string prefix, System.Collections.Generic.Dictionary<string, object>target)=>Flatten(token, prefix, target);
    /// <summary>
    /// Five slots: OrdinalComparer1, NewDictionary, BuildExport, GetPayload, Flatten1.
    /// </summary>
    private static unsafe void InitProxyTable3(){_proxyTable3=new nint[5];_proxyTable3[0] = (nint)(delegate*<System.StringComparer>)(&OrdinalComparer1);_proxyTable3[1] = (nint)(delegate*<System.Collections.Generic.IEqualityComparer<string>, System.Collections.Generic.Dictionary<string, object>>)(&NewDictionary);_proxyTable3[2] = (nint)(delegate*<System.Collections.Generic.IEnumerable<string>, SettingsShareExport.ExportDocument>)(&BuildExport);_proxyTable3[3] = (nint)(delegate*<SettingsShareExport.ExportDocument, Newtonsoft.Json.Linq.JObject>)(&GetPayload);_proxyTable3[4] = (nint)(delegate*<Newtonsoft.Json.Linq.JToken, string, System.Collections.Generic.Dictionary<string, object>, void>)(&Flatten1);}
    private static nint[] _proxyTable3;
    private static int DictionaryCount(System.Collections.Generic.Dictionary<string, object>dictionary)=>dictionary.Count;
    private static Newtonsoft.Json.Linq.JTokenType TokenType(Newtonsoft.Json.Linq.JToken token)=>token.Type;
    /// <summary>
    /// Properties yields only the object's direct properties, not those of nested objects.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JProperty>Properties(Newtonsoft.Json.Linq.JObject obj)=>obj.Properties();
    private static System.Collections.Generic.IEnumerator<Newtonsoft.Json.Linq.JProperty>GetPropertyEnumerator(System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JProperty>properties)=>properties.GetEnumerator();
    /// <summary>
    /// Current has a meaningful value only after MoveNext has returned true.
    /// </summary>
    private static Newtonsoft.Json.Linq.JProperty CurrentProperty(System.Collections.Generic.IEnumerator<Newtonsoft.Json.Linq.JProperty>enumerator)=>enumerator.Current;
    private static int Length6(string text)=>text.Length;
    private static string PropertyName1(Newtonsoft.Json.Linq.JProperty property)=>property.Name;
    /// <summary>
    /// A null part counts as empty, so "a", null and "b" give "ab".
    /// </summary>
    private static string Concat3(string first, string second, string third)=>first + second + third;
    private static string PropertyName2(Newtonsoft.Json.Linq.JProperty property)=>property.Name;
    /// <summary>
    /// Forwarders to ListKey and IsSafeKey, which give table 4 static entries with fixed
    /// signatures.
    /// </summary>
    private static string ListKey1(string key)=>ListKey(key);
    private static bool IsSafeKey1(string key)=>IsSafeKey(key);
    /// <summary>
    /// With OrdinalIgnoreCase, "Name.LIST".EndsWith(".list") is true.
    /// </summary>
    private static bool EndsWith1(string text, string value, System.StringComparison comparison)=>text.EndsWith(value, comparison);
    private static Newtonsoft.Json.Linq.JToken PropertyValue(Newtonsoft.Json.Linq.JProperty property)=>property.Value;
    /// <summary>
    /// Newtonsoft's Value&lt;string&gt; converts a plain value token. It throws
    /// InvalidCastException when the token is an object or an array.
    /// </summary>
    private static string TokenString(System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JToken>token)=>Newtonsoft.Json.Linq.Extensions.Value<string>(token);
    private static System.Collections.Generic.List<string>ParseItems1(string text)=>ParseItems(text);
    private static System.Func<string, int>GetLengthSelector()=>LambdaCache.LengthSelector;
    private static System.Collections.Generic.List<string>ParseItems2(string text)=>ParseItems(text);
    private static LambdaCache GetLambdaCache1()=>LambdaCache.Instance;
    /// <summary>
    /// LINQ Sum over int runs checked, so a total beyond int.MaxValue throws OverflowException. For
    /// "ab" and "cde" with a length selector the sum is 5.
    /// </summary>
    private static int Sum(System.Collections.Generic.IEnumerable<string>items, System.Func<string, int>selector)=>items.Sum<string>(selector);
    private static int GetListBudget()=>_listBudget;
    /// <summary>
    /// Indexer assignment overwrites an existing key instead of throwing as Add would.
    /// DictionarySet2 and DictionarySet3 behave the same way.
    /// </summary>
    private static void DictionarySet1(System.Collections.Generic.Dictionary<string, object>dictionary, string key, object value)=>dictionary[key]=value;
    private static void Flatten2(Newtonsoft.Json.Linq.JToken token, string prefix, System.Collections.Generic.Dictionary<string, object>target)=>Flatten(token, prefix, target);
    /// <summary>
    /// Returns false once the sequence is exhausted.
    /// </summary>
    private static bool MoveNext(System.Collections.IEnumerator enumerator)=>enumerator.MoveNext();
    private static void Dispose(System.IDisposable disposable)=>disposable.Dispose();
    private static bool TokenBool(System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JToken>token)=>Newtonsoft.Json.Linq.Extensions.Value<bool>(token);
    private static void DictionarySet2(System.Collections.Generic.Dictionary<string, object>dictionary, string key, object value)=>dictionary[key]=value;
    /// <summary>
    /// Value&lt;double&gt; converts the token's value, so an integer token 3 reads as 3.0.
    /// </summary>
    private static double TokenDouble(System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JToken>token)=>Newtonsoft.Json.Linq.Extensions.Value<double>(token);
    private static void InitializeArray2(System.Array array, System.RuntimeFieldHandle field)=>System.Runtime.CompilerServices.RuntimeHelpers.InitializeArray(array, field);
    private static int IndexOfAny2(string text, char[]chars)=>text.IndexOfAny(chars);
    private static void DictionarySet3(System.Collections.Generic.Dictionary<string, object>dictionary, string key, object value)=>dictionary[key]=value;
    /// <summary>
    /// Thirty-one slots, filled in the order the wrappers are declared above, from DictionaryCount
    /// at 0 to DictionarySet3 at 30. Sum is at slot 19 and GetListBudget at slot 20.
    /// </summary>
    private static unsafe void InitProxyTable4(){_proxyTable4=new nint[31];_proxyTable4[0] = (nint)(delegate*<System.Collections.Generic.Dictionary<string, object>, int>)(&DictionaryCount);_proxyTable4[1] = (nint)(delegate*<Newtonsoft.Json.Linq.JToken, Newtonsoft.Json.Linq.JTokenType>)(&TokenType);_proxyTable4[2] = (nint)(delegate*<Newtonsoft.Json.Linq.JObject, System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JProperty>>)(&Properties);_proxyTable4[3] = (nint)(delegate*<System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JProperty>, System.Collections.Generic.IEnumerator<Newtonsoft.Json.Linq.JProperty>>)(&GetPropertyEnumerator);_proxyTable4[4] = (nint)(delegate*<System.Collections.Generic.IEnumerator<Newtonsoft.Json.Linq.JProperty>, Newtonsoft.Json.Linq.JProperty>)(&CurrentProperty);_proxyTable4[5] = (nint)(delegate*<string, int>)(&Length6);_proxyTable4[6] = (nint)(delegate*<Newtonsoft.Json.Linq.JProperty, string>)(&PropertyName1);_proxyTable4[7] = (nint)(delegate*<string, string, string, string>)(&Concat3);_proxyTable4[8] = (nint)(delegate*<Newtonsoft.Json.Linq.JProperty, string>)(&PropertyName2);_proxyTable4[9] = (nint)(delegate*<string, string>)(&ListKey1);_proxyTable4[10] = (nint)(delegate*<string, bool>)(&IsSafeKey1);_proxyTable4[11] = (nint)(delegate*<string, string, System.StringComparison, bool>)(&EndsWith1);_proxyTable4[12] = (nint)(delegate*<Newtonsoft.Json.Linq.JProperty, Newtonsoft.Json.Linq.JToken>)(&PropertyValue);_proxyTable4[13] = (nint)(delegate*<System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JToken>, string>)(&TokenString);_proxyTable4[14] = (nint)(delegate*<string, System.Collections.Generic.List<string>>)(&ParseItems1);_proxyTable4[15] = (nint)(delegate*<System.Func<string, int>>)(&GetLengthSelector);_proxyTable4[16] = (nint)(delegate*<string, System.Collections.Generic.List<string>>)(&ParseItems2);_proxyTable4[17] = (nint)(delegate*<FriendsDiff.LambdaCache>)(&GetLambdaCache1);_proxyTable4[19] = (nint)(delegate*<System.Collections.Generic.IEnumerable<string>, System.Func<string, int>, int>)(&Sum);_proxyTable4[20] = (nint)(delegate*<int>)(&GetListBudget);_proxyTable4[21] = (nint)(delegate*<System.Collections.Generic.Dictionary<string, object>, string, object, void>)(&DictionarySet1);_proxyTable4[22] = (nint)(delegate*<Newtonsoft.Json.Linq.JToken, string, System.Collections.Generic.Dictionary<string, object>, void>)(&Flatten2);_proxyTable4[23] = (nint)(delegate*<System.Collections.IEnumerator, bool>)(&MoveNext);_proxyTable4[24] = (nint)(delegate*<System.IDisposable, void>)(&Dispose);_proxyTable4[25] = (nint)(delegate*<System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JToken>, bool>)(&TokenBool);_proxyTable4[26] = (nint)(delegate*<System.Collections.Generic.Dictionary<string, object>, string, object, void>)(&DictionarySet2);_proxyTable4[27] = (nint)(delegate*<System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JToken>, double>)(&TokenDouble);_proxyTable4[28] = (nint)(delegate*<System.Array, System.RuntimeFieldHandle, void>)(&InitializeArray2);_proxyTable4[29] = (nint)(delegate*<string, char[], int>)(&IndexOfAny2);_proxyTable4[30] = (nint)(delegate*<System.Collections.Generic.Dictionary<string, object>, string, object, void>)(&DictionarySet3);}
    private static nint[] _proxyTable4;
    /// <summary>
    /// Throws IndexOutOfRangeException for an index outside 0 to Length - 1.
    /// </summary>
    private static char CharAt(string text, int index)=>text[index];
    /// <summary>
    /// Unicode-aware: 'é' and '7' pass, while '_', '.' and '-' do not.
    /// </summary>
    private static bool IsLetterOrDigit(char c)=>char.IsLetterOrDigit(c);
    private static int Length7(string text)=>text.Length;
    /// <summary>
    /// Three slots: CharAt, IsLetterOrDigit, Length7.
    /// </summary>
    private static unsafe void InitProxyTable5(){_proxyTable5=new nint[3];_proxyTable5[0] = (nint)(delegate*<string, int, char>)(&CharAt);_proxyTable5[1] = (nint)(delegate*<char, bool>)(&IsLetterOrDigit);_proxyTable5[2] = (nint)(delegate*<string, int>)(&Length7);}
    private static nint[] _proxyTable5;
    /// <summary>
    /// Single static slots for JSON struct values. Every caller in the process shares them, so one
    /// call's stored value can be replaced by another's.
    /// </summary>
    private static JsonElement.ObjectEnumerator _objectEnumerator;
    private static JsonProperty _property;
    private static JsonElement _element;
    private static nint[] _proxyTable6;
    private static nint[] _proxyTable7;
    private static nint[] _proxyTable8;
    private static System.Collections.Generic.List<Difference>NewDifferenceList()=>new System.Collections.Generic.List<Difference>();
    private static JsonValueKind ElementKind1(ref JsonElement element)=>element.ValueKind;
    /// <summary>
    /// Forwarder that gives CaptureMine a static entry point with a fixed signature.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object>CaptureMine1()=>CaptureMine();
    /// <summary>
    /// EnumerateObject throws InvalidOperationException unless the element's ValueKind is Object.
    /// </summary>
    private static JsonElement.ObjectEnumerator EnumerateObject(ref JsonElement element)=>element.EnumerateObject();
    /// <summary>
    /// Returns a copy of the enumerator at the same position as the original.
    /// </summary>
    private static JsonElement.ObjectEnumerator GetObjectEnumerator(ref JsonElement.ObjectEnumerator enumerator)=>enumerator.GetEnumerator();
    private static JsonProperty CurrentJsonProperty(ref JsonElement.ObjectEnumerator enumerator)=>enumerator.Current;
    private static string JsonPropertyName1(ref JsonProperty property)=>property.Name;
    private static bool EndsWith2(string text, string value, System.StringComparison comparison)=>text.EndsWith(value, comparison);
    private static string ListKey2(string key)=>ListKey(key);
    private static JsonElement JsonPropertyValue(ref JsonProperty property)=>property.Value;
    /// <summary>
    /// EnumerateArray throws InvalidOperationException unless ValueKind is Array.
    /// </summary>
    private static JsonElement.ArrayEnumerator EnumerateArray(ref JsonElement element)=>element.EnumerateArray();
    private static System.Func<JsonElement, bool>GetElementFilter()=>LambdaCache.ElementFilter;
    private static LambdaCache GetLambdaCache2()=>LambdaCache.Instance;
    /// <summary>
    /// Where and Select are lazy: the predicate and selector run only when the result is
    /// enumerated, for example by ToStringList.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<JsonElement>WhereElements(System.Collections.Generic.IEnumerable<JsonElement>elements, System.Func<JsonElement, bool>predicate)=>elements.Where<JsonElement>(predicate);
    private static System.Func<JsonElement, string>GetElementSelector()=>LambdaCache.ElementSelector;
    private static System.Collections.Generic.IEnumerable<string>SelectStrings(System.Collections.Generic.IEnumerable<JsonElement>elements, System.Func<JsonElement, string>selector)=>elements.Select<JsonElement, string>(selector);
    private static System.Func<string, bool>GetStringFilter()=>LambdaCache.StringFilter;
    private static System.Collections.Generic.IEnumerable<string>WhereStrings(System.Collections.Generic.IEnumerable<string>items, System.Func<string, bool>predicate)=>items.Where<string>(predicate);
    /// <summary>
    /// ToList enumerates once and materialises the result, so any pending Where or Select delegates
    /// run at this point.
    /// </summary>
    private static System.Collections.Generic.List<string>ToStringList(System.Collections.Generic.IEnumerable<string>items)=>items.ToList<string>();
    /// <summary>
    /// string.Join treats null items as empty, so joining "a", null and "b" with ", " gives "a, ,
    /// b".
    /// </summary>
    private static string JoinStrings(string separator, System.Collections.Generic.IEnumerable<string>items)=>string.Join(separator, items);
    private static System.Collections.Generic.List<string>ParseItems3(string text)=>ParseItems(text);
    private static string JsonPropertyName2(ref JsonProperty property)=>property.Name;
    /// <summary>
    /// On a miss, TryGetValue writes null into value and returns false.
    /// </summary>
    private static bool TryGetMine(System.Collections.Generic.Dictionary<string, object>dictionary, string key, ref object value)=>dictionary.TryGetValue(key, out value);
    private static System.Collections.Generic.List<string>NewStringList2()=>new System.Collections.Generic.List<string>();
    private static System.StringComparer IgnoreCaseComparer2()=>System.StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// Duplicates are dropped under the comparer. With IgnoreCaseComparer2, "A", "a" and "b" give
    /// two entries.
    /// </summary>
    private static System.Collections.Generic.HashSet<string>NewHashSet2(System.Collections.Generic.IEnumerable<string>items, System.Collections.Generic.IEqualityComparer<string>comparer)=>new System.Collections.Generic.HashSet<string>(items, comparer);
    /// <summary>
    /// Order and repeats do not matter. Under OrdinalIgnoreCase, {"A", "b"} equals ["B", "a", "a"].
    /// </summary>
    private static bool SetEquals(System.Collections.Generic.HashSet<string>set, System.Collections.Generic.IEnumerable<string>other)=>set.SetEquals(other);
    private static string JsonPropertyName3(ref JsonProperty property)=>property.Name;
    private static int ListCount2(System.Collections.Generic.List<string>list)=>list.Count;
    /// <summary>
    /// Uses the current culture; a value of 150 gives "150".
    /// </summary>
    private static string IntToString1(ref int value)=>value.ToString();
    private static int ListCount3(System.Collections.Generic.List<string>list)=>list.Count;
    private static string IntToString2(ref int value)=>value.ToString();
    /// <summary>
    /// Returns the Difference boxed as object, so getting it back requires the cast
    /// (Difference)value.
    /// </summary>
    private static object NewDifference1(string key, string theirs, string mine, System.Collections.Generic.IReadOnlyList<string>theirsItems, System.Collections.Generic.IReadOnlyList<string>mineItems)=>new Difference(key, theirs, mine, theirsItems, mineItems);
    private static void AddDifference(System.Collections.Generic.List<Difference>list, Difference difference)=>list.Add(difference);
    private static string ShowElement(JsonElement element)=>Show(element);
    private static string ShowValue(object value)=>Show(value);
    /// <summary>
    /// Two nulls are equal; null and "" are not.
    /// </summary>
    private static bool StringEquals(string first, string second, System.StringComparison comparison)=>string.Equals(first, second, comparison);
    private static object NewDifference2(string key, string theirs, string mine, System.Collections.Generic.IReadOnlyList<string>theirsItems, System.Collections.Generic.IReadOnlyList<string>mineItems)=>new Difference(key, theirs, mine, theirsItems, mineItems);
    /// <summary>
    /// Takes the enumerator by ref so the caller's own enumerator advances. A by-value copy would
    /// advance only the copy.
    /// </summary>
    private static bool MoveNextProperty(ref JsonElement.ObjectEnumerator enumerator)=>enumerator.MoveNext();
    /// <summary>
    /// Takes the enumerator by ref so the caller's own enumerator is the one disposed.
    /// </summary>
    private static void DisposeObjectEnumerator(ref JsonElement.ObjectEnumerator enumerator)=>enumerator.Dispose();
    private static JsonValueKind ElementKind2(ref JsonElement element)=>element.ValueKind;
    /// <summary>
    /// GetDouble throws InvalidOperationException unless ValueKind is Number.
    /// </summary>
    private static double GetDouble(ref JsonElement element)=>element.GetDouble();
    /// <summary>
    /// Invariant culture keeps output the same on every machine: 1.5 prints as "1.5", not "1,5" as
    /// it would under some cultures.
    /// </summary>
    private static System.Globalization.CultureInfo InvariantCulture1()=>System.Globalization.CultureInfo.InvariantCulture;
    private static string FormatDouble1(ref double value, string format, System.IFormatProvider provider)=>value.ToString(format, provider);
    private static string GetString(ref JsonElement element)=>element.GetString();
    private static System.Globalization.CultureInfo InvariantCulture2()=>System.Globalization.CultureInfo.InvariantCulture;
    private static string FormatDouble2(ref double value, string format, System.IFormatProvider provider)=>value.ToString(format, provider);
    /// <summary>
    /// Returns the last position of value, or -1 when it is absent. For example, "a.b.c" and '.'
    /// give 3.
    /// </summary>
    private static int LastIndexOf(string text, char value)=>text.LastIndexOf(value);
    private static int Length8(string text)=>text.Length;
    private static int Length9(string text)=>text.Length;
    private static string Substring3(string text, int start, int length)=>text.Substring(start, length);
    /// <summary>
    /// Four slots: LastIndexOf, Length8, Length9, Substring3.
    /// </summary>
    private static unsafe void InitProxyTable9(){_proxyTable9=new nint[4];_proxyTable9[0] = (nint)(delegate*<string, char, int>)(&LastIndexOf);_proxyTable9[1] = (nint)(delegate*<string, int>)(&Length8);_proxyTable9[2] = (nint)(delegate*<string, int>)(&Length9);_proxyTable9[3] = (nint)(delegate*<string, int, int, string>)(&Substring3);}
    private static nint[] _proxyTable9;
    private static nint[] _proxyTable10;
    /// <summary>
    /// Each RunInit calls one initializer. Run in numeric order, they build table 9 first, then
    /// call three other initializers, then build tables 5, 4, 3, 2 and 1.
    /// </summary>
    private static void RunInit1()=>InitProxyTable9();
    private static void RunInit2()=>UnsafeAddrOfPinnedArrayElementAsDayFraction();
    private static void RunInit3()=>LoadedAssemblyAppDomainSetup();
    private static void RunInit4()=>SkipCMSSECTIONIDFILEASSOCIATIONSECTION();
    private static void RunInit5()=>InitProxyTable5();
    private static void RunInit6()=>InitProxyTable4();
    private static void RunInit7()=>InitProxyTable3();
    private static void RunInit8()=>InitProxyTable2();
    private static void RunInit9()=>InitProxyTable1();

    /// <summary>
    /// Ignores all three arguments and returns a reference to ListPrefix, so assigning through the
    /// result replaces the static field itself.
    /// </summary>
    private static ref string GetListPrefixRef(object target, nint method, object[] args) {
        return ref ListPrefix;
    }

    /// <summary>
    /// Copies the chars into a new string, so later changes to the array do not affect it. A null
    /// array gives an empty string.
    /// </summary>
    private static string NewString(char[] chars) => new string(chars);

    private static System.StringComparer OrdinalComparer2() =>
        System.StringComparer.Ordinal;

    /// <summary>
    /// Empty set using the given comparer. With OrdinalComparer2, "a" and "A" are both kept.
    /// </summary>
    private static HashSet<string> NewHashSet3(IEqualityComparer<string> comparer) =>
        new HashSet<string>(comparer);

    private static bool HashSetAdd2(HashSet<string> set, string item) =>
        set.Add(item);

    public readonly partial struct Difference : System.IEquatable<Difference>
    {
        /// <summary>
        /// Backing fields for the init-only properties. The struct is readonly, so after
        /// construction only a with-expression, which makes a copy, can set them.
        /// </summary>
        private readonly string _key;
        private readonly string _theirs;
        private readonly string _mine;
        /// <summary>
        /// Both item lists stay null for a non-list entry, and IsList tests only _theirsItems.
        /// </summary>
        private readonly System.Collections.Generic.IReadOnlyList<string> _theirsItems;
        private readonly System.Collections.Generic.IReadOnlyList<string> _mineItems;
        /// <summary>
        /// Static function-pointer tables shared by all Difference values.
        /// </summary>
        private static nint[] _equalityProxies;
        private static nint[] _extraProxies;
        /// <summary>
        /// The two item lists are optional and default to null, which makes IsList false.
        /// </summary>
        public Difference(string Key, string Theirs, string Mine,
                          System.Collections.Generic.IReadOnlyList<string> TheirsItems = null,
                          System.Collections.Generic.IReadOnlyList<string> MineItems = null)
        {
            _key = Key;
            _theirs = Theirs;
            _mine = Mine;
            _theirsItems = TheirsItems;
            _mineItems = MineItems;
        }

        /// <summary>
        /// The init accessors allow setting only in an object initializer or a with-expression.
        /// </summary>
        public string Key {get=>_key;init=>_key = value;}
        public string Theirs {get=>_theirs;init=>_theirs = value;}
        public string Mine {get=>_mine;init=>_mine = value;}
        public System.Collections.Generic.IReadOnlyList<string> TheirsItems {get=>_theirsItems;init=>_theirsItems = value;}
        public System.Collections.Generic.IReadOnlyList<string> MineItems {get=>_mineItems;init=>_mineItems = value;}
        /// <summary>
        /// True whenever TheirsItems is non-null, even if MineItems is null. For
        /// default(Difference) it is false.
        /// </summary>
        public bool IsList => TheirsItems!=null;
        /// <summary>
        /// Runs once before the struct's statics are first used: EncodingaddTracingStatusChanged
        /// first, then the equality table.
        /// </summary>
        static Difference(){
            EncodingaddTracingStatusChanged();
            InitEqualityProxies();
        }
        /// <summary>
        /// One slot, holding OperatorEquals.
        /// </summary>
        private static unsafe void InitEqualityProxies(){_equalityProxies=new nint[1];_equalityProxies[0] = (nint)(delegate*<FriendsDiff.Difference, FriendsDiff.Difference, bool>)(&OperatorEquals);}
        private static bool OperatorEquals(Difference left, Difference right) => left == right;
        /// <summary>
        /// Folds the field hashes in field order, multiplying by -1521134295 before adding each
        /// next field. Null fields hash to 0, and overflow wraps in the default unchecked context.
        /// For example, key hash 2 times -1521134295 is -3042268590, which wraps to 1252698706
        /// before theirs is added.
        /// </summary>
        public override int GetHashCode() => (((((System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_key)*-1521134295+System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_theirs))*-1521134295+System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_mine))*-1521134295+System.Collections.Generic.EqualityComparer<System.Collections.Generic.IReadOnlyList<string>>.Default.GetHashCode(_theirsItems))*-1521134295+System.Collections.Generic.EqualityComparer<System.Collections.Generic.IReadOnlyList<string>>.Default.GetHashCode(_mineItems)));
        public override bool Equals(object obj)
        {
            // Only a boxed Difference can match; null or any other type returns false.
            if(obj is Difference)return Equals((Difference)obj);
            return false;
        }

        public bool Equals(Difference other)
        {
            // Compares fields in order and stops at the first mismatch. Strings compare by ordinal
            // value, and the item lists compare through their own Equals, so two separate list
            // objects with the same items match only if that list type overrides Equals.
            if(System.Collections.Generic.EqualityComparer<string>.Default.Equals(_key, other._key))if(System.Collections.Generic.EqualityComparer<string>.Default.Equals(_theirs, other._theirs))if(System.Collections.Generic.EqualityComparer<string>.Default.Equals(_mine, other._mine))if(System.Collections.Generic.EqualityComparer<System.Collections.Generic.IReadOnlyList<string>>.Default.Equals(_theirsItems, other._theirsItems))if(System.Collections.Generic.EqualityComparer<System.Collections.Generic.IReadOnlyList<string>>.Default.Equals(_mineItems, other._mineItems))return true;
            return false;
        }

        /// <summary>
        /// Lets callers write var (key, theirs, mine, theirsItems, mineItems) = difference.
        /// </summary>
        public void Deconstruct(out string Key, out string Theirs, out string Mine,
                                out System.Collections.Generic.IReadOnlyList<string> TheirsItems,
                                out System.Collections.Generic.IReadOnlyList<string> MineItems)
        {
            Key = this.Key; Theirs = this.Theirs; Mine = this.Mine;
            TheirsItems = this.TheirsItems; MineItems = this.MineItems;
        }
        /// <summary>
        /// Takes left by ref to avoid copying it, then compares with Equals(Difference).
        /// </summary>
        private static bool EqualsByRef(ref Difference left, Difference right) => left.Equals(right);
    }
}
