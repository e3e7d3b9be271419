/*
 * Runs a background loop that serves clipboard, file and approval requests from a helper process
 * in the signed-in user's session. Each pass of the loop creates a named pipe with a random name
 * and starts the helper. It checks that the connected client is that helper, then answers
 * newline-terminated JSON requests until the helper exits or the host stops. Handle asks the
 * engine for a fresh status snapshot on every request and forwards only commands that pass the
 * peer checks. A peer passes if it is on the config allow list or holds the local grant, which is
 * set when the user approves a pending request and cleared whenever a helper connection ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AldeVel {
	/// <summary>
	/// Framing shared by both ends: every message is one line of at most Limit characters.
	/// </summary>
	internal static class BrokerWire {
		internal const int Limit = 1048576;

		/// <summary>
		/// Reads characters until '\n' and returns them with trailing '\r' removed. If the stream
		/// ends before a newline, it throws EndOfStreamException and the partial text is lost.
		/// </summary>
		internal static async Task<string> Read(StreamReader reader) {
			StringBuilder message = new StringBuilder(); char[] one = new char[1];
			while (await reader.ReadAsync(one, 0, 1).ConfigureAwait(false) == 1) {
				if (one[0] == '\n') return message.ToString().TrimEnd('\r');
				// The check runs before appending, so a line of exactly Limit characters is
				// accepted and the next character throws.
				if (message.Length >= Limit) throw new IOException("Clipboard message too large.");
				message.Append(one[0]);
			}
			throw new EndOfStreamException();
		}

		/// <summary>
		/// Returns null both when the key is missing and when its value is not a string, such as a
		/// JSON number.
		/// </summary>
		internal static string Field(Dictionary<string, object> data, string name) {
			object value; return data.TryGetValue(name, out value) ? value as string : null;
		}
	}

	internal sealed class ClipboardBrokerServer : IDisposable {
		private readonly Engine engine;
		private readonly InstalledHostConfig config;
		private readonly Action<string, int> input;
		/// <summary>
		/// False at sign-in or administrator prompts, as the message in Handle states;
		/// access-granting paths consult it through Available or directly.
		/// </summary>
		private readonly Func<bool> normalDesktop = () => InstalledHostNative.IsActiveDesktop("Default");
		private readonly ManualResetEvent stop = new ManualResetEvent(false);
		/// <summary>
		/// Always replaced with a new object, never changed in place, so readers copy it to a local
		/// once and see consistent fields.
		/// </summary>
		private volatile LocalGrant localGrant;
		private volatile bool userConnected;
		private Task worker;
		private NamedPipeServerStream pipe;
		private sealed class LocalGrant { internal string id, peer, display; internal bool control; }

		/// <summary>
		/// Local grants count only while a verified helper is connected and the normal desktop is
		/// active.
		/// </summary>
		internal bool Available { get { return userConnected && normalDesktop(); } }
		/// <summary>
		/// A peer on the allow list always passes; otherwise the local grant must match both the
		/// session id and the peer.
		/// </summary>
		internal bool Allows(ScreenInfo sharing) {
			LocalGrant grant = localGrant;
			return sharing != null && (config.Allows(sharing.peerId) ||
				(Available && grant != null && grant.id == sharing.id && grant.peer == sharing.peerId));
		}
		internal bool Controls(ScreenInfo sharing) {
			LocalGrant grant = localGrant;
			return sharing != null && (config.Allows(sharing.peerId) || (Allows(sharing) && grant != null && grant.control));
		}
		/// <summary>
		/// Allow-listed or controlling peers get "*". Other approved peers get the display chosen
		/// at approval, which may be null.
		/// </summary>
		internal string DisplayScope(ScreenInfo sharing) {
			if (!Allows(sharing)) throw new IOException("Screen permission has ended.");
			if (config.Allows(sharing.peerId) || Controls(sharing)) return "*";
			LocalGrant grant = localGrant;
			return grant != null && grant.id == sharing.id && grant.peer == sharing.peerId ? grant.display : null;
		}

		internal ClipboardBrokerServer(Engine engine, InstalledHostConfig config, Action<string, int> input) {
			this.engine = engine; this.config = config; this.input = input;
			// The loop starts at once; the first pipe is created after the one-second stop poll.
			worker = Task.Run(Loop);
		}

		private void Loop() {
			uint session = (uint)Process.GetCurrentProcess().SessionId;
			while (!stop.WaitOne(1000)) {
				bool attempted = false;
				try {
					// attempted becomes true only after the user lookup and name succeed, so
					// failing to find an active user is never logged.
					string user = InstalledHostNative.ActiveUserSid(session);
					string name = "AldeVelClipboard-" + Guid.NewGuid().ToString("N");
					attempted = true;
					PipeSecurity security = new PipeSecurity();
					// Inherited rules are removed; network logons are denied, SYSTEM gets full
					// control and only the active user gets read/write.
					security.SetAccessRuleProtection(true, false);
					security.SetOwner(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
					security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
					security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
					security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(user), PipeAccessRights.ReadWrite, AccessControlType.Allow));
					using (NamedPipeServerStream waiter = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
						PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 16384, 16384, Environment.OSVersion.Platform == PlatformID.Win32NT ? security : null)) {
						pipe = waiter;
						// Mono mend: the pipe is a Unix socket that takes no ACL; the signed-in user (the uid that ends its SID) owns it, for the ACL's read/write.
						if (Environment.OSVersion.Platform != PlatformID.Win32NT) InstalledHost.chown(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CoreFxPipe_" + name), int.Parse(user.Substring(user.LastIndexOf('-') + 1)), -1);
						// Waiting starts before the helper is launched, so its connection cannot
						// be missed.
						IAsyncResult connect = waiter.BeginWaitForConnection(null, null);
						using (InstalledHostNative.Child helper = InstalledHostNative.StartUserBroker(session, name, Process.GetCurrentProcess().Id, user)) {
							using (WaitHandle wait = Environment.OSVersion.Platform == PlatformID.Win32NT ? connect.AsyncWaitHandle : null) {
								// Index 0 means connected. A stop or the 15-second timeout goes to
								// the next pass, disposing the helper and pipe.
								if (WaitHandle.WaitAny(new[] { connect.AsyncWaitHandle, stop }, 15000) != 0) continue;
								waiter.EndWaitForConnection(connect);
								// Rejects any client whose process id differs from the helper just
								// started.
								uint clientProcess; if (!InstalledHostNative.GetNamedPipeClientProcessId(waiter.SafePipeHandle, out clientProcess) || clientProcess != helper.Id)
									throw new IOException("Unexpected clipboard helper.");
								userConnected = true;
								using (StreamReader reader = new StreamReader(waiter, new UTF8Encoding(false), false, 16384, true))
								using (StreamWriter writer = new StreamWriter(waiter, new UTF8Encoding(false), 16384, true) { AutoFlush = true }) {
									JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = BrokerWire.Limit };
									while (!stop.WaitOne(0) && !helper.Exited) {
										Task<string> lineTask = BrokerWire.Read(reader);
										// A helper silent for 30 seconds ends the connection, and
										// the loop then builds a new pipe and helper.
										if (!lineTask.Wait(30000)) throw new IOException("Clipboard helper stopped responding.");
										Dictionary<string, object> request = serializer.Deserialize<Dictionary<string, object>>(lineTask.GetAwaiter().GetResult());
										object reply;
										try {
											// Errors inside this try become an ok=false reply and
											// keep the connection. Errors in reading,
											// deserializing or writing end it, and the finally
											// clears localGrant.
											if (user != InstalledHostNative.ActiveUserSid(session)) throw new IOException("The Windows user changed.");
											reply = new { ok = true, data = Handle(request).GetAwaiter().GetResult() };
										} catch (Exception ex) { reply = new { ok = false, error = ex.Message }; }
										string response = serializer.Serialize(reply);
										// Measured in characters of the serialized reply, matching
										// the Limit used when reading.
										if (response.Length > BrokerWire.Limit) throw new IOException("Clipboard reply too large.");
										writer.WriteLine(response);
									}
								}
							}
						}
					}
				} catch (Exception ex) {
					// Only the latest failure is kept, since the file is overwritten, and nothing
					// is logged while stopping.
					if (attempted && !stop.WaitOne(0)) {
						try {
							string log = System.IO.Path.Combine(InstalledHost.Private, "clipboard-status.log");
							InstalledHost.NormalPath(log);
							File.WriteAllText(log, DateTime.UtcNow.ToString("o") + " " + ex.GetType().Name + ": " + ex.Message);
						} catch { }
					}
				} finally { pipe = null; userConnected = false; localGrant = null; }
			}
		}

		/// <summary>
		/// Local grants are ignored here. The peer must be allow-listed, requests not paused, and
		/// control allowed with a non-empty epoch.
		/// </summary>
		internal static bool Active(Snapshot snapshot, InstalledHostConfig config) {
			return snapshot != null && !snapshot.requestsPaused && snapshot.sharing != null && config.Allows(snapshot.sharing.peerId) &&
				snapshot.sharing.control != null && snapshot.sharing.control.allowed && !string.IsNullOrEmpty(snapshot.sharing.control.epoch);
		}

		/// <summary>
		/// approved is the gate for clipboard traffic: normal desktop, permitted peer, control
		/// allowed and requests not paused.
		/// </summary>
		internal async Task<object> Handle(Dictionary<string, object> request) {
			if (request == null) throw new IOException("Invalid clipboard request.");
			string command = BrokerWire.Field(request, "command");
			if (command == null) throw new IOException("Invalid clipboard request.");
			Snapshot snapshot = await engine.Call<Snapshot>(new { command = "status" });
			bool desktopAvailable = normalDesktop();
			bool approved = desktopAvailable && Allows(snapshot.sharing) && snapshot.sharing.control != null && snapshot.sharing.control.allowed && !snapshot.requestsPaused;
			// Returns a filtered copy. An incoming transfer is shown if it has no clipboardId or
			// comes from an allowed or sharing peer; an outgoing one needs an allowed or sharing
			// peer.
			if (command == "broker-status") {
				FileTransfers files = snapshot.files;
				if (files != null) files = new FileTransfers {
					incoming = desktopAvailable && files.incoming != null && (string.IsNullOrEmpty(files.incoming.clipboardId) || config.Allows(files.incoming.peerId) ||
						(Allows(snapshot.sharing) && snapshot.sharing.peerId == files.incoming.peerId)) ? files.incoming : null,
					outgoing = desktopAvailable && files.outgoing != null && (config.Allows(files.outgoing.peerId) ||
						(Allows(snapshot.sharing) && snapshot.sharing.peerId == files.outgoing.peerId)) ? files.outgoing : null
				};
				return new Snapshot { state = desktopAvailable ? "Running" : "Desktop unavailable",
					pending = desktopAvailable ? snapshot.pending : null, sharing = desktopAvailable && Allows(snapshot.sharing) ? snapshot.sharing : null,
					clipboard = approved ? snapshot.clipboard : null, files = files };
			}
			// Every command except broker-status needs the normal desktop.
			if (!desktopAvailable) throw new IOException("Clipboard and files are unavailable at Windows sign-in or administrator prompts.");
			if (command == "broker-stop" || command == "broker-revoke") {
				string id = BrokerWire.Field(request, "id");
				if (snapshot.sharing == null || snapshot.sharing.id != id) throw new IOException("The sharing session has ended.");
				if (command == "broker-stop") { localGrant = null; return await engine.Call<object>(new { command = "screen-stop" }); }
			LocalGrant current = localGrant;
			// Revoking keeps screen access but drops control by swapping in a copy with control
			// false.
			if (current != null) localGrant = new LocalGrant { id = current.id, peer = current.peer, display = current.display, control = false };
			return await engine.Call<object>(new { command = "control-revoke", id = id, reason = "Control stopped on the shared PC." });
			}
			if (command == "broker-approve" || command == "broker-deny") {
				string id = BrokerWire.Field(request, "id");
				if (snapshot.pending == null || snapshot.pending.id != id) throw new IOException("The request has ended.");
				if (command == "broker-deny") return await engine.Call<object>(new { command = "screen-deny", id = id });
				// Quick requests get control and the whole display. Otherwise the display is "*"
				// only if the helper asked for it, else null.
				LocalGrant grant = new LocalGrant { id = id, peer = snapshot.pending.peerId, control = snapshot.pending.quick,
					display = snapshot.pending.quick || BrokerWire.Field(request, "display") == "*" ? "*" : null };
				localGrant = grant;
				// If the engine call fails, the grant is withdrawn so no access outlives a failed
				// approval.
				try {
					return await engine.Call<object>(new { command = grant.control ? "screen-approve-control" : "screen-approve", id = id, sessionHours = BrokerHours(request) });
				} catch { localGrant = null; throw; }
			}
			if (command == "broker-control") {
				string id = BrokerWire.Field(request, "id"), requestId = BrokerWire.Field(request, "requestId");
				// requestId must equal the control request the engine currently has open.
				if (!Allows(snapshot.sharing) || snapshot.sharing.id != id || snapshot.sharing.control == null || snapshot.sharing.control.requested != requestId)
					throw new IOException("The control request has ended.");
				localGrant = new LocalGrant { id = id, peer = snapshot.sharing.peerId, display = "*", control = true };
				return await engine.Call<object>(new { command = "control-approve", id = id, requestId = requestId });
			}
			// Cancel may target the outgoing transfer; accept commands only match the incoming
			// one.
			if (command == "file-accept" || command == "file-auto-accept" || command == "file-cancel") {
				string id = BrokerWire.Field(request, "id"); FileTransfer file = null;
				if (snapshot.files != null) {
					if (snapshot.files.incoming != null && snapshot.files.incoming.id == id) file = snapshot.files.incoming;
					else if (command == "file-cancel" && snapshot.files.outgoing != null && snapshot.files.outgoing.id == id) file = snapshot.files.outgoing;
				}
				// Allowed if it is a receiving transfer without a clipboardId, the peer is
				// allow-listed, or the peer is the approved sharing peer.
				if (file == null || (!(file.direction == "Receiving" && string.IsNullOrEmpty(file.clipboardId)) && !config.Allows(file.peerId) &&
					!(Allows(snapshot.sharing) && snapshot.sharing.peerId == file.peerId))) throw new IOException("File request is not from an approved PC.");
			} else {
				if (!approved) throw new IOException("Clipboard sharing requires active approved control.");
				string epoch = BrokerWire.Field(request, "epoch");
				// An epoch is optional for most commands, but a given one must match the current
				// control epoch.
				if (epoch != null && epoch != snapshot.sharing.control.epoch) throw new IOException("The control session changed.");
				if (command == "broker-input") {
					// Input accepts a missing epoch only when the snapshot's epoch is also null.
					if (epoch != snapshot.sharing.control.epoch) throw new IOException("Invalid clipboard input epoch.");
					string key = BrokerWire.Field(request, "key");
					if (key != "copy" && key != "paste") throw new IOException("Invalid clipboard shortcut.");
					// 67 and 86 are the character codes of 'C' and 'V'.
					input(epoch, key == "copy" ? 67 : 86);
					return true;
				}
				// A file send must target the current sharing peer, as "node:" plus its id.
				if (command == "file-send" && BrokerWire.Field(request, "target") != "node:" + snapshot.sharing.peerId) throw new IOException("Clipboard destination changed.");
				if (command != "file-send" && command != "clipboard-check" && command != "clipboard-begin" && command != "clipboard-finish" && command != "clipboard-offer" &&
					command != "clipboard-text-send" && command != "clipboard-text-result" && command != "clipboard-text-poll" && command != "clipboard-text-ack")
					throw new IOException("Unsupported clipboard operation.");
			}
			// Commands that passed the checks are forwarded to the engine unchanged.
			return await engine.Call<object>(request);
		}

		/// <summary>
		/// Absent or null gives null. Otherwise the value must parse and appear in
		/// AccessRules.Durations; "8" passes only if 8 is listed.
		/// </summary>
		private static int? BrokerHours(Dictionary<string, object> request) {
			object value;
			if (!request.TryGetValue("sessionHours", out value) || value == null) return null;
			int hours;
			if (!int.TryParse(Convert.ToString(value), out hours) || Array.IndexOf(AccessRules.Durations, hours) < 0) throw new IOException("Invalid session length.");
			return hours;
		}

		/// <summary>
		/// Setting stop first keeps the loop from logging. Disposing the pipe breaks a pending
		/// read, and the worker gets up to 12 seconds to finish.
		/// </summary>
		public void Dispose() {
			stop.Set();
			try { if (pipe != null) pipe.Dispose(); } catch { }
			if (worker != null) worker.Wait(12000);
		}
	}
}
