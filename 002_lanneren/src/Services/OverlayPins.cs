using System;
using System.Collections.Generic;

namespace lanneren.Services
{
    // One captured reference image the overlay keeps on top of the screen.
    public sealed class OverlayPin
    {
        /// <summary>
        /// The Id is the first 10 hex characters of a new GUID.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
        public string Name { get; set; } = "";
        public string File { get; set; } = "";
        public bool Visible { get; set; } = true;
        /// <summary>
        /// -1 means no position has been set yet.
        /// </summary>
        public double X { get; set; } = -1;
        public double Y { get; set; } = -1;
        public int Size { get; set; } = 30;
        public bool KeepAspect { get; set; } = true;
        /// <summary>
        /// SizeY is 0 by default. It appears relevant only when KeepAspect is false.
        /// </summary>
        public int SizeY { get; set; }
        public int Opacity { get; set; } = 90;
    }

    // A screenshot taken while pins were up.
    public sealed class OverlayPinShot
    {
        public string Id { get; set; } = "";
        public string File { get; set; } = "";
    }

    // A saved pin composition.
    public sealed class OverlayPinPreset
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// This holds the Ids of the pins that are shown when the preset is applied.
        /// </summary>
        public List<string> Visible { get; set; } = new();
        public List<OverlayPinShot> Shots { get; set; } = new();
        public List<OverlayPinPlace> Layout { get; set; } = new();
    }

    // One pin's resting place inside a preset.
    public sealed class OverlayPinPlace
    {
        /// <summary>
        /// This is the Id of the OverlayPin that this place belongs to.
        /// </summary>
        public string Id { get; set; } = "";
        public double X { get; set; } = -1;
        public double Y { get; set; } = -1;
        public int Size { get; set; } = 30;
        public bool KeepAspect { get; set; } = true;
        public int SizeY { get; set; }
        public int Opacity { get; set; } = 90;
    }
}
