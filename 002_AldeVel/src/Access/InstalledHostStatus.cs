namespace AldeVel.Access
{
    // status.json in InstalledHost.Data: written by the host service, read by the app (HostStart, HostAvailability).
    public sealed class InstalledHostStatus
    {
        public string state { get; set; }
        public string updatedUtc { get; set; }
        public string portablePeerId { get; set; }
        public string[] allowed { get; set; }
        public Peer connectedDevice { get; set; }
    }
}
