/*
 * Registers the running executable in the current user's registry as a browser for http and https,
 * then opens the Windows default-apps page so the user can choose it. IsDefault reads the https
 * UserChoice key to see whether that choice was made. Register writes a URL protocol class, a
 * Start menu internet client with Capabilities, and a RegisteredApplications entry pointing at
 * those Capabilities, then tells the shell that associations changed.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using lanneren.Core;

namespace lanneren.Services;

internal static class OverlayWebDefault
{
    /// <summary>
    /// ProgId names the class key, is what URLAssociations maps http and https to, and is what
    /// IsDefault compares against.
    /// </summary>
    public static string ProgId = "LanneRenURL";
    private static string AppName = "LanneRen";
    private static string Client = @"Software\Clients\StartMenuInternet\LanneRen";

    [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    /// <summary>Czy LanneRen jest przegladarka domyslna (wpis protokolu LanneRenURL w kluczu UserChoice).</summary>
    public static bool IsDefault()
    {
        try
        {
            using var uc = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice");
            // A missing key yields null, which never matches, so the result is false; case is
            // ignored.
            return string.Equals(uc?.GetValue("ProgId") as string, ProgId, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Rejestruje LanneRen w HKCU jako przegladarke protokolu https (LanneRenURL) i otwiera
    /// ustawienia aplikacji domyslnych, gdzie uzytkownik wybiera ja do http/https. Rejestracja jest lokalna
    /// i dziala bez uprawnien administratora.</summary>
    public static void RegisterAndOpenSettings()
    {
        Register();
        try
        {
            // AppName is escaped because it is a query value. UseShellExecute lets the shell
            // resolve the ms-settings scheme.
            Process.Start(new ProcessStartInfo("ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(AppName))
            { UseShellExecute = true });
        }
        catch (Exception ex) { CrashProbe.Line("OverlayWeb: ustawienia aplikacji domyslnych: " + ex.Message); }
    }

    private static void Register()
    {
        var exe = Environment.ProcessPath ?? "";
        // Without a path nothing is written, but the settings page still opens.
        if (exe.Length == 0) return;
        // The value has the form "path",0, which selects the first icon in the executable.
        var icon = "\"" + exe + "\",0";
        var hkcu = Registry.CurrentUser;
        using (var progId = hkcu.CreateSubKey(@"Software\Classes\" + ProgId))
        {
            progId.SetValue("", AppName + " URL");
            progId.SetValue("URL Protocol", "");
            using (var i = progId.CreateSubKey("DefaultIcon")) i.SetValue("", icon);
            // The shell replaces %1 with the URL being opened.
            using (var o = progId.CreateSubKey(@"shell\open\command")) o.SetValue("", "\"" + exe + "\" --single-argument %1");
            using (var app = progId.CreateSubKey("Application")) { app.SetValue("ApplicationName", AppName); app.SetValue("ApplicationIcon", icon); }
        }
        using (var ci = hkcu.CreateSubKey(Client))
        {
            ci.SetValue("", AppName);
            using (var ic = ci.CreateSubKey("DefaultIcon")) ic.SetValue("", icon);
            using (var oc = ci.CreateSubKey(@"shell\open\command"))
            oc.SetValue("", "\"" + exe + "\" --tool browser");
            using (var caps = ci.CreateSubKey("Capabilities"))
            {
                caps.SetValue("ApplicationName", AppName);
                caps.SetValue("ApplicationIcon", icon);
                caps.SetValue("ApplicationDescription", LangExtension.Get("overlay_web_default_desc", "Lightweight LanneRen browser for games and everyday use."));
                using (var ua = caps.CreateSubKey("URLAssociations")) { ua.SetValue("http", ProgId); ua.SetValue("https", ProgId); }
                using (var sm = caps.CreateSubKey("StartMenu")) sm.SetValue("StartMenuInternet", AppName);
            }
        }
        using (var ra = hkcu.CreateSubKey(@"Software\RegisteredApplications"))
            ra.SetValue(AppName, Client + @"\Capabilities");
        // SHCNE_ASSOCCHANGED with no items asks the shell to reload associations, so the new
        // entries appear at once.
        SHChangeNotify(0x08000000 /*SHCNE_ASSOCCHANGED*/, 0, nint.Zero, nint.Zero);
        CrashProbe.Line("OverlayWeb: zarejestrowana jako przegladarka: " + exe);
    }
}
