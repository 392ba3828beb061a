using System.Security.Cryptography;
using System.Text;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class OverlayWebExtensionsCrxTests
{
    private static readonly byte[] Zip = Encoding.ASCII.GetBytes("PK\x03\x04 fake archive body");

    // A CRX3 package: "Cr24", version 3, header length, protobuf header (proof = field 2,
    // signed data = field 10000 holding the crx id as field 1), then the archive.
    private static (byte[] crx, string id) Signed(byte[] archive)
    {
        using var rsa = RSA.Create(2048);
        var key = rsa.ExportSubjectPublicKeyInfo();
        var crxId = SHA256.HashData(key)[..16];
        var signedData = Field(1, crxId);
        using var payload = new MemoryStream();
        payload.Write(Encoding.ASCII.GetBytes("CRX3 SignedData\0"));
        payload.Write(BitConverter.GetBytes((uint)signedData.Length));
        payload.Write(signedData);
        payload.Write(archive);
        var signature = rsa.SignData(payload.ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var header = Field(2, [.. Field(1, key), .. Field(2, signature)]).Concat(Field(10000, signedData)).ToArray();
        byte[] crx = [.. Encoding.ASCII.GetBytes("Cr24"), .. BitConverter.GetBytes(3u), .. BitConverter.GetBytes((uint)header.Length), .. header, .. archive];
        return (crx, OverlayWebExtensions.IdOf(crxId));
    }

    private static byte[] Field(int field, byte[] value) => [.. Varint((ulong)field << 3 | 2), .. Varint((ulong)value.Length), .. value];

    private static byte[] Varint(ulong v)
    {
        var o = new List<byte>();
        for (; v >= 128; v >>= 7) o.Add((byte)(v | 128));
        o.Add((byte)v);
        return o.ToArray();
    }

    [Fact]
    public void A_signed_crx3_of_the_asked_id_verifies_and_yields_its_zip()
    {
        var (crx, id) = Signed(Zip);

        OverlayWebExtensions.VerifyCrx(crx, id);
        Assert.Equal(Zip, OverlayWebExtensions.ZipFromCrx(crx));
    }

    [Fact]
    public void Another_id_a_changed_archive_or_a_cut_header_is_refused()
    {
        var (crx, id) = Signed(Zip);
        var changed = (byte[])crx.Clone();
        changed[^1] ^= 1;

        Assert.Throws<InvalidOperationException>(() => OverlayWebExtensions.VerifyCrx(crx, new string('a', 32)));
        Assert.Throws<InvalidOperationException>(() => OverlayWebExtensions.VerifyCrx(changed, id));
        Assert.Throws<InvalidDataException>(() => OverlayWebExtensions.ZipFromCrx(crx[..40]));
    }
}
