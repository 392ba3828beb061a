/*
 * Stores the soon flag's token in a settable static field, not a constant.
 */
namespace lanneren.Engine
{
    public static partial class CatalogSoonFlag
    {
        public static string Token = "wkrótce";
    }
}
