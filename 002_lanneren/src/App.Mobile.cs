using lanneren.Core;
using Microsoft.UI.Xaml;

namespace lanneren;

// Mobile companion preferences (AppSettingsLoader loads them) and pairing state.
public partial class App
{
    public bool AutostartMobileAppBool;
    public int MobileCamPreviewFps;
    public bool MobileCamPreviewShow;
    public bool MobileCamSmooth;
    public bool MobileDeepLogs;
    public bool MobileFeatCam;
    public bool MobileFeatClip;
    public bool MobileFeatClipSync;
    public bool MobileFeatCounters;
    public bool MobileFeatFiles;
    public bool MobileFeatFind;
    public bool MobileFeatMacros;
    public bool MobileFeatMedia;
    public bool MobileFeatMic;
    public bool MobileFeatMicSpk;
    public bool MobileFeatOpt;
    public bool MobileFeatOptPro;
    public bool MobileFeatPower;
    public bool MobileFeatProc;
    public bool MobileFeatProcKill;
    public bool MobileFeatProcStart;
    public bool MobileFeatShare;
    public bool MobileFeatSpec;
    public bool MobileFeatView;
    public bool MobileLogToFile;
    public bool MobileShotEnabled;
    public bool MobileShotNotify;
    public bool MobileVcamAutostart;
    public string MobileVcamWaitImg = "";
    public bool MobileVcamWindowsVisible;
    public bool PINCODEMobileAppBool;
    public string[] PIN_CODE;

    /// <summary>The phone companion's server; made with the App, started by the Mobile page, Home or the autostart.</summary>
    public Mobile_server? _mobileServer = new();

    /// <summary>
    /// Starts or stops the mobile server (as the Mobile page's switch does), showing the mobile step on the
    /// cockpit meanwhile. True when the server ended in the state asked for.
    /// </summary>
    public async Task<bool> SetMobileServerEnabledAsync(bool enable, Window owner = null)
    {
        Mobile_server server = _mobileServer;
        if (server == null) return false;
        OptimizeMobileStep("");
        try
        {
            if (enable)
                await server.StartServerAsync().ConfigureAwait(true);
            else
                await Task.Run(server.StopServer).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LiveTraceLog.Log("mobile", (enable ? "start" : "stop") + " failed: " + ex.GetType().Name);
        }
        finally
        {
            ClearOptimizeMobileStep();
        }
        return server.CheckServerStatus() == enable;
    }
}
