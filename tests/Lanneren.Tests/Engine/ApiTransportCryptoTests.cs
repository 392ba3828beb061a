using System.Security.Cryptography;
using lanneren.Engine.ApiCrypto;
using Xunit;

namespace Lanneren.Tests.Engine;

public class ApiTransportCryptoTests
{
    [Fact]
    public void V1_round_trips_through_rijndael_256()
    {
        string key = ApiSecrets.V1Key(), iv = ApiSecrets.V1Iv();
        string cipher = ApiCryptoV1.Encrypt("action=app_version_check", key, iv);

        Assert.Equal(0, Convert.FromBase64String(cipher).Length % 32);
        Assert.Equal("action=app_version_check", ApiCryptoV1.Decrypt(cipher, key, iv));
        Assert.Equal("action=app_version_check", ApiCryptoV2.DecryptAny(cipher));
    }

    [Fact]
    public void V2_round_trips_and_is_told_apart_from_v1()
    {
        string cipher = ApiCryptoV2.Encrypt("zażółć {\"a\":1}", null);

        Assert.True(ApiCryptoV2.IsV2(cipher));
        Assert.NotEqual(cipher, ApiCryptoV2.Encrypt("zażółć {\"a\":1}", null));
        Assert.Equal("zażółć {\"a\":1}", ApiCryptoV2.Decrypt(cipher, null));
        Assert.Equal("zażółć {\"a\":1}", ApiCryptoV2.DecryptAny(cipher));
        Assert.False(ApiCryptoV2.IsV2(ApiCryptoV1.Encrypt("x", ApiSecrets.V1Key(), ApiSecrets.V1Iv())));
    }

    [Fact]
    public void V2_refuses_a_wrong_password_or_altered_text()
    {
        string cipher = ApiCryptoV2.Encrypt("secret", "password-one");
        char[] altered = cipher.ToCharArray();
        int at = cipher.Length - 10;
        altered[at] = altered[at] == 'A' ? 'B' : 'A';

        Assert.Throws<CryptographicException>(() => ApiCryptoV2.Decrypt(cipher, "password-two"));
        Assert.Throws<CryptographicException>(() => ApiCryptoV2.Decrypt(new string(altered), "password-one"));
        Assert.Throws<InvalidDataException>(() => ApiCryptoV2.Decrypt("plain text", null));
    }

    [Fact]
    public void A_reply_that_does_not_decrypt_is_used_as_plain_text()
    {
        Assert.Equal("OK", ApiHttpTransport.DecryptReply("OK"));
        Assert.Equal("{\"r\":1}", ApiHttpTransport.DecryptReply(ApiCryptoV2.Encrypt("{\"r\":1}", null)));
    }
}
