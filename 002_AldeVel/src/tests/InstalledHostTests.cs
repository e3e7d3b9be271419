using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using AldeVel.Access;

namespace AldeVel
{
    // The installed host's rules: who may connect unattended, which settings the service accepts,
    // how "Start host" drives the service, and that the status the host writes is the one the app reads.
    public static class InstalledHostTests
    {
        public static int Run(string output)
        {
            int n = 0;
            Action<bool, string> check = delegate(bool ok, string name) { if (!ok) throw new Exception(name); n++; };
            string self = "public:" + new string('a', 64), office = "public:" + new string('b', 64), other = "public:" + new string('c', 64);
            InstalledHostConfig config = new InstalledHostConfig
            {
                service = new ServiceSettings { url = "https://relay.example/", enrollmentKey = new string('0', 64) }, name = "aldevel-host", enabled = true, sessionHours = 1,
                identityStateVersion = 1, portablePeerId = self, allowed = new[] { new TrustedPc { peerId = office, name = "Office", display = "*", sessionHours = 0 } }
            };
            config.Validate();
            check(config.Allows(office) && !config.Allows(other) && !config.Allows(null), "Only allowed PCs connect unattended");
            check(config.HoursFor(office) == 0 && config.HoursFor(other) == 1, "Per-PC session length, else the host's");
            config.enabled = false;
            check(!config.Allows(office), "A disabled host admits no PC");
            foreach (Action<InstalledHostConfig> bad in new Action<InstalledHostConfig>[] {
                c => c.portablePeerId = "public:xyz", c => c.sessionHours = 2, c => c.service.url = "http://relay.example/",
                c => c.allowed = new[] { c.allowed[0], c.allowed[0] }, c => c.portableSeed = Convert.ToBase64String(new byte[16]) })
            {
                InstalledHostConfig copy = new JavaScriptSerializer().Deserialize<InstalledHostConfig>(new JavaScriptSerializer().Serialize(config));
                bad(copy);
                bool refused = false;
                try { copy.Validate(); } catch (IOException) { refused = true; }
                check(refused, "Invalid host settings are refused");
            }

            config.enabled = true;
            List<string> steps = new List<string>();
            Queue<ServiceControllerStatus> states = new Queue<ServiceControllerStatus>(new[] { ServiceControllerStatus.StopPending, ServiceControllerStatus.Stopped });
            HostStart.StartExisting(self, () => config, () => states.Dequeue(), () => steps.Add("start"), state => steps.Add("wait " + state));
            check(string.Join(",", steps) == "wait Stopped,start,wait Running", "Start host waits for a stopping host, then starts it");
            steps.Clear();
            HostStart.StartExisting(self, () => config, () => ServiceControllerStatus.Running, () => steps.Add("start"), state => steps.Add("wait"));
            check(steps.Count == 0, "A running host is left alone");
            foreach (string peer in new[] { other, null })
            {
                bool refused = false;
                try { HostStart.StartExisting(peer, () => config, () => ServiceControllerStatus.Stopped, () => steps.Add("start"), state => { }); } catch (IOException) { refused = true; }
                check(refused && steps.Count == 0, "Only the app that owns the settings starts the host");
            }

            DateTime now = DateTime.UtcNow;
            string written = new JavaScriptSerializer().Serialize(new InstalledHostStatus { state = "Online", updatedUtc = now.ToString("o"), portablePeerId = self, allowed = new[] { office } });
            check(HostAvailability.Matches(new JavaScriptSerializer().Deserialize<HostAvailability.Status>(written), self, now) &&
                HostStart.HasSavedAccess(new JavaScriptSerializer().Deserialize<InstalledHostStatus>(written), self), "The app reads the status the host writes");
            n += SecureAttention.TestPolicy();
            File.WriteAllText(Path.Combine(output, "installed-host.txt"), "Installed host checks passed.");
            return n;
        }
    }
}
