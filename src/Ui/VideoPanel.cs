using System;
using System.Drawing;
using System.Windows.Forms;

namespace EasyCapture.Ui
{
    /// <summary>
    /// The surface the video is drawn on. With ShowVideo the capture's renderer paints and sizes
    /// the picture; otherwise the panel shows a message screen (icon, title, detail).
    /// </summary>
    internal sealed class VideoPanel : Control
    {
        const int WM_NCHITTEST = 0x0084, HTTRANSPARENT = -1;

        bool _showVideo;
        string _title = "", _detail = "";
        Point _dragStart;
        bool _pressed, _dragging;

        public VideoCapture Source;
        public IconKind IconForMessage = IconKind.MonitorPlay;
        /// <summary>Width of the edge band left to the form's hit test for resizing.</summary>
        public int ResizeBorder;
        /// <summary>The form has no border: dragging the panel moves the window.</summary>
        public bool BorderlessHost;

        public VideoPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Background;
            TabStop = true;
        }

        public bool ShowVideo
        {
            get { return _showVideo; }
            set
            {
                if (_showVideo == value) return;
                _showVideo = value;
                Invalidate();
            }
        }

        public void SetMessage(string title, string detail)
        {
            _title = title ?? "";
            _detail = detail ?? "";
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (Source != null) Source.SetVideoSize(ClientSize);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Painted in OnPaint, so the renderer's picture is not erased first.
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            if (_showVideo && Source != null)
            {
                IntPtr hdc = g.GetHdc();
                try { Source.Repaint(Handle, hdc); }
                finally { g.ReleaseHdc(hdc); }
                return;
            }
            using (SolidBrush bg = new SolidBrush(Theme.Background)) g.FillRectangle(bg, ClientRectangle);
            int icon = Theme.S(56), gap = Theme.S(14);
            int textW = Math.Max(Theme.S(100), Math.Min(Width - Theme.S(40), Theme.S(560)));
            Font titleFont = Theme.SectionFont;
            Size titleSize = TextRenderer.MeasureText(g, _title, titleFont, new Size(textW, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            Size detailSize = TextRenderer.MeasureText(g, _detail, Theme.UiFont, new Size(textW, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            int total = icon + gap + titleSize.Height + Theme.S(6) + detailSize.Height;
            int y = Math.Max(Theme.S(8), (Height - total) / 2);
            Icons.Draw(g, IconForMessage, new RectangleF((Width - icon) / 2f, y, icon, icon), Theme.TextSecondary, Theme.Sf(2.2f));
            y += icon + gap;
            var flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter;
            TextRenderer.DrawText(g, _title, titleFont, new Rectangle((Width - textW) / 2, y, textW, titleSize.Height), Theme.Text, flags);
            y += titleSize.Height + Theme.S(6);
            TextRenderer.DrawText(g, _detail, Theme.UiFont, new Rectangle((Width - textW) / 2, y, textW, detailSize.Height), Theme.TextSecondary, flags);
        }

        bool OnEdge(Point p)
        {
            return p.X < ResizeBorder || p.Y < ResizeBorder || p.X >= Width - ResizeBorder || p.Y >= Height - ResizeBorder;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            _pressed = e.Button == MouseButtons.Left && BorderlessHost && !OnEdge(e.Location);
            _dragging = false;
            _dragStart = Cursor.Position;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_pressed || !BorderlessHost) return;
            Point now = Cursor.Position;
            // A few pixels of slack keep a click or double click from moving the window.
            if (!_dragging && Math.Abs(now.X - _dragStart.X) + Math.Abs(now.Y - _dragStart.Y) < Theme.S(4)) return;
            _dragging = true;
            Form f = FindForm();
            if (f != null) f.Location = new Point(f.Left + now.X - _dragStart.X, f.Top + now.Y - _dragStart.Y);
            _dragStart = now;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _pressed = false;
        }

        protected override void OnClick(EventArgs e)
        {
            // The end of a window drag is not a click on the video.
            if (!_dragging) base.OnClick(e);
            _dragging = false;
        }

        protected override void WndProc(ref Message m)
        {
            // The edge band passes the hit test on to the form, whose own hit test resizes it.
            if (m.Msg == WM_NCHITTEST && BorderlessHost)
            {
                long v = m.LParam.ToInt64();
                Point p = PointToClient(new Point((short)(v & 0xFFFF), (short)((v >> 16) & 0xFFFF)));
                if (OnEdge(p)) { m.Result = (IntPtr)HTTRANSPARENT; return; }
            }
            base.WndProc(ref m);
        }
    }
}
