using System.IO;
using System.Threading;

namespace AldeVel
{
    /// <summary>A received clipboard archive: unpacked beside itself into <c>content</c>, whose top-level items are the payload.</summary>
    internal static class ClipboardPackage
    {
        public static void Unpack(string archive)
        {
            ClipboardArchive.Unpack(archive, Path.GetDirectoryName(archive), CancellationToken.None);
        }

        public static string[] Payload(string archive)
        {
            return Directory.GetFileSystemEntries(Path.Combine(Path.GetDirectoryName(archive), "content"));
        }
    }
}
