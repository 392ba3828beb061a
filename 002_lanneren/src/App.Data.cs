namespace lanneren;

// Game, app and hardware data collected at run time.
public partial class App
{
    public string CPUInfo = "";
    public string Fivem_path = "";
    public string GPUInfo = "";
    public List<string> InstalledProgramsDataList = new();
    public bool InstalledProgramsData_loaded;
    public bool IsBackupForTheseGame;
    public string RAMInfo = "";
    public string addon_gamenames_list = "";
    public string[] appslist;
    public string[] gamelist;
    public string listofapivermc = "";
    public string mainfolderofapp = lanneren.Core.AppPaths.Root;
    public string mainfolderofappdata = lanneren.Core.AppPaths.Data;
    public string mc_version = "";
    public List<string> skipthisSystem = new();

    /// <summary>File an installer writes into a finished install folder (NpiGithubInstaller).</summary>
    public static string SmokenPathMarkerFile = "lanneren.installed";
}
