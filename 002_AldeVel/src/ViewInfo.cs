namespace AldeVel
{
    /// <summary>What the viewer shows: the state of one viewing session, sent with every frame.</summary>
    public sealed class ViewInfo
    {
        public string state { get; set; }
        public string error { get; set; }
        public string peer { get; set; }
        public string peerId { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public long sequence { get; set; }
        public ControlInfo control { get; set; }
        public string controlError { get; set; }
        public string quality { get; set; }
        public string transport { get; set; }
        public string clipboardOffer { get; set; }
        public string cursor { get; set; }
        public TileLayout tiles { get; set; }
    }

    /// <summary>One frame on the JSON channel: the view state and the JPEG image in base64.</summary>
    public sealed class ViewFrame
    {
        public ViewInfo info { get; set; }
        public string image { get; set; }
    }
}
