using System;
using System.Drawing;

namespace lanneren.Services;

internal sealed record OverlayMusicTrack(
    string Title, string Artist, bool Playing,
    TimeSpan Position, TimeSpan Duration, DateTimeOffset PositionAt,
    Bitmap? Cover, bool CanSeek = false, TimeSpan Start = default)
{
    // Progress advances on the real clock between polls instead of the bar sitting still, and
    // stops at the track's duration.
    public TimeSpan LivePosition()
        => Playing && Duration > TimeSpan.Zero
            ? (Position + (DateTimeOffset.UtcNow - PositionAt) is var p && p > Duration ? Duration : p)
            : Position;
}
