using System;
using System.Drawing;
using System.Windows.Forms;

namespace EasyCapture.Ui
{
    /// <summary>The program's name, its version and an OK button.</summary>
    internal sealed class AboutDialog : Form
    {
        readonly string _version;

        public AboutDialog(string version)
        {
            _version = version;
            Text = L.T("about.title");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = Theme.UiFont;
            ClientSize = new Size(Theme.S(400), Theme.S(230));
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);

            Button ok = new Button
            {
                Text = L.T("about.ok"),
                DialogResult = DialogResult.OK,
                FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Accent,
                ForeColor = Color.White,
                Size = new Size(Theme.S(96), Theme.S(32)),
            };
            ok.FlatAppearance.BorderSize = 0;
            ok.Location = new Point(ClientSize.Width - ok.Width - Theme.S(16), ClientSize.Height - ok.Height - Theme.S(14));
            Controls.Add(ok);
            AcceptButton = CancelButton = ok;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Theme.DarkTitleBar(Handle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int x = Theme.S(24), y = Theme.S(22), icon = Theme.S(44);
            Icons.Draw(g, IconKind.MonitorPlay, new RectangleF(x, y, icon, icon), Theme.Accent, Theme.Sf(2f));
            int tx = x + icon + Theme.S(16), tw = ClientSize.Width - tx - Theme.S(20);
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
            TextRenderer.DrawText(g, MainForm.AppName, Theme.SectionFont, new Rectangle(tx, y, tw, Theme.S(40)), Theme.Text, flags);
            TextRenderer.DrawText(g, L.T("about.version", _version), Theme.UiFont, new Rectangle(tx, y + Theme.S(42), tw, Theme.S(22)), Theme.TextSecondary, flags);
            TextRenderer.DrawText(g, L.T("about.description"), Theme.SmallFont, new Rectangle(tx, y + Theme.S(70), tw, Theme.S(70)), Theme.TextSecondary, flags);
        }
    }
}
