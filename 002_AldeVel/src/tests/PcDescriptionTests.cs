using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace AldeVel {
	// Saved devices (descriptions, removed PCs, save by number, search) and their chat column. Uses no helper or network.
	public static class PcDescriptionTests {
		public static int Run(string output) {
			int n = 0;
			Action<bool, string> check = delegate(bool ok, string name) { if (!ok) throw new Exception(name); n++; };
			string folder = Path.Combine(Path.GetFullPath(output), "pc-descriptions-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			RemoteForm.TestDescriptions(folder, output, check);
			RemoteForm.TestRemovedPcs(folder, check);

			string damaged = Path.Combine(folder, "damaged.json");
			File.WriteAllText(damaged, "{not json");
			PcDescriptionStore store = new PcDescriptionStore(damaged, "PC descriptions");
			check(store.LoadError != null && store.Get("public:" + new string('a', 64)) == "", "A damaged description file is reported instead of showing stale text");

			string id = "public:" + new string('a', 64);
			Directory.CreateDirectory(Path.Combine(folder, "state"));
			File.WriteAllText(Path.Combine(folder, "state", "saved-devices.json"), "[{\"key\":\"" + new string('a', 64) + "\",\"name\":\"anna\"}]");
			new PcDescriptionStore(Path.Combine(folder, "removed-pcs.json"), "removed PC list").Set(id, "removed");
			check(!SavedDeviceBookmark.Contains(folder, id), "A PC removed in the main window is not offered as a saved device");
			SavedDeviceBookmark.Save(folder, new TrustedPc { peerId = id, name = "anna" });
			check(new PcDescriptionStore(Path.Combine(folder, "removed-pcs.json"), "removed PC list").Get(id) == "" && SavedDeviceBookmark.Contains(folder, id), "Saving a removed device brings it back to the list");

			int remembered = 0;
			using (SaveDeviceWindow window = new SaveDeviceWindow("123 456 789 01", delegate { remembered++; return System.Threading.Tasks.Task.FromResult(0); })) {
				window.Show(); window.save.PerformClick(); Application.DoEvents();
				check(remembered == 0 && Field<Label>(window, "status").Text == "Enter all 12 digits of the other PC's number.", "A malformed device number is refused with its own message");
			}

			Snapshot snapshot = new Snapshot { mode = "public", state = "Running", peerId = "fixture-local", peers = new[] {
				new Peer { peerId = "fixture-work", name = "Work PC", online = true },
				new Peer { peerId = "fixture-family", name = "Family PC", online = true } } };
			using (RemoteForm form = new RemoteForm(false, new PcDescriptionStore(null, "PC descriptions"), null)) {
				Field<PcDescriptionStore>(form, "descriptions").Set("fixture-family", "Lounge laptop");
				form.Render(snapshot);
				Field<TextBox>(form, "pcSearch").Text = "lounge";
				ListView peers = Field<ListView>(form, "peers");
				check(peers.Items.Count == 1 && peers.Items[0].Text == "Family PC", "Search narrows the list by description");
				Field<TextBox>(form, "pcSearch").Text = "";

				ChatConversation chat = new ChatConversation { peerId = "fixture-work", name = "Work PC", revision = 2, messages = new[] {
					new ChatMessage { incoming = true, text = "one", at = 1 }, new ChatMessage { incoming = true, text = "two", at = 2 } } };
				snapshot.chats = new[] { chat };
				form.Render(snapshot);
				check(peers.Items[0].SubItems[4].Text == "Chat (2)" && Field<Button>(form, "incomingChatsButton").Text == "Incoming chats (2)", "Unread messages show on the row and on Incoming chats");
				snapshot.chats = new[] { new ChatConversation { peerId = "fixture-work", name = "Work PC", revision = 1, messages = new ChatMessage[0] } };
				form.Render(snapshot);
				check(peers.Items[0].SubItems[4].Text == "Chat (2)", "An older chat revision does not replace a newer one");
				Field<ChatReadState>(form, "chatRead").Read(chat);
				snapshot.chats = new[] { new ChatConversation { peerId = "fixture-family", name = "Family PC", pending = true, revision = 1, received = 1 } };
				form.Render(snapshot);
				check(peers.Items[0].SubItems[4].Text == "Chat" && peers.Items[1].SubItems[4].Text == "Chat (?)" && Field<Button>(form, "incomingChatsButton").Text == "Incoming chats (2)", "Read chats clear their badge; a chat request asks first");
			}

			string delivered = null;
			using (ChatWindow window = new ChatWindow(new ChatConversation { peerId = "fixture-work", name = "Work PC" }, delegate(string text) { delivered = text; return System.Threading.Tasks.Task.FromResult(0); }, false)) {
				Field<TextBox>(window, "message").Text = "  \r\n ";
				Field<Button>(window, "send").PerformClick(); Application.DoEvents();
				check(delivered == null, "An empty chat message is not sent");
			}
			return n;
		}

		static T Field<T>(object owner, string name) {
			return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
		}
	}
}
