using System.Text;

namespace AldeVel
{
    /// <summary>Lower-case hexadecimal text of random identifiers (clipboard offers are 48 hex digits).</summary>
    internal static class ServiceSecurity
    {
        public static string Hex(byte[] bytes)
        {
            var text = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) text.Append(b.ToString("x2"));
            return text.ToString();
        }
    }
}
