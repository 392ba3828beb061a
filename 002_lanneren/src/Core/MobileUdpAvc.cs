namespace lanneren.Core;

/// <summary>Phone camera over UDP: each datagram on the media gate port carries the session token's 24 bytes,
/// then one H.264 NAL unit; a datagram without the token is dropped.</summary>
internal static class MobileUdpAvc
{
    public static void Take(byte[] datagram)
    {
        if (!MobileMediaGate.TokenBytesEqual(datagram, 24)) return;
        MobileCamPump.PushPhoneAvc(datagram[24..]);
    }
}
