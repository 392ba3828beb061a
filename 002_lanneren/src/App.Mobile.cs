namespace lanneren;

// Mobile companion preferences (AppSettingsLoader loads them) and pairing state.
public partial class App
{
    public bool AutostartMobileAppBool;
    public bool MobileCamFeature;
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
    public bool TvFolderSyncMobileCanPush;
    public string TvTransport = "";
    public bool mobilePanelActive;
    public bool LiveWindowsMirror;
}
