namespace AldeVel
{
    /// <summary>A screen-sharing offer (Snapshot.pending) or the session being shared (Snapshot.sharing).</summary>
    public sealed class ScreenInfo
    {
        public string id { get; set; }
        public string peer { get; set; }
        public string peerId { get; set; }
        public string ip { get; set; }
        public bool quick { get; set; }
        public ControlInfo control { get; set; }
        public string quality { get; set; }
        public DisplayChange displayChange { get; set; }
    }
}
