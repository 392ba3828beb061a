namespace lanneren;

public partial class App
{
    /// <summary>Base address of the program's download catalog files (npi-gh.json ...); requests go through ApiAddress.Resolve.</summary>
    public static string Catalog = "https://api.lanneren.example/catalog";
}
