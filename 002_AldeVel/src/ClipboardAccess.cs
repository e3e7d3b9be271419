namespace AldeVel
{
    /// <summary>What the current control grant allows for the clipboard: text, files, and pasting into the
    /// remote destination, for the grant named <see cref="grant"/>.</summary>
    internal sealed class ClipboardAccess
    {
        public readonly bool text, files, paste;
        public readonly string grant;
        public ClipboardAccess(bool text, bool files, bool paste, string grant) { this.text = text; this.files = files; this.paste = paste; this.grant = grant; }
    }
}
