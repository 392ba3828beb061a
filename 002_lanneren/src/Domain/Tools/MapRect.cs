namespace lanneren.Domain.Tools
{
    /// <summary>Screen rectangle in map-pixel space (origin at the map's top-left, Y growing downward).</summary>
    /// <param name="W">Width.</param>
    /// <param name="H">Height.</param>
    internal readonly record struct MapRect(double X, double Y, double W, double H)
    {
        /// <summary>
        /// Half-open: the left and top edges are inside, the right and bottom edges are not, so
        /// adjacent rects never share a point.
        /// </summary>
        public bool Contains(double px, double py) => px >= X && py >= Y && px < X + W && py < Y + H;
    }
}
