using System;
using System.Drawing;
using System.Windows.Forms;

namespace AldeVel
{
    // Host-side prompt: allow or decline a screen-view request and choose the display to share.
    public sealed class ConsentWindow : Form
    {
        public readonly Button AcceptView = new ThemeButton(), DeclineView = new ThemeButton();
        readonly ComboBox displays = new ThemeComboBox();
        readonly Screen[] screens = Screen.AllScreens;
        bool decided;

        public Rectangle PrimaryBounds { get { return Screen.PrimaryScreen.Bounds; } }

        public ConsentWindow(ScreenInfo offer, Action<Rectangle> accept, Action decline)
        {
            AppTheme.Apply(this);
            Text = "AldeVel - Allow screen viewing?"; ClientSize = new Size(560, 300); Font = new Font("Segoe UI", 10F); BackColor = AppTheme.Surface;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; TopMost = true; StartPosition = FormStartPosition.CenterScreen;
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 5 };
            foreach (int height in new[] { 44, 52, 40, 50, 46 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            Controls.Add(root);
            root.Controls.Add(new Label { Text = offer.peer + " wants to view your screen", Dock = DockStyle.Fill, Font = new Font(Font, FontStyle.Bold) }, 0, 0);
            root.Controls.Add(new Label { Text = "They can see the chosen screen but not control it.\r\nDevice number: " + DeviceNumbers.For(offer.peerId), Dock = DockStyle.Fill }, 0, 1);
            displays.DropDownStyle = ComboBoxStyle.DropDownList; displays.Dock = DockStyle.Fill;
            for (int i = 0; i < screens.Length; i++)
            {
                displays.Items.Add("Display " + (i + 1) + (screens[i].Primary ? " (primary)" : "") + " - " + screens[i].Bounds.Width + " x " + screens[i].Bounds.Height);
                if (screens[i].Primary) displays.SelectedIndex = i;
            }
            if (displays.SelectedIndex < 0 && screens.Length > 0) displays.SelectedIndex = 0;
            root.Controls.Add(displays, 0, 2);
            root.Controls.Add(new Label { Text = "You can stop sharing at any time.", Dock = DockStyle.Fill, ForeColor = AppTheme.Muted }, 0, 3);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            AcceptView.Text = "Allow viewing"; AcceptView.Size = new Size(160, 36); DeclineView.Text = "Decline"; DeclineView.Size = new Size(110, 36);
            buttons.Controls.Add(AcceptView); buttons.Controls.Add(DeclineView); root.Controls.Add(buttons, 0, 4);
            AcceptButton = DeclineView; CancelButton = DeclineView;
            AcceptView.Click += delegate
            {
                if (displays.SelectedIndex < 0) return;
                decided = true; Close(); accept(screens[displays.SelectedIndex].Bounds);
            };
            DeclineView.Click += delegate { Close(); };
            FormClosed += delegate { if (!decided) { decided = true; decline(); } };
        }

        // Closes the prompt without answering (the request ended or was answered elsewhere).
        public void Dismiss() { decided = true; Close(); }
    }
}
