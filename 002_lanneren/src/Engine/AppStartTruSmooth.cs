/*
 * Groups start-up settings access into four static tables of function pointers stored as nint:
 * monitor readers and writers, and SteamVR readers and writers. Each table holds four entries in
 * the same slot order: read an instance's data folder, test whether that folder exists, create it,
 * then get or set a value through UserDataVault. Index position, not name, selects the operation,
 * so every table must keep this order.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Newtonsoft.Json;
using lanneren.Engine.Management;

namespace lanneren.Engine;

public unsafe partial class AppStartTruSmooth
{
    public AppStartTruSmooth()
    {
        
    }
    /// <summary>
    /// Evaluated when each instance is constructed; the cast throws if Application.Current is not
    /// the App type.
    /// </summary>
    string mainfolderofappdata = ((App)Application.Current).mainfolderofappdata;

    /// <summary>
    /// Storing the pointers as nint drops their signatures, so a caller must cast an entry back to
    /// the exact delegate* type listed here before invoking it.
    /// </summary>
    static nint[] monitorValueReaders = new nint[]
    {
        (nint)(delegate*<AppStartTruSmooth, string>)&getMainFolderOfAppData,
        (nint)(delegate*<string, bool>)&WasEstabilishedDirAlreadyExist,
        (nint)(delegate*<string, DirectoryInfo>)&EstabilishedDirGetDirectoryInfo,
        (nint)(delegate*<string, string>)&GetEstabilishedTruSmoothValue,
    };

    private static string getMainFolderOfAppData(AppStartTruSmooth a) => a.mainfolderofappdata;
    private static bool WasEstabilishedDirAlreadyExist(string mainfolderofappdata) => Directory.Exists(mainfolderofappdata);
    /// <summary>
    /// Directory.CreateDirectory returns the DirectoryInfo and does nothing more when the folder
    /// already exists, so calling it after a true exists check is harmless.
    /// </summary>
    private static DirectoryInfo EstabilishedDirGetDirectoryInfo(string mainfolderofappdata) => Directory.CreateDirectory(mainfolderofappdata);
    private static string GetEstabilishedTruSmoothValue(string key) => UserDataVault.GetStartMonitorValue(key);
    static nint[] monitorValueWriters = new nint[]
    {
        (nint)(delegate*<AppStartTruSmooth, string>)&getMainFolderOfAppDataForWrite,
        (nint)(delegate*<string, bool>)&folderAlreadyExists,
        (nint)(delegate*<string, DirectoryInfo>)&folderGetDirectoryInfo,
        (nint)(delegate*<string, string, void>)&setEstabilishedTruSmoothValue,
    };

    private static string getMainFolderOfAppDataForWrite(AppStartTruSmooth a) => a.mainfolderofappdata;
    private static bool folderAlreadyExists(string mainfolderofappdata) => Directory.Exists(mainfolderofappdata);
    private static DirectoryInfo folderGetDirectoryInfo(string mainfolderofappdata) => Directory.CreateDirectory(mainfolderofappdata);
    private static void setEstabilishedTruSmoothValue(string key, string value) => UserDataVault.SetStartMonitorValue(key, value);
    static nint[] steamVRValueReaders = new nint[]
    {
        (nint)(delegate*<AppStartTruSmooth, string>)&GetMainFolderOfAppLocalState,
        (nint)(delegate*<string, bool>)&WasStateFolderAlreadyExist,
        (nint)(delegate*<string, DirectoryInfo>)&StateFolderGetDirectoryInfo,
        (nint)(delegate*<string, string>)&GetStartSteamVRValue,
    };

    private static string GetMainFolderOfAppLocalState(AppStartTruSmooth a) => a.mainfolderofappdata;
    private static bool WasStateFolderAlreadyExist(string mainfolderofappdata) => Directory.Exists(mainfolderofappdata);
    private static DirectoryInfo StateFolderGetDirectoryInfo(string mainfolderofappdata) => Directory.CreateDirectory(mainfolderofappdata);
    private static string GetStartSteamVRValue(string key) => UserDataVault.GetStartSteamVRValue(key);
    /// <summary>
    /// Unlike the monitor writer table, slot 3 here takes a bool value rather than a string.
    /// </summary>
    static nint[] steamVRValueWriters = new nint[]
    {
        (nint)(delegate*<AppStartTruSmooth, string>)&getMainFolderOfAppDataFile,
        (nint)(delegate*<string, bool>)&getFolderAlreadyExist,
        (nint)(delegate*<string, DirectoryInfo>)&stateFolderGetDirectoryInfoFile,
        (nint)(delegate*<string, bool, void>)&SetStartSteamVRValue,
    };

    private static string getMainFolderOfAppDataFile(AppStartTruSmooth a) => a.mainfolderofappdata;
    private static bool getFolderAlreadyExist(string mainfolderofappdata) => Directory.Exists(mainfolderofappdata);
    private static DirectoryInfo stateFolderGetDirectoryInfoFile(string mainfolderofappdata) => Directory.CreateDirectory(mainfolderofappdata);
    /// <summary>
    /// Forwards the key and flag straight to UserDataVault with no folder check of its own; any
    /// existence check or creation comes only from the separate slot 1 and 2 entries.
    /// </summary>
    private static void SetStartSteamVRValue(string key, bool value) => UserDataVault.SetStartSteamVRValue(key,value);
}
