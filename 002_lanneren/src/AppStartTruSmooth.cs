/*
 * Builds five static tables of raw function pointers, each slot pointing at a small static wrapper
 * around one file, path, string, list or enumerator operation, or a read of an instance field. The
 * static constructor fills every table once, before any instance or static member of the class is
 * used. The load, save, load-VR and save-VR tables mirror each other slot for slot, and the VR
 * ones differ only in reading filenameSteamVR instead of filename at slot 3. Slot positions and
 * signatures are the whole contract: a slot must be cast back to exactly the delegate* type it was
 * stored as.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;

namespace lanneren
{
    public partial class AppStartTruSmooth
    {
        /// <summary>
        /// Folder path returned by slot 0 of all four file tables, so every load and save path is
        /// built by combining this folder with one of the two file names.
        /// </summary>
        string mainfolderofappdata;
        /// <summary>
        /// File name returned by slot 3 of loadProxies and saveProxies.
        /// </summary>
        string filename;
        /// <summary>
        /// File name returned by slot 3 of loadVrProxies and saveVrProxies; it is the only thing
        /// that separates the VR tables from the plain ones.
        /// </summary>
        string filenameSteamVR;
        /// <summary>
        /// Seventeen slots, null until InitLoadProxies runs; reordering them changes what every
        /// index means.
        /// </summary>
        static nint[] loadProxies;
        /// <summary>
        /// Eighteen slots filled by InitSaveProxies.
        /// </summary>
        static nint[] saveProxies;
        /// <summary>
        /// Seventeen slots with the same layout as loadProxies.
        /// </summary>
        static nint[] loadVrProxies;
        /// <summary>
        /// Eighteen slots with the same layout as saveProxies.
        /// </summary>
        static nint[] saveVrProxies;
        /// <summary>
        /// Three slots filled by InitAppProxies.
        /// </summary>
        static nint[] appProxies;
        /// <summary>
        /// Field readers take the instance as a parameter because a pointer to a static method
        /// cannot capture this.
        /// </summary>
        static string LoadMainFolder(AppStartTruSmooth e) => e.mainfolderofappdata;
        static bool LoadDirectoryExists(string e) => Directory.Exists(e);
        static DirectoryInfo LoadCreateDirectory(string e) => Directory.CreateDirectory(e);
        static string LoadFileName(AppStartTruSmooth e) => e.filename;
        static string LoadCombinePath(string e, string f) => Path.Combine(e, f);
        static bool LoadFileExists(string e) => File.Exists(e);
        static void LoadWriteAllText(string e, string f) => File.WriteAllText(e, f);
        /// <summary>
        /// File.ReadLines reads line by line as it is enumerated, so the enumerator from slot 8
        /// keeps the file open until slot 16 disposes it.
        /// </summary>
        static IEnumerable<string> LoadReadLines(string e) => File.ReadLines(e);
        /// <summary>
        /// The returned enumerator is meant for slots 15, 9 and 16 in turn: MoveNext, then Current
        /// only after MoveNext returned true, and Dispose when done, even on early exit.
        /// </summary>
        static IEnumerator<string> LoadGetEnumerator(IEnumerable<string> e) => e.GetEnumerator();
        static string LoadCurrent(IEnumerator<string> e) => e.Current;
        static string LoadConcat(string e, string f) => e + f;
        /// <summary>
        /// Takes an explicit StringComparison, unlike the save wrappers, whose two-argument
        /// StartsWith uses the current culture.
        /// </summary>
        static bool LoadStartsWith(string e, string f, StringComparison i) => e.StartsWith(f, i);
        static int LoadLength(string e) => e.Length;
        /// <summary>
        /// f must lie in 0..Length: "abc" with 1 gives "bc", with 3 gives "", and with 4 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        static string LoadSubstring(string e, int f) => e.Substring(f);
        static string LoadTrim(string e) => e.Trim();
        /// <summary>
        /// Typed as the non-generic IEnumerator so the IEnumerator&lt;string&gt; from slot 8 passes
        /// straight in, since the generic interface derives from it.
        /// </summary>
        static bool LoadMoveNext(System.Collections.IEnumerator e) => e.MoveNext();
        static void LoadDispose(IDisposable e) => e.Dispose();
        /// <summary>
        /// Runs once, before first use of the class, so no table is read while null; the call order
        /// does not matter because each Init method writes only its own field.
        /// </summary>
        static AppStartTruSmooth()
        {
            InitAppProxies();
            InitSaveVrProxies();
            InitLoadVrProxies();
            InitSaveProxies();
            InitLoadProxies();
        }
        /// <summary>
        /// Taking &amp;Method needs an unsafe context; casting to nint drops the signature. For
        /// example, loadProxies[4] must be cast back to delegate*&lt;string, string, string&gt;,
        /// and a mismatched cast gives undefined behaviour rather than an exception.
        /// </summary>
        static unsafe void InitLoadProxies()
        {
            loadProxies = new nint[17];
            loadProxies[0] = (nint)(delegate*<AppStartTruSmooth, string>)(&LoadMainFolder);
            loadProxies[1] = (nint)(delegate*<string, bool>)(&LoadDirectoryExists);
            loadProxies[2] = (nint)(delegate*<string, DirectoryInfo>)(&LoadCreateDirectory);
            loadProxies[3] = (nint)(delegate*<AppStartTruSmooth, string>)(&LoadFileName);
            loadProxies[4] = (nint)(delegate*<string, string, string>)(&LoadCombinePath);
            loadProxies[5] = (nint)(delegate*<string, bool>)(&LoadFileExists);
            loadProxies[6] = (nint)(delegate*<string, string, void>)(&LoadWriteAllText);
            loadProxies[7] = (nint)(delegate*<string, IEnumerable<string>>)(&LoadReadLines);
            loadProxies[8] = (nint)(delegate*<IEnumerable<string>, IEnumerator<string>>)(&LoadGetEnumerator);
            loadProxies[9] = (nint)(delegate*<IEnumerator<string>, string>)(&LoadCurrent);
            loadProxies[10] = (nint)(delegate*<string, string, string>)(&LoadConcat);
            loadProxies[11] = (nint)(delegate*<string, string, StringComparison, bool>)(&LoadStartsWith);
            loadProxies[12] = (nint)(delegate*<string, int>)(&LoadLength);
            loadProxies[13] = (nint)(delegate*<string, int, string>)(&LoadSubstring);
            loadProxies[14] = (nint)(delegate*<string, string>)(&LoadTrim);
            loadProxies[15] = (nint)(delegate*<System.Collections.IEnumerator, bool>)(&LoadMoveNext);
            loadProxies[16] = (nint)(delegate*<IDisposable, void>)(&LoadDispose);
        }
        static string SaveMainFolder(AppStartTruSmooth e) => e.mainfolderofappdata;
        static bool SaveDirectoryExists(string e) => Directory.Exists(e);
        static DirectoryInfo SaveCreateDirectory(string e) => Directory.CreateDirectory(e);
        static string SaveFileName(AppStartTruSmooth e) => e.filename;
        static string SaveCombinePath(string e, string f) => Path.Combine(e, f);
        static bool SaveFileExists(string e) => File.Exists(e);
        static void SaveWriteAllText(string e, string f) => File.WriteAllText(e, f);
        /// <summary>
        /// Unlike the load tables' ReadLines, this reads the whole file into memory and closes it,
        /// so the same path can be rewritten afterwards through slot 17.
        /// </summary>
        static string[] SaveReadAllLines(string e) => File.ReadAllLines(e);
        /// <summary>
        /// Copies into a mutable list so lines can be replaced by slot 13 or appended by slot 16;
        /// the string[] from slot 7 fits the IEnumerable&lt;string&gt; parameter.
        /// </summary>
        static List<string> SaveToList(IEnumerable<string> e) => e.ToList();
        /// <summary>
        /// f must be 0..Count-1, or the indexer throws ArgumentOutOfRangeException; slot 14
        /// supplies Count for bounding a scan.
        /// </summary>
        static string SaveGetLine(List<string> e, int f) => e[f];
        static string SaveConcat(string e, string f) => e + f;
        static bool SaveStartsWith(string e, string f) => e.StartsWith(f);
        /// <summary>
        /// Same body as SaveConcatForAdd; C# string concatenation treats a null part as empty, so
        /// "a" + null + "b" gives "ab".
        /// </summary>
        static string SaveConcatForReplace(string e, string f, string i) => e + f + i;
        static void SaveSetLine(List<string> e, int f, string i) => e[f] = i;
        static int SaveCount(List<string> e) => e.Count;
        static string SaveConcatForAdd(string e, string f, string i) => e + f + i;
        static void SaveAddLine(List<string> e, string f) => e.Add(f);
        /// <summary>
        /// Overwrites the file, or creates it, and writes each line followed by a newline.
        /// </summary>
        static void SaveWriteAllLines(string e, IEnumerable<string> f) => File.WriteAllLines(e, f);
        /// <summary>
        /// Eighteen slots versus seventeen for loading, because the save path needs list read,
        /// replace, count, append and whole-file write where loading only walks an enumerator.
        /// </summary>
        static unsafe void InitSaveProxies()
        {
            saveProxies = new nint[18];
            saveProxies[0] = (nint)(delegate*<AppStartTruSmooth, string>)(&SaveMainFolder);
            saveProxies[1] = (nint)(delegate*<string, bool>)(&SaveDirectoryExists);
            saveProxies[2] = (nint)(delegate*<string, DirectoryInfo>)(&SaveCreateDirectory);
            saveProxies[3] = (nint)(delegate*<AppStartTruSmooth, string>)(&SaveFileName);
            saveProxies[4] = (nint)(delegate*<string, string, string>)(&SaveCombinePath);
            saveProxies[5] = (nint)(delegate*<string, bool>)(&SaveFileExists);
            saveProxies[6] = (nint)(delegate*<string, string, void>)(&SaveWriteAllText);
            saveProxies[7] = (nint)(delegate*<string, string[]>)(&SaveReadAllLines);
            saveProxies[8] = (nint)(delegate*<IEnumerable<string>, List<string>>)(&SaveToList);
            saveProxies[9] = (nint)(delegate*<List<string>, int, string>)(&SaveGetLine);
            saveProxies[10] = (nint)(delegate*<string, string, string>)(&SaveConcat);
            saveProxies[11] = (nint)(delegate*<string, string, bool>)(&SaveStartsWith);
            saveProxies[12] = (nint)(delegate*<string, string, string, string>)(&SaveConcatForReplace);
            saveProxies[13] = (nint)(delegate*<List<string>, int, string, void>)(&SaveSetLine);
            saveProxies[14] = (nint)(delegate*<List<string>, int>)(&SaveCount);
            saveProxies[15] = (nint)(delegate*<string, string, string, string>)(&SaveConcatForAdd);
            saveProxies[16] = (nint)(delegate*<List<string>, string, void>)(&SaveAddLine);
            saveProxies[17] = (nint)(delegate*<string, IEnumerable<string>, void>)(&SaveWriteAllLines);
        }
        /// <summary>
        /// Each wrapper from here to InitLoadVrProxies has the same body as its Load counterpart
        /// except LoadVrFileName.
        /// </summary>
        static string LoadVrMainFolder(AppStartTruSmooth e) => e.mainfolderofappdata;
        static bool LoadVrDirectoryExists(string e) => Directory.Exists(e);
        static DirectoryInfo LoadVrCreateDirectory(string e) => Directory.CreateDirectory(e);
        static string LoadVrFileName(AppStartTruSmooth e) => e.filenameSteamVR;
        static string LoadVrCombinePath(string e, string f) => Path.Combine(e, f);
        static bool LoadVrFileExists(string e) => File.Exists(e);
        static void LoadVrWriteAllText(string e, string f) => File.WriteAllText(e, f);
        static IEnumerable<string> LoadVrReadLines(string e) => File.ReadLines(e);
        static IEnumerator<string> LoadVrGetEnumerator(IEnumerable<string> e) => e.GetEnumerator();
        static string LoadVrCurrent(IEnumerator<string> e) => e.Current;
        static string LoadVrConcat(string e, string f) => e + f;
        static bool LoadVrStartsWith(string e, string f, StringComparison i) => e.StartsWith(f, i);
        static int LoadVrLength(string e) => e.Length;
        static string LoadVrSubstring(string e, int f) => e.Substring(f);
        static string LoadVrTrim(string e) => e.Trim();
        static bool LoadVrMoveNext(System.Collections.IEnumerator e) => e.MoveNext();
        static void LoadVrDispose(IDisposable e) => e.Dispose();
        /// <summary>
        /// Layout matches InitLoadProxies index for index, so code written against one table can
        /// use the other by changing only the array it reads.
        /// </summary>
        static unsafe void InitLoadVrProxies()
        {
            loadVrProxies = new nint[17];
            loadVrProxies[0] = (nint)(delegate*<AppStartTruSmooth, string>)(&LoadVrMainFolder);
            loadVrProxies[1] = (nint)(delegate*<string, bool>)(&LoadVrDirectoryExists);
            loadVrProxies[2] = (nint)(delegate*<string, DirectoryInfo>)(&LoadVrCreateDirectory);
            loadVrProxies[3] = (nint)(delegate*<AppStartTruSmooth, string>)(&LoadVrFileName);
            loadVrProxies[4] = (nint)(delegate*<string, string, string>)(&LoadVrCombinePath);
            loadVrProxies[5] = (nint)(delegate*<string, bool>)(&LoadVrFileExists);
            loadVrProxies[6] = (nint)(delegate*<string, string, void>)(&LoadVrWriteAllText);
            loadVrProxies[7] = (nint)(delegate*<string, IEnumerable<string>>)(&LoadVrReadLines);
            loadVrProxies[8] = (nint)(delegate*<IEnumerable<string>, IEnumerator<string>>)(&LoadVrGetEnumerator);
            loadVrProxies[9] = (nint)(delegate*<IEnumerator<string>, string>)(&LoadVrCurrent);
            loadVrProxies[10] = (nint)(delegate*<string, string, string>)(&LoadVrConcat);
            loadVrProxies[11] = (nint)(delegate*<string, string, StringComparison, bool>)(&LoadVrStartsWith);
            loadVrProxies[12] = (nint)(delegate*<string, int>)(&LoadVrLength);
            loadVrProxies[13] = (nint)(delegate*<string, int, string>)(&LoadVrSubstring);
            loadVrProxies[14] = (nint)(delegate*<string, string>)(&LoadVrTrim);
            loadVrProxies[15] = (nint)(delegate*<System.Collections.IEnumerator, bool>)(&LoadVrMoveNext);
            loadVrProxies[16] = (nint)(delegate*<IDisposable, void>)(&LoadVrDispose);
        }
        /// <summary>
        /// Same bodies as the Save wrappers except SaveVrFileName, which reads filenameSteamVR.
        /// </summary>
        static string SaveVrMainFolder(AppStartTruSmooth e) => e.mainfolderofappdata;
        static bool SaveVrDirectoryExists(string e) => Directory.Exists(e);
        static DirectoryInfo SaveVrCreateDirectory(string e) => Directory.CreateDirectory(e);
        static string SaveVrFileName(AppStartTruSmooth e) => e.filenameSteamVR;
        static string SaveVrCombinePath(string e, string f) => Path.Combine(e, f);
        static bool SaveVrFileExists(string e) => File.Exists(e);
        static void SaveVrWriteAllText(string e, string f) => File.WriteAllText(e, f);
        static string[] SaveVrReadAllLines(string e) => File.ReadAllLines(e);
        static List<string> SaveVrToList(IEnumerable<string> e) => e.ToList();
        static string SaveVrGetLine(List<string> e, int f) => e[f];
        static string SaveVrConcat(string e, string f) => e + f;
        static bool SaveVrStartsWith(string e, string f) => e.StartsWith(f);
        static string SaveVrConcatForReplace(string e, string f, string i) => e + f + i;
        static void SaveVrSetLine(List<string> e, int f, string i) => e[f] = i;
        static int SaveVrCount(List<string> e) => e.Count;
        static string SaveVrConcatForAdd(string e, string f, string i) => e + f + i;
        static void SaveVrAddLine(List<string> e, string f) => e.Add(f);
        static void SaveVrWriteAllLines(string e, IEnumerable<string> f) => File.WriteAllLines(e, f);
        /// <summary>
        /// Layout matches InitSaveProxies index for index.
        /// </summary>
        static unsafe void InitSaveVrProxies()
        {
            saveVrProxies = new nint[18];
            saveVrProxies[0] = (nint)(delegate*<AppStartTruSmooth, string>)(&SaveVrMainFolder);
            saveVrProxies[1] = (nint)(delegate*<string, bool>)(&SaveVrDirectoryExists);
            saveVrProxies[2] = (nint)(delegate*<string, DirectoryInfo>)(&SaveVrCreateDirectory);
            saveVrProxies[3] = (nint)(delegate*<AppStartTruSmooth, string>)(&SaveVrFileName);
            saveVrProxies[4] = (nint)(delegate*<string, string, string>)(&SaveVrCombinePath);
            saveVrProxies[5] = (nint)(delegate*<string, bool>)(&SaveVrFileExists);
            saveVrProxies[6] = (nint)(delegate*<string, string, void>)(&SaveVrWriteAllText);
            saveVrProxies[7] = (nint)(delegate*<string, string[]>)(&SaveVrReadAllLines);
            saveVrProxies[8] = (nint)(delegate*<IEnumerable<string>, List<string>>)(&SaveVrToList);
            saveVrProxies[9] = (nint)(delegate*<List<string>, int, string>)(&SaveVrGetLine);
            saveVrProxies[10] = (nint)(delegate*<string, string, string>)(&SaveVrConcat);
            saveVrProxies[11] = (nint)(delegate*<string, string, bool>)(&SaveVrStartsWith);
            saveVrProxies[12] = (nint)(delegate*<string, string, string, string>)(&SaveVrConcatForReplace);
            saveVrProxies[13] = (nint)(delegate*<List<string>, int, string, void>)(&SaveVrSetLine);
            saveVrProxies[14] = (nint)(delegate*<List<string>, int>)(&SaveVrCount);
            saveVrProxies[15] = (nint)(delegate*<string, string, string, string>)(&SaveVrConcatForAdd);
            saveVrProxies[16] = (nint)(delegate*<List<string>, string, void>)(&SaveVrAddLine);
            saveVrProxies[17] = (nint)(delegate*<string, IEnumerable<string>, void>)(&SaveVrWriteAllLines);
        }
        /// <summary>
        /// Application.Current is null when no WPF Application exists in the AppDomain; it is typed
        /// as the base Application, so it needs a cast to App before being passed to slot 1.
        /// </summary>
        static Application GetCurrentApplication() => Application.Current;
        static string GetAppMainFolder(App e) => e.mainfolderofappdata;
        /// <summary>
        /// Called first by the static constructor; slot 2 holds ChildReplicaNormalizationForm,
        /// stored as a pointer taking an object and returning nothing.
        /// </summary>
        static unsafe void InitAppProxies()
        {
            appProxies = new nint[3];
            appProxies[0] = (nint)(delegate*<Application>)(&GetCurrentApplication);
            appProxies[1] = (nint)(delegate*<App, string>)(&GetAppMainFolder);
            appProxies[2] = (nint)(delegate*<object, void>)(&ChildReplicaNormalizationForm);
        }
    }
}
