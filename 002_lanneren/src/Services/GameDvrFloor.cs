/*
 * Builds, in its static constructor, a set of strings and a table of function addresses that the
 * rest of this partial class works through. Each string is assembled from a char array whose
 * elements are the XOR of two integer constants, then stored in a static readonly field, so the
 * fields hold their values only once the constructor has run. The table holds raw addresses of
 * small forwarding methods, in a fixed order, around marker, backup, DWORD and log operations.
 * ReadDword is the one registry read here, and it returns null instead of throwing.
 */
using System.Globalization;

namespace lanneren.Services
{
    internal static partial class GameDvrFloor
    {
        // obfuscated path and marker names
        private static readonly string GameConfigStore;
        private static readonly string CapturePath;
        private static readonly string MarkerKeyPath;
        private static readonly string MarkerName;
        private static readonly string BackupName;
        private static readonly string MarkerOff;
        private static readonly string MarkerRestored;

        /// <summary>
        /// Holds six method addresses as nint, in the order CallReadMarker, AreDifferent,
        /// CallSaveHistoricalBackup, CallWriteDword, CallWriteMarker, LogLine; a call through it
        /// must pick by that index and cast back to the matching delegate* signature, since a wrong
        /// signature makes the call undefined.
        /// </summary>
        private static nint[] PrimaryCallTable;
        private static int? CachedDword;
        private static nint[] SecondaryCallTable;

        /// <summary>
        /// Opens the subkey under HKEY_CURRENT_USER read-only and converts the value with the
        /// invariant culture; a missing key, a missing value or any failure, such as a text value
        /// that is not a number, all yield null, so callers cannot tell these cases apart.
        /// </summary>
        private static int? ReadDword(string path, string name)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path);
                var value = key?.GetValue(name);
                // A DWORD value arrives boxed as int and passes through unchanged; a string value
                // like "5" is parsed to 5.
                return value != null ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : (int?)null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs once, before any member of the class is first used.
        /// </summary>
        static GameDvrFloor()
        {
            // TypeLibraryFILETIME and the call table are set up before any string field is
            // assigned.
            TypeLibraryFILETIME();
            FillPrimaryCallTable();
            // Each element is the XOR of two long constants narrowed to char; the same pattern
            // builds each of the six strings below, each with its own length.
            char[] gameConfigStoreChars = new char[22]{
(char)(531738114L ^ 531738193L), (char)(1998897571L ^ 1998897626L), (char)(480759941L ^ 480760054L), (char)(1231171275L ^ 1231171263L), 
(char)(1696286690L ^ 1696286599L), (char)(702821794L ^ 702821839L), (char)(618338557L ^ 618338465L), (char)(1612185866L ^ 1612185933L), 
(char)(32870234L ^ 32870203L), (char)(409666840L ^ 409666933L), (char)(1234571563L ^ 1234571598L), (char)(1223712255L ^ 1223712188L), 
(char)(1322586493L ^ 1322586386L), (char)(69396258L ^ 69396300L), (char)(590082378L ^ 590082348L), (char)(726476082L ^ 726476123L), 
(char)(1264862420L ^ 1264862387L), (char)(180646715L ^ 180646760L), (char)(387139700L ^ 387139584L), (char)(538644748L ^ 538644835L), 
(char)(1017894646L ^ 1017894532L), (char)(1718286703L ^ 1718286602L)};
GameConfigStore = new string(gameConfigStoreChars);
            char[] capturePathChars = new char[49]{
(char)(325276033L ^ 325276114L), (char)(2110429028L ^ 2110428939L), (char)(1065018094L ^ 1065017992L), (char)(1797505552L ^ 1797505636L), 
(char)(1055455784L ^ 1055455839L), (char)(150792514L ^ 150792483L), (char)(1132211986L ^ 1132212064L), (char)(361154058L ^ 361154159L), 
(char)(1054553974L ^ 1054553898L), (char)(1616338765L ^ 1616338688L), (char)(1110136741L ^ 1110136780L), (char)(1720727708L ^ 1720727807L), 
(char)(732732970L ^ 732733016L), (char)(1903956986L ^ 1903956885L), (char)(1921381822L ^ 1921381837L), (char)(795301477L ^ 795301386L), 
(char)(898841361L ^ 898841463L), (char)(1511581574L ^ 1511581682L), (char)(1287394025L ^ 1287393973L), (char)(105934085L ^ 105934162L), 
(char)(867411831L ^ 867411742L), (char)(571189720L ^ 571189686L), (char)(1562613954L ^ 1562613926L), (char)(810742404L ^ 810742507L), 
(char)(829083398L ^ 829083505L), (char)(2116940976L ^ 2116940995L), (char)(97373961L ^ 97374037L), (char)(29018607L ^ 29018540L), 
(char)(422404575L ^ 422404522L), (char)(405903290L ^ 405903304L), (char)(2050470256L ^ 2050470146L), (char)(1154303428L ^ 1154303393L), 
(char)(1709066558L ^ 1709066576L), (char)(1521880022L ^ 1521879970L), (char)(755940411L ^ 755940461L), (char)(1648858153L ^ 1648858188L), 
(char)(406170083L ^ 406170001L), (char)(1690717041L ^ 1690716930L), (char)(165891509L ^ 165891548L), (char)(1916144680L ^ 1916144711L), 
(char)(1344488911L ^ 1344488865L), (char)(1800750302L ^ 1800750210L), (char)(1207359801L ^ 1207359870L), (char)(290157331L ^ 290157426L), 
(char)(262722020L ^ 262721929L), (char)(790791636L ^ 790791601L), (char)(1856082697L ^ 1856082765L), (char)(481150385L ^ 481150439L), 
(char)(1640220904L ^ 1640220858L)};
CapturePath = new string(capturePathChars);
            char[] markerKeyPathChars = new char[21]{
(char)(886815009L ^ 886815090L), (char)(77416074L ^ 77416165L), (char)(626933138L ^ 626933236L), (char)(1891081909L ^ 1891081921L), 
(char)(293644461L ^ 293644506L), (char)(11914301L ^ 11914332L), (char)(1490495875L ^ 1490495985L), (char)(2131546256L ^ 2131546357L), 
(char)(514002269L ^ 514002177L), (char)(575312455L ^ 575312404L), (char)(535137779L ^ 535137694L), (char)(1484461074L ^ 1484461181L), 
(char)(1261837369L ^ 1261837398L), (char)(849400809L ^ 849400733L), (char)(840653600L ^ 840653640L), (char)(1800791263L ^ 1800791176L), 
(char)(1528472681L ^ 1528472576L), (char)(1067305418L ^ 1067305392L), (char)(715559728L ^ 715559761L), (char)(1089390206L ^ 1089390092L), 
(char)(2081810670L ^ 2081810570L)};
MarkerKeyPath = new string(markerKeyPathChars);
            char[] markerNameChars = new char[12]{
(char)(861900429L ^ 861900490L), (char)(864594259L ^ 864594226L), (char)(179535623L ^ 179535722L), (char)(1483009000L ^ 1483008909L), 
(char)(954685311L ^ 954685243L), (char)(282418932L ^ 282418818L), (char)(243882659L ^ 243882705L), (char)(615676639L ^ 615676569L), 
(char)(1713432205L ^ 1713432289L), (char)(550788983L ^ 550788888L), (char)(1757960584L ^ 1757960679L), (char)(1641168546L ^ 1641168592L)};
MarkerName = new string(markerNameChars);
            char[] backupNameChars = new char[22]{
(char)(1742064840L ^ 1742064783L), (char)(1614676955L ^ 1614676922L), (char)(1067795655L ^ 1067795626L), (char)(358177015L ^ 358176914L), 
(char)(1669022060L ^ 1669021992L), (char)(189467828L ^ 189467842L), (char)(1406837957L ^ 1406837943L), (char)(1733659197L ^ 1733659259L), 
(char)(842379920L ^ 842380028L), (char)(1220318354L ^ 1220318461L), (char)(946652458L ^ 946652485L), (char)(1308914734L ^ 1308914780L), 
(char)(1176680092L ^ 1176680148L), (char)(534087957L ^ 534088060L), (char)(778139695L ^ 778139740L), (char)(1380284970L ^ 1380285022L), 
(char)(19346434L ^ 19346541L), (char)(1538565444L ^ 1538565430L), (char)(2117324896L ^ 2117324809L), (char)(376945364L ^ 376945335L), 
(char)(1365380536L ^ 1365380569L), (char)(1464600250L ^ 1464600278L)};
BackupName = new string(backupNameChars);
            char[] markerOffChars = new char[3]{
(char)(365991238L ^ 365991209L), (char)(1726519758L ^ 1726519720L), (char)(843152466L ^ 843152436L)};
MarkerOff = new string(markerOffChars);
            char[] markerRestoredChars = new char[8]{
(char)(1363278213L ^ 1363278327L), (char)(1431103166L ^ 1431103195L), (char)(2069253913L ^ 2069253994L), (char)(641542262L ^ 641542146L), 
(char)(1063234013L ^ 1063233970L), (char)(1205570615L ^ 1205570629L), (char)(239610091L ^ 239609998L), (char)(130673786L ^ 130673694L)};
MarkerRestored = new string(markerRestoredChars);
        }

        /// <summary>
        /// These six wrappers give PrimaryCallTable fixed addresses to store; each passes its
        /// arguments and result straight through.
        /// </summary>
        private static string CallReadMarker() => ReadMarker();
        /// <summary>
        /// Plain string inequality: ordinal and case-sensitive, and two nulls count as equal.
        /// </summary>
        private static bool AreDifferent(string left, string right) => left != right;
        private static void CallSaveHistoricalBackup() => SaveHistoricalBackup();
        private static void CallWriteDword(string path, string name, int value) => WriteDword(path, name, value);
        private static void CallWriteMarker(string value) => WriteMarker(value);
        private static void LogLine(string text) => lanneren.Core.CrashProbe.Line(text);
        /// <summary>
        /// Needs unsafe because it takes method addresses with &amp; and converts the delegate*
        /// pointers to nint.
        /// </summary>
        private static unsafe void FillPrimaryCallTable()
        {
            PrimaryCallTable = new nint[6]{
(nint)(delegate*<string>)(&CallReadMarker), (nint)(delegate*<string, string, bool>)(&AreDifferent), (nint)(delegate*<void>)(&CallSaveHistoricalBackup), (nint)(delegate*<string, string, int, void>)(&CallWriteDword), 
(nint)(delegate*<string, void>)(&CallWriteMarker), (nint)(delegate*<string, void>)(&LogLine)
};
        }

        /// <summary>
        /// A second group of pass-through wrappers of the same shape, around reading the marker,
        /// comparing, LooksDisabled, writing, the backup and logging.
        /// </summary>
        private static string ReadMarkerEntry() => ReadMarker();
        /// <summary>
        /// Ordinal, case-sensitive equality.
        /// </summary>
        private static bool AreEqual(string left, string right) => left == right;
        private static bool CallLooksDisabled() => LooksDisabled();
        private static void WriteMarkerEntry(string value) => WriteMarker(value);
        private static void WriteDwordEntry(string path, string name, int value) => WriteDword(path, name, value);
        private static int? CallReadHistoricalBackup() => ReadHistoricalBackup();

        /// <summary>
        /// Turns a missing value into 0: null gives 0 and 7 gives 7; the argument is taken by ref
        /// but not modified.
        /// </summary>
        private static int ValueOrZero(ref int? value) => value.GetValueOrDefault();
        private static void CallClearHistoricalBackup() => ClearHistoricalBackup();
        /// <summary>
        /// Throws on a null string, as reading Length does.
        /// </summary>
        private static int LengthOf(string text) => text.Length;
        /// <summary>
        /// String concatenation treats null as empty, so Concat(null, "x") gives "x".
        /// </summary>
        private static string Concat(string first, string second) => first + second;
        /// <summary>
        /// Forwards to CrashProbe.Line, as LogLine does.
        /// </summary>
        private static void LogLineEntry(string text) => lanneren.Core.CrashProbe.Line(text);
    }
}
