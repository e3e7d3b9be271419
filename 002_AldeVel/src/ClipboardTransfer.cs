using System.Threading.Tasks;

namespace AldeVel
{
    /// <summary>Builds the offer notice for copied files: the names and sizes only, no contents.</summary>
    internal static class ClipboardTransfer
    {
        public static Task<FileNotice> Offer(string[] paths, string offerID)
        {
            return Task.Run(() => new FileNotice
            {
                action = "offer",
                offer = offerID ?? ServiceSecurity.Hex(SecureBytes.New(24)),
                entries = VirtualSelection.Describe(paths)
            });
        }
    }
}
