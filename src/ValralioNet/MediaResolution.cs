/*
 * Width X and height Y of a requested transcoded image.
 */
namespace ValralioNet
{
    public sealed class MediaResolution
    {
        public int X { get; set; }
        public int Y { get; set; }
    }
}
