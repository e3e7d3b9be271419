using System;
using System.Drawing;
using System.Windows.Forms;

namespace AldeVel
{
    /// <summary>The night console palette, fonts and the helpers that give standard controls its look.</summary>
    static class AppTheme
    {
        internal static readonly Color Canvas = Color.FromArgb(7, 26, 45), Background = Canvas, WindowBackground = Color.FromArgb(4, 19, 34);
        internal static readonly Color Surface = Color.FromArgb(9, 31, 53), Soft = Color.FromArgb(17, 52, 88), Navy = Color.FromArgb(11, 36, 62);
        internal static readonly Color Ink = Color.FromArgb(232, 241, 250), Text = Ink, Muted = Color.FromArgb(148, 172, 196);
        internal static readonly Color Accent = Color.FromArgb(0, 190, 170), Success = Color.FromArgb(52, 201, 126), Error = Color.FromArgb(240, 96, 96);
        internal static readonly Color Border = Color.FromArgb(44, 78, 110), Disabled = Color.FromArgb(92, 112, 134), Connection = Color.FromArgb(64, 170, 255);
        internal static readonly Color OnNavy = Color.White, OnNavyMuted = Color.FromArgb(160, 184, 208);
        internal static readonly Font Body = new Font("Segoe UI", 10F), Strong = new Font("Segoe UI", 10F, FontStyle.Bold);
        private static Icon icon;

        /// <summary>The application icon (window and tray), drawn from the logo artwork.</summary>
        internal static Icon Icon
        {
            get
            {
                if (icon != null) return icon;
                try
                {
                    using (Bitmap bitmap = new Bitmap(32, 32))
                    {
                        using (Graphics g = Graphics.FromImage(bitmap))
                        {
                            g.Clear(Color.Transparent);
                            IconArtwork.DrawLogo(g, new RectangleF(1, 4, 30, 24), Accent, Ink);
                        }
                        icon = Icon.FromHandle(bitmap.GetHicon());
                    }
                }
                catch (Exception) { icon = SystemIcons.Application; }
                return icon;
            }
        }

        internal static void Apply(Form form)
        {
            form.BackColor = Canvas;
            form.ForeColor = Ink;
            try { form.Icon = Icon; } catch (Exception) { }
        }

        internal static void Button(Button button, bool primary = false, bool danger = false)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.FlatAppearance.BorderColor = danger ? Error : primary ? Accent : Border;
            button.FlatAppearance.BorderSize = 1;
            button.BackColor = danger ? Color.FromArgb(96, 30, 40) : primary ? Color.FromArgb(0, 122, 110) : Soft;
            button.ForeColor = danger ? Color.White : Ink;
            button.Cursor = Cursors.Hand;
            ThemeButton theme = button as ThemeButton;
            if (theme != null) theme.Danger = danger;
        }

        internal static void TextField(TextBox box)
        {
            box.BorderStyle = BorderStyle.FixedSingle;
            box.BackColor = Navy;
            box.ForeColor = Ink;
        }

        internal static void Menu(ToolStrip menu)
        {
            menu.Renderer = new NightMenuRenderer();
            menu.BackColor = Navy;
            menu.ForeColor = Ink;
            menu.Font = Body;
        }
    }
}
