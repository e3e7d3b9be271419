namespace AldeVel
{
    // One encoded screen image as the host publishes it: JPEG bytes (or the concatenated tile
    // payload described by Tiles), its size, the sampled cursor shape and text-input focus.
    public sealed class CapturedFrame
    {
        public byte[] Bytes { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public TileLayout Tiles { get; set; }
        public string Cursor { get; set; }
        public bool TextInput { get; set; }
    }
}
