namespace lanneren.Engine.Management;

public static partial class TrayDataVault
{
	public static string GetTrayConfigJson() => TrayConfigJson;

	public static void SetTrayConfigJson(string json) => TrayConfigJson = json;

	public static string GetCockpitTrayPinsJson() => CockpitTrayPinsJson;

	public static void SetCockpitTrayPinsJson(string json) => CockpitTrayPinsJson = json;
}
