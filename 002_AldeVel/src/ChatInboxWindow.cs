/*
 * Shows incoming chat conversations in a list where the user can open or decline the selected one,
 * and renders a single conversation as a scrolling column of message bubbles. ChatInboxWindow
 * passes the selected row's peer id to async callbacks supplied by the caller, and Render rebuilds
 * it from fresh data. ChatTranscript replaces its ChatBubble controls on each Render and keeps a
 * plain-text copy for the clipboard. It then hands each bubble the usable width through Arrange so
 * the bubble can size itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel {
	public sealed class ChatInboxWindow : Form {
		readonly SmoothListView list;
		readonly Button open=new ThemeButton{Text="Open / allow chat"}, decline=new ThemeButton{Text="Decline chat"};
		readonly Label status, summary;
		/// <summary>
		/// True while a show or reject callback is awaited; it blocks a second run and keeps both
		/// buttons disabled.
		/// </summary>
		bool busy;

		/// <summary>
		/// Both callbacks receive the selected row's Tag, which is the peer id string that Render
		/// stores.
		/// </summary>
		public ChatInboxWindow(Func<string,Task> show, Func<string,Task> reject) {
			DialogDesign.Prepare(this, "Incoming chats", new Size(820,550), new Size(620,430));
			var root=DialogDesign.Stack(94,40,0,54,52);
			root.Padding=new Padding(24);
			Controls.Add(root);
			root.Controls.Add(DialogDesign.Header("Incoming chats","Open a conversation when you are ready. Chat does not grant screen access."));
			summary=new Label{Dock=DockStyle.Fill,ForeColor=AppTheme.Accent,TextAlign=ContentAlignment.MiddleLeft};
			root.Controls.Add(summary);
			var card=DialogDesign.Card(8);
			list=new SmoothListView{View=View.Details,FullRowSelect=true,MultiSelect=false,HideSelection=false,Dock=DockStyle.Fill};
			list.Columns.Add("PC", 290);
			list.Columns.Add("PC number", 205);
			list.Columns.Add("Chat", 220);
			DialogDesign.List(list, 54);
			card.Controls.Add(list);
			root.Controls.Add(card);
			status=new Label{Dock=DockStyle.Fill,ForeColor=AppTheme.Muted,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true};
			root.Controls.Add(status);
			DialogDesign.Button(open, true, false);
			DialogDesign.Button(decline, false, true);
			root.Controls.Add(DialogDesign.Actions(decline, open, 150, 220));
			open.Click+=async delegate { await Run(show); };
			decline.Click+=async delegate { await Run(reject); };
			list.SelectedIndexChanged+=delegate { UpdateSelection(); };
			// Runs once here so both buttons start disabled and the prompt shows before any rows
			// exist.
			UpdateSelection();
		}
		void UpdateSelection() {
			bool selected=list.SelectedItems.Count==1;
			open.Enabled=decline.Enabled=selected && !busy;
			if(!selected) status.Text="Select a device to open or decline its chat.";
			else {
				var item=list.SelectedItems[0];
				// Tests the third column's text, so it must match the label Render writes for
				// pending conversations.
				status.Text=item.SubItems[2].Text=="Approval requested" ? item.Text+" is asking to start a chat." : "Open the conversation with "+item.Text+".";
			}
		}
		async Task Run(Func<string,Task> action) {
			// The click handlers are async delegates, so a second click can arrive while one call
			// is still awaited; this guard drops it.
			if(busy || list.SelectedItems.Count!=1) return;
			busy=true; open.Enabled=decline.Enabled=false;
			// On success the status is cleared; a thrown exception is shown as its message instead
			// of escaping the handler.
			try { await action((string)list.SelectedItems[0].Tag); status.Text=""; }
			catch(Exception error) { status.Text=error.Message; }
			finally { busy=false; open.Enabled=decline.Enabled=list.SelectedItems.Count==1; }
		}
		public void Render(IEnumerable<ChatConversation> items, ChatReadState read) {
			// Remembers the selected peer id so the same conversation can be reselected after the
			// list is cleared.
			string keep=list.SelectedItems.Count==1 ? (string)list.SelectedItems[0].Tag : null;
			int pending=0; ulong unread=0;
			list.BeginUpdate();
			try {
				list.Items.Clear();
				foreach(var conversation in items) {
					if(conversation.pending) pending++;
					unread+=read.Unread(conversation.peerId);
					// Third-column precedence is pending, then declined, then the unread count.
					// For example, a declined conversation with 3 unread shows "Declined", and a
					// conversation that is neither pending nor declined with 3 unread shows "3
					// unread".
					var item=new ListViewItem(new[]{ conversation.name, DeviceNumbers.For(conversation.peerId), conversation.pending ? "Approval requested" : conversation.declined ? "Declined" : read.Unread(conversation.peerId)>0 ? read.Unread(conversation.peerId)+" unread" : "Read" }){Tag=conversation.peerId};
					// Without this, the list view ignores the per-subitem ForeColor set below.
					item.UseItemStyleForSubItems=false;
					// The colour is amber when pending, the accent colour when the unread count is
					// above zero, and muted otherwise.
					item.SubItems[2].ForeColor=conversation.pending ? Color.FromArgb(244,203,130) : read.Unread(conversation.peerId)>0 ? AppTheme.Accent : AppTheme.Muted;
					list.Items.Add(item);
					// If the remembered peer id is no longer present, no row ends up selected.
					if(conversation.peerId==keep) item.Selected=true;
				}
			} finally { list.EndUpdate(); }
			// For example, pending=1 and unread=0 give "1 request    ·    0 unread messages".
			summary.Text=pending+" request"+(pending==1?"":"s")+"    ·    "+unread+" unread message"+(unread==1?"":"s");
			UpdateSelection();
		}
	}

	internal sealed class ChatTranscript : FlowLayoutPanel {
		readonly List<ChatBubble> bubbles=new List<ChatBubble>();
		readonly Action<string> openLink;
		readonly ContextMenuStrip menu=new ContextMenuStrip();
		/// <summary>
		/// Stops Arrange from running again when its own resizing raises SizeChanged.
		/// </summary>
		bool arranging;
		/// <summary>
		/// Text copied by both "Copy conversation" commands; it is rebuilt on every Render.
		/// </summary>
		string plain="";
		internal ChatTranscript(Action<string> link) {
			openLink=link;
			Dock=DockStyle.Fill;
			FlowDirection=FlowDirection.TopDown;
			WrapContents=false;
			AutoScroll=true;
			BackColor=AppTheme.Surface;
			Padding=new Padding(4);
			Margin=Padding.Empty;
			AccessibleName="Chat messages";
			SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer, true);
			AppTheme.Menu(menu);
			menu.Items.Add("Copy conversation", null, delegate {
				// Clipboard failures are swallowed, and an empty transcript copies nothing.
				try { if(plain.Length>0) Clipboard.SetText(plain); } catch { }
			});
			ContextMenuStrip=menu;
			SizeChanged+=delegate { Arrange(); };
			Disposed+=delegate { menu.Dispose(); };
		}
		internal string PlainText { get { return plain; } }
		internal void Render(ChatConversation chat) {
			SuspendLayout();
			try {
				// Works from a snapshot, because disposing a child also removes it from Controls
				// while it is being enumerated.
				foreach(Control old in new List<Control>(ControlsToList())) old.Dispose();
				Controls.Clear(); bubbles.Clear();
				var all=new System.Text.StringBuilder();
				foreach(var message in chat.messages ?? new ChatMessage[0]) {
					// The heading is the sender name or "You", plus the local HH:mm of the
					// message's Unix-seconds timestamp.
					string who=(message.incoming?chat.name:"You")+" · "+DateTimeOffset.FromUnixTimeSeconds(message.at).LocalDateTime.ToString("HH:mm");
					all.AppendLine(who).AppendLine(message.text).AppendLine();
					// The bubble's copy command reads plain when it is clicked, so it copies the
					// latest rendered transcript.
					var bubble=new ChatBubble(who,message.text,message.incoming,openLink,delegate { try{Clipboard.SetText(plain);}catch{} });
					bubbles.Add(bubble); Controls.Add(bubble);
				}
				plain=all.ToString();
				if(bubbles.Count==0) {
					// A placeholder label is shown when there are no messages; Arrange later
					// widens it because it is the only control.
					var empty=DialogDesign.Label("Chat opened. Closing this window keeps receiving messages. Unread messages appear on the Chat button in Saved devices.",10,false); empty.Dock=DockStyle.None; empty.Size=new Size(Math.Max(100,ClientSize.Width-32),80); Controls.Add(empty);
				}
			} finally { ResumeLayout(); Arrange(); }
			// Scrolls to the last control so the newest message is visible.
			if(Controls.Count>0) ScrollControlIntoView(Controls[Controls.Count-1]);
		}
		IEnumerable<Control> ControlsToList() { foreach(Control control in Controls) yield return control; }
		void Arrange() {
			// Skips re-entrant calls and widths under 80, such as before the first real layout.
			if(arranging || ClientSize.Width<80) return;
			arranging=true; SuspendLayout();
			try {
				// Always subtracts a scrollbar's width so bubbles do not shift when one appears.
				// For example, 500 client width, 8 padding and a 17-pixel scrollbar give 471.
				int width=Math.Max(80, ClientSize.Width-Padding.Horizontal-SystemInformation.VerticalScrollBarWidth-4);
				foreach(var bubble in bubbles) bubble.Arrange(width);
				if(bubbles.Count==0 && Controls.Count>0) Controls[0].Width=width;
			} finally { ResumeLayout(); arranging=false; }
		}
	}

	internal sealed class ChatBubble : Panel {
		readonly Label heading; readonly RichTextBox body; readonly Panel card; readonly bool incoming;
		readonly ContextMenuStrip menu=new ContextMenuStrip();
		internal ChatBubble(string who,string text,bool received,Action<string> openLink,Action copyAll) {
			incoming=received;
			BackColor=AppTheme.Surface;
			Margin=new Padding(0,8,0,12);
			SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
			// The card fill and the text box background share this colour so the text blends into
			// the rounded card; high contrast mode uses system colours.
			var face=SystemInformation.HighContrast ? SystemColors.Window : incoming ? Color.FromArgb(12,43,70) : Color.FromArgb(18,61,96);
			// Only outgoing bubbles get a border drawn around the filled rounded shape.
			card=new Panel{BackColor=AppTheme.Surface}; card.Paint+=delegate(object s,PaintEventArgs e){ e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias; using(var path=IconArtwork.Rounded(new RectangleF(.5f,.5f,card.Width-1,card.Height-1),10)) using(var brush=new SolidBrush(face)) using(var border=new Pen(SystemInformation.HighContrast?SystemColors.WindowText:Color.FromArgb(44,96,132))) {e.Graphics.FillPath(brush,path);if(!incoming)e.Graphics.DrawPath(border,path);} };
			Controls.Add(card);
			heading=new Label{Text=who,ForeColor=incoming?AppTheme.Accent:AppTheme.Muted,Font=AppTheme.Strong,BackColor=AppTheme.Surface,AutoEllipsis=true};
			Controls.Add(heading);
			body=new RichTextBox{Text=text,ReadOnly=true,DetectUrls=true,BorderStyle=BorderStyle.None,BackColor=face,ForeColor=AppTheme.Ink,Font=AppTheme.Body,WordWrap=true,ScrollBars=RichTextBoxScrollBars.None,AccessibleName=who};
			body.LinkClicked+=delegate(object s,LinkClickedEventArgs e){ openLink(e.LinkText); };
			card.Controls.Add(body);
			AppTheme.Menu(menu); var selected=menu.Items.Add("Copy selected text",null,delegate{body.Copy();}); menu.Items.Add("Select message",null,delegate{body.Focus();body.SelectAll();}); menu.Items.Add("Copy conversation",null,delegate{copyAll();});
			// "Copy selected text" is enabled only if some text is selected when the menu opens.
			menu.Opening+=delegate(object s,System.ComponentModel.CancelEventArgs e){selected.Enabled=body.SelectionLength>0;};
			body.ContextMenuStrip=menu;
			Disposed+=delegate{menu.Dispose();};
		}
		internal void Arrange(int width) {
			// A bubble takes 82% of the width, with a minimum of 70. For width 471 this gives 386;
			// an outgoing bubble then starts at left 85 and its text is 358 wide.
			Width=width; int maxBubble=Math.Max(70,(int)(width*.82));
			int left=incoming?0:width-maxBubble;
			int textWidth=maxBubble-28;
			// Measures the wrapped text height at the body's width and adds 12. The card adds 22
			// more with a floor of 52, and the body has a floor of 30.
			int needed=TextRenderer.MeasureText(body.Text,body.Font,new Size(Math.Max(20,textWidth),32767),TextFormatFlags.NoPrefix|TextFormatFlags.TextBoxControl|TextFormatFlags.WordBreak).Height+12;
			heading.SetBounds(left,0,maxBubble,26);
			heading.TextAlign=incoming?ContentAlignment.MiddleLeft:ContentAlignment.MiddleRight;
			card.SetBounds(left,30,maxBubble,Math.Max(52,needed+22));
			body.SetBounds(14,11,textWidth,Math.Max(30,needed));
			// Ends the panel 6 pixels below the card, which together with Margin spaces bubbles in
			// the flow.
			Height=card.Bottom+6;
		}
	}
}
