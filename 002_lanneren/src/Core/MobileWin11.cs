namespace lanneren.Core;

/// <summary>Windows 11 check for the phone camera: virtual cameras need build 22000 or newer.</summary>
internal static class MobileWin11
{
    public const int MinBuild = 22000;

    public static int BuildNumber => OperatingSystem.IsWindows() ? Environment.OSVersion.Version.Build : 0;

    public static bool CamSupported => BuildNumber >= MinBuild;
}
