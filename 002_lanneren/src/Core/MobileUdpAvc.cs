namespace lanneren.Core;

/// <summary>Phone camera over UDP: each datagram on the media gate port carries one H.264 NAL unit.</summary>
internal static class MobileUdpAvc
{
    public static void Take(byte[] datagram)
    {
        if (datagram.Length == 0) return;
        MobileCamPump.PushPhoneAvc(datagram);
    }
}
