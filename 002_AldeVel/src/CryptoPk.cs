using System;

namespace AldeVel
{
    /// <summary>Wipes secret material once it has been used.</summary>
    internal static class CryptoPk
    {
        public static void Zero(byte[] secret) { if (secret != null) Array.Clear(secret, 0, secret.Length); }
    }
}
