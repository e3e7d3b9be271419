using System.Security.Cryptography;

namespace AldeVel
{
    /// <summary>Cryptographically random bytes.</summary>
    internal static class SecureBytes
    {
        public static byte[] New(int count)
        {
            byte[] bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return bytes;
        }
    }
}
