/*
 * Loads and validates the connection service settings, runs the public-network self-tests, and
 * defines request types for update downloads. Run writes a settings fixture into the output
 * folder. It checks that a missing file yields null, that a valid HTTPS address is accepted and
 * that several malformed addresses are refused. It then checks a fixed PC number and two window
 * tests, and deletes the fixture in a finally block. NumberTestCommands answers the window's
 * status and number-resolution commands in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Windows.Automation;
using System.Windows.Forms;

namespace AldeVel {
	public sealed class ServiceSettings {
		public string url { get; set; }
		public string enrollmentKey { get; set; }
		/// <summary>
		/// ScriptIgnore keeps this derived flag out of serialized settings.
		/// </summary>
		[System.Web.Script.Serialization.ScriptIgnore] public bool IsComplete { get { return !string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(enrollmentKey); } }

		/// <summary>
		/// Returns null only when the file does not exist; otherwise it returns validated settings
		/// or throws IOException.
		/// </summary>
		public static ServiceSettings Load(string path) {
			if (!File.Exists(path)) return null;
			// Reparse points and files over 4096 bytes are refused before any content is read.
			if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 4096) throw new IOException("Invalid connection service settings file.");
			ServiceSettings service;
			// Any parse failure becomes an IOException, so callers handle a single exception type.
			try { service = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<ServiceSettings>(File.ReadAllText(path)); }
			catch { throw new IOException("The connection service settings file could not be read."); }
			Uri uri;
			if (service == null || !Uri.TryCreate(service.url, UriKind.Absolute, out uri) || uri.Scheme != "https" || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath != "/" || string.IsNullOrEmpty(service.enrollmentKey) || service.enrollmentKey.Length < 48 || service.enrollmentKey.Length > 128) throw new IOException("The connection service settings must contain a valid HTTPS address and enrollment key.");
			return service;
		}
	}
	// Uses no network or account. Tests the settings file parser and visible public-PC state only.
	public static class PublicNetworkingTests {
		public static int Run(string output) {
			int n = 0; List<string> lines = new List<string>();
			Action<bool, string> check = delegate(bool ok, string name) { if (!ok) throw new Exception(name); n++; lines.Add("PASS: " + name); };
			string path = Path.Combine(output, "service-settings-fixture.json");
			System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer();
			try {
				if (File.Exists(path)) File.Delete(path);
				check(ServiceSettings.Load(path) == null, "Missing service configuration is detected");
				// A 64-character key lies inside the accepted 48–128 range, so only the address
				// decides the outcome of the next checks.
				File.WriteAllText(path, json.Serialize(new ServiceSettings { url = "https://relay.example", enrollmentKey = new string('0', 64) }));
				check(ServiceSettings.Load(path).url == "https://relay.example", "HTTPS service configuration accepted");
				// Each address breaks exactly one rule: scheme, user info, path, query, or a
				// non-https scheme.
				foreach (string bad in new[] { "http://relay.example", "https://user@relay.example", "https://relay.example/path", "https://relay.example?key=secret", "file:///C:/file" }) {
					File.WriteAllText(path, json.Serialize(new ServiceSettings { url = bad, enrollmentKey = new string('0', 64) }));
					bool refused = false;
					try { ServiceSettings.Load(path); }
					catch (IOException) { refused = true; }
					check(refused, "Invalid service address refused: " + bad);
				}
				check(DeviceNumbers.For("public:" + new string('0', 64)) == "914 931 276 882", "Public PC number matches Go and service fixtures");
				RemoteForm.TestPublicLayout(output, check);
				RemoteForm.TestConnectByNumber(check);
			}
			finally { if (File.Exists(path)) File.Delete(path); }
			File.WriteAllText(Path.Combine(output, "PUBLIC-NETWORK-CHECKS.txt"), string.Join("\r\n", lines) + "\r\nSynthetic public connection state. No account was created or service deployed.\r\n");
			return n;
		}
	}
	// Answers the main window's number connection as the helper would: the number is read from "number".
	internal sealed class NumberTestCommands : IClipboardCommands {
		public string Resolved;
		/// <summary>
		/// Handles only "status" and "resolve-number"; any other command throws an IOException
		/// whose message the connect test expects to see in the window's result label.
		/// </summary>
		public System.Threading.Tasks.Task<T> Call<T>(object command) {
			var json = new System.Web.Script.Serialization.JavaScriptSerializer();
			var values = json.Deserialize<Dictionary<string, object>>(json.Serialize(command));
			object value;
			// Reports a running public-mode helper, so the window goes on to resolve the number.
			if ((string)values["command"] == "status") return System.Threading.Tasks.Task.FromResult((T)(object)new Snapshot { mode = "public", state = "Running", peerId = "public:" + new string('0', 64) });
			if ((string)values["command"] != "resolve-number") throw new IOException("Connect fixture reached.");
			// Without a "number" key the call fails with the helper's message; otherwise the
			// number is stored in Resolved for the test to compare.
			if (!values.TryGetValue("number", out value)) throw new IOException("Enter all 12 digits of the other PC's number.");
			Resolved = (string)value;
			return System.Threading.Tasks.Task.FromResult((T)(object)new Peer { peerId = "public:" + new string('2', 64), name = "office-pc" });
		}
	}
	public sealed partial class RemoteForm {
		/// <summary>
		/// Passes only if the helper received the normalized form of the typed number and the
		/// connect step that follows reached the fixture's refusal.
		/// </summary>
		internal static void TestConnectByNumber(Action<bool, string> check) {
			using (var form = new RemoteForm(false)) {
				var commands = new NumberTestCommands();
				form.engine = new Engine(commands);
				form.numberToConnect.Text = DeviceNumbers.For("public:" + new string('2', 64));
				var connect = form.ConnectByNumber();
				FileTestWait(() => connect.IsCompleted);
				check(commands.Resolved == DeviceNumbers.Normalize(form.numberToConnect.Text) && form.result.Text == "Connect fixture reached.", "A PC number on the public network is resolved by the helper, then connected");
			}
		}
	}
	public sealed class UpdateRequest {
		public string url { get; set; }
		public Dictionary<string, string> headers { get; set; }
		/// <summary>
		/// Accepts only a url equal to the fixed service address plus path, and copies each of the
		/// five listed headers onto a GET request; a wrong address, a missing headers map or any
		/// missing header throws IOException.
		/// </summary>
		internal HttpRequestMessage Create(string path) {
			if (url != "https://update-service.example" + path) throw new IOException("Unexpected update service address.");
			HttpRequestMessage m = new HttpRequestMessage(HttpMethod.Get, url);
			if (headers == null) throw new IOException("Update authentication is missing.");
			foreach (string name in new[] { "X-Mb-Install", "X-Mb-Key", "X-Mb-Time", "X-Mb-Nonce", "X-Mb-Signature" }) { string value; if (!headers.TryGetValue(name, out value)) throw new IOException("Update authentication is incomplete."); m.Headers.Add(name, value); }
			// no-cache and no-store ask caches not to serve or keep the response.
			m.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
			return m;
		}
	}
	public sealed class UpdateEnvelope { public string payload { get; set; } public string signature { get; set; } }
}
