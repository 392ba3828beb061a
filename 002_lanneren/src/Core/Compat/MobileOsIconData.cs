namespace lanneren.Core.Compat;

/// <summary>
/// Path markup of the phone-store badges (MobileDownloadWindow binds it to a PathIcon), drawn in a 24x24 box like
/// the other *IconData paths.
/// </summary>
public static class MobileOsIconData
{
    public static string Apple = "M12 7.2c-1.1-.8-3.6-1.3-5.3.2C4.5 9.3 4.9 13.2 6.6 16.3 7.7 18.3 9 20 10.4 20c1 0 1.1-.6 1.6-.6s.7.6 1.7.6c1.4 0 2.8-1.8 3.8-3.8.4-.8.7-1.6.9-2.4-1.6-.7-2.5-2.2-2.4-3.9.1-1.3.8-2.4 1.8-3-.9-1.1-2.3-1.7-3.7-1.6-.9.1-1.6.5-2.1.9z M12.2 6.4c-.1-1.6 1.2-3.2 2.9-3.5.2 1.7-1.2 3.4-2.9 3.5z";
}
