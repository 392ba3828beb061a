using System;
using System.Globalization;
using lanneren.Engine;
using Xunit;

namespace Lanneren.Tests.Gamesview;

public class CatalogFlagsTests
{
    [Fact]
    public void A_catalog_entry_is_new_for_seven_days_and_soon_by_its_token()
    {
        string today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        Assert.True(CatalogNewFlag.Has("config; new=" + today + ";priority"));
        Assert.True(CatalogSoonFlag.Has("config;wkrótce"));
        Assert.False(CatalogSoonFlag.Has("config;priority"));
    }

    [Fact]
    public void A_new_marker_older_than_the_active_days_no_longer_counts()
    {
        string old = DateTime.UtcNow.AddDays(-(CatalogNewFlag.ActiveDays + 1)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        Assert.False(CatalogNewFlag.Has("nowe=" + old));
    }
}
