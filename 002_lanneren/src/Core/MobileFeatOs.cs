namespace lanneren.Core;

/// <summary>Which phone systems a mobile feat works on (shown on its card).</summary>
internal enum MobileFeatOs
{
    Both,
    AndroidNow,
    IosNo,
}
