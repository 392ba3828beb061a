using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Services;

// The friends avatar cache: a hash names the file on disk, so only an exact 24-char hex hash may reach it.
public class FriendsProfilesTests
{
    [Fact]
    public async Task Avatar_hash_of_the_right_length_but_not_hex_gives_no_file()
    {
        string hash = "..\\..\\..\\0123456789abcde";
        Assert.Equal(24, hash.Length);
        Assert.Null(await FriendsProfiles.AvatarFileAsync("p1", hash, large: false));
    }
}
