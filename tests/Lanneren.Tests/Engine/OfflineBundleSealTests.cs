using System.Security.Cryptography;
using System.Text;
using lanneren.Engine.ApiCrypto;
using Xunit;

namespace Lanneren.Tests.Engine;

public class OfflineBundleSealTests
{
    // Seals a payload the way the server does for a bundle bound to "HW-1".
    private static (string iv, string tag, string enc, string mac) Seal(string json, bool pro)
    {
        string bound = OfflineBundleSeal.NormHwid("HW-1");
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes(json);
        var ct = new byte[plain.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(OfflineBundleSeal.AesKey(bound, "1700000000", "1800000000"), 16))
            gcm.Encrypt(nonce, plain, ct, tag);
        string iv = Convert.ToHexString(nonce).ToLowerInvariant(), t = Convert.ToHexString(tag).ToLowerInvariant(), e = Convert.ToHexString(ct).ToLowerInvariant();
        return (iv, t, e, OfflineBundleSeal.ComputeMac(bound, true, pro, "1800000000", "1700000000", "pro", false, iv, t, e));
    }

    [Fact]
    public void Seal_opens_on_its_machine_only()
    {
        var s = Seal("{\"basic\":[1]}", pro: true);

        Assert.True(OfflineBundleSeal.TryDecrypt("HW-1", " hw-1 ", true, true, "1800000000", "1700000000", "pro", false, s.iv, s.tag, s.enc, s.mac, out var json));
        Assert.Equal("{\"basic\":[1]}", json);
        Assert.False(OfflineBundleSeal.TryDecrypt("HW-1", "HW-2", true, true, "1800000000", "1700000000", "pro", false, s.iv, s.tag, s.enc, s.mac, out json));
        Assert.Null(json);
    }

    [Fact]
    public void Seal_refuses_a_flag_or_expiry_changed_after_sealing()
    {
        var s = Seal("{\"basic\":[1]}", pro: false);

        Assert.False(OfflineBundleSeal.TryDecrypt("HW-1", "HW-1", true, true, "1800000000", "1700000000", "pro", false, s.iv, s.tag, s.enc, s.mac, out _));
        Assert.False(OfflineBundleSeal.TryDecrypt("HW-1", "HW-1", true, false, "1900000000", "1700000000", "pro", false, s.iv, s.tag, s.enc, s.mac, out _));
        Assert.False(OfflineBundleSeal.TryDecrypt("", "", true, false, "1800000000", "1700000000", "pro", false, s.iv, s.tag, s.enc, s.mac, out _));
    }
}
