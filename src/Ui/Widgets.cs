using System;
using System.Drawing;
using System.Windows.Forms;

namespace EasyCapture.Ui
{
    /// <summary>Flat button with a line icon and an optional text; Active marks a mode that is on.</summary>
    internal sealed class IconButton : ThemedControl
    {
        public IconKind Icon;
        public bool Active;

        public IconButton(IconKind icon, string text = "")
        {
            Icon = icon;
            Text = text;
            Size = new Size(Theme.S(36), Theme.S(36));
            TabStop = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            bool hasText = !string.IsNullOrEmpty(Text);
            // A text button always shows its face; an icon-only button only on hover or when active.
            Color face = Active ? (Hover ? Theme.AccentHover : Theme.Accent)
                       : Hover && Enabled ? Theme.ControlHover
                       : hasText ? Theme.Control : Color.Empty;
            if (!face.IsEmpty) Theme.FillRound(g, face, r, Theme.Sf(6));
            if (Focused) Theme.DrawRound(g, Theme.Accent, r, Theme.Sf(6), 1f);
            Color fg = Enabled ? Theme.Text : Theme.TextDisabled;
            float icon = Math.Min(Theme.Sf(20), Height - Theme.Sf(12));
            float ix = hasText ? Theme.Sf(10) : (Width - icon) / 2f;
            Icons.Draw(g, Icon, new RectangleF(ix, (Height - icon) / 2f, icon, icon), fg, Theme.Sf(1.6f));
            if (hasText)
            {
                int tx = (int)(ix + icon + Theme.Sf(8));
                TextRenderer.DrawText(g, Text, Font, new Rectangle(tx, 0, Width - tx - Theme.S(6), Height), fg,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        }

        protected override bool IsInputKey(Keys k)
        {
            return k == Keys.Space || k == Keys.Return || base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if ((e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) && Enabled) OnClick(EventArgs.Empty);
        }
    }

    /// <summary>Horizontal 0-100 slider: drag, click, wheel or arrow keys.</summary>
    internal sealed class VolumeSlider : ThemedControl
    {
        int _value;
        public event EventHandler ValueChanged;
        /// <summary>True while the knob is being dragged.</summary>
        public bool Dragging { get; private set; }

        public VolumeSlider()
        {
            Height = Theme.S(28);
            TabStop = true;
        }

        public int Value
        {
            get { return _value; }
            set
            {
                value = Math.Max(0, Math.Min(100, value));
                if (_value == value) return;
                _value = value;
                Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        float TrackLeft { get { return Theme.Sf(8); } }
        float TrackWidth { get { return Math.Max(1f, Width - Theme.Sf(16)); } }

        int ValueAt(int x)
        {
            return (int)Math.Round((x - TrackLeft) / TrackWidth * 100);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float cy = Height / 2f, th = Theme.Sf(4);
            float filled = TrackWidth * _value / 100f;
            Theme.FillRound(g, Theme.BorderLight, new RectangleF(TrackLeft, cy - th / 2, TrackWidth, th), th / 2);
            if (filled > 0)
                Theme.FillRound(g, Enabled ? Theme.Accent : Theme.TextDisabled, new RectangleF(TrackLeft, cy - th / 2, filled, th), th / 2);
            float knob = Theme.Sf(Hover || Dragging ? 14 : 12);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (SolidBrush b = new SolidBrush(Enabled ? Color.White : Theme.TextDisabled))
                g.FillEllipse(b, TrackLeft + filled - knob / 2, cy - knob / 2, knob, knob);
            if (Focused) Theme.DrawRound(g, Theme.Accent, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Theme.Sf(4), 1f);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || !Enabled) return;
            Focus();
            Dragging = true;
            Capture = true;
            Value = ValueAt(e.X);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (Dragging) Value = ValueAt(e.X);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!Dragging) return;
            Dragging = false;
            Capture = false;
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (Enabled) Value += e.Delta > 0 ? 5 : -5;
        }

        protected override bool IsInputKey(Keys k)
        {
            return k == Keys.Left || k == Keys.Right || base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!Enabled) return;
            if (e.KeyCode == Keys.Left) Value -= 5;
            else if (e.KeyCode == Keys.Right) Value += 5;
        }
    }
}
