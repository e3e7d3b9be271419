namespace AldeVel
{
    /// <summary>Reply of identity-info: the PC ID that a 32-byte identity seed stands for.</summary>
    public sealed class PortableIdentityInfo
    {
        public string peerId { get; set; }
    }
}
