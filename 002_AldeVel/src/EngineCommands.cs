namespace AldeVel
{
    /// <summary>Accepts (or declines) an incoming file, saving it under destinationPath\destinationName.</summary>
    public sealed class ResolveFileCommand
    {
        public string command { get { return "file-resolve"; } }
        public string id { get; set; }
        public bool accept { get; set; }
        public string destinationName { get; set; }
        public string destinationPath { get; set; }
    }

    /// <summary>Asks the other side of the control session for its clipboard.</summary>
    public sealed class RequestClipboardPasteCommand
    {
        public string command { get { return "clipboard-paste"; } }
        public string epoch { get; set; }
        public string requestID { get; set; }
        public string session { get; set; }
    }

    /// <summary>Sends a text clipboard packet within the control epoch.</summary>
    public sealed class SendClipboardTextCommand
    {
        public string command { get { return "clipboard-text-send"; } }
        public string epoch { get; set; }
        public TextClipboardPacket packet { get; set; }
    }

    /// <summary>The reply of a typed command that only succeeds or fails.</summary>
    public sealed class EmptyResult
    {
    }
}
