using System;
using System.IO;
using System.Text.RegularExpressions;

namespace AldeVel
{
    // The installed host's configuration (InstalledHost.ConfigPath), written by AldeVel Settings.exe and read by the service.
    public sealed class InstalledHostConfig
    {
        public ServiceSettings service { get; set; }
        public string name { get; set; }
        public TrustedPc[] allowed { get; set; }
        public bool enabled { get; set; }
        public int sessionHours { get; set; }
        public int identityStateVersion { get; set; }
        public string portablePeerId { get; set; }
        public string portableSeed { get; set; }

        public void Validate()
        {
            Uri uri;
            bool valid = service != null && Uri.TryCreate(service.url, UriKind.Absolute, out uri) && uri.Scheme == "https" && !string.IsNullOrEmpty(uri.Host) &&
                string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) && uri.AbsolutePath == "/" &&
                service.enrollmentKey != null && service.enrollmentKey.Length >= 48 && service.enrollmentKey.Length <= 128 &&
                name != null && Regex.IsMatch(name, "^[A-Za-z0-9][A-Za-z0-9-]{0,62}$") && allowed != null && allowed.Length <= 100 &&
                Array.IndexOf(AccessRules.Durations, sessionHours) >= 0 && (identityStateVersion == 0 || identityStateVersion == 1) &&
                portablePeerId != null && Regex.IsMatch(portablePeerId, "^public:[a-f0-9]{64}$");
            if (valid && !string.IsNullOrEmpty(portableSeed))
                try { valid = Convert.FromBase64String(portableSeed).Length == 32; } catch (FormatException) { valid = false; }
            for (int i = 0; valid && i < allowed.Length; i++)
            {
                TrustedPc p = allowed[i];
                valid = p != null && p.peerId != null && Regex.IsMatch(p.peerId, "^public:[a-f0-9]{64}$") &&
                    (p.name == null || p.name.Length <= 300) && (!p.sessionHours.HasValue || Array.IndexOf(AccessRules.Durations, p.sessionHours.Value) >= 0) &&
                    Array.FindIndex(allowed, q => q != null && q.peerId == p.peerId) == i;
            }
            if (!valid) throw new IOException("The Windows sign-in access settings are invalid.");
        }

        // A PC may connect unattended only while the host is enabled and the PC is in its allowed list.
        public bool Allows(string peerId)
        {
            return enabled && !string.IsNullOrEmpty(peerId) && allowed != null && Array.Exists(allowed, p => p != null && p.peerId == peerId);
        }

        public int HoursFor(string peerId)
        {
            TrustedPc pc = allowed == null ? null : Array.Find(allowed, p => p != null && p.peerId == peerId);
            return pc != null && pc.sessionHours.HasValue ? pc.sessionHours.Value : sessionHours;
        }
    }
}
