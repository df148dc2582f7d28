using System;
using System.Drawing;
using System.Windows.Forms;

namespace EasyCapture.Ui
{
    /// <summary>Borderless owned window shown over the video without taking the focus.</summary>
    internal abstract class OverlayWindow : Form
    {
        const int WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;

        protected OverlayWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = Theme.UiFont;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
                return cp;
            }
        }

        /// <summary>The mouse is over this window.</summary>
        public bool IsMouseOver { get { return Visible && Bounds.Contains(Cursor.Position); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>The bar over the video's bottom: mute, volume, status, options and fullscreen.</summary>
    internal sealed class ControlBar : OverlayWindow
    {
        public readonly IconButton Mute = new IconButton(IconKind.Speaker);
        public readonly VolumeSlider Volume = new VolumeSlider();
        public readonly Label Percent = new Label();
        public readonly Label Status = new Label();
        public readonly IconButton Settings = new IconButton(IconKind.Gear);
        public readonly IconButton Fullscreen = new IconButton(IconKind.Fullscreen);

        public ControlBar()
        {
            Size = new Size(Theme.S(700), Theme.S(48));
            foreach (Label l in new[] { Percent, Status })
            {
                l.AutoSize = false;
                l.UseMnemonic = false;
                l.TextAlign = ContentAlignment.MiddleLeft;
                l.AutoEllipsis = true;
                l.BackColor = Theme.Panel;
            }
            Percent.ForeColor = Theme.TextSecondary;
            Status.ForeColor = Theme.Text;
            Controls.AddRange(new Control[] { Mute, Volume, Percent, Status, Settings, Fullscreen });
        }

        /// <summary>The mouse is on the bar or the volume is being dragged: keep it shown.</summary>
        public bool IsBusy { get { return Volume.Dragging || IsMouseOver; } }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int pad = Theme.S(6), b = Theme.S(36), y = (Height - b) / 2;
            Mute.Bounds = new Rectangle(pad, y, b, b);
            Volume.Bounds = new Rectangle(Mute.Right + Theme.S(2), (Height - Volume.Height) / 2, Theme.S(110), Volume.Height);
            Percent.Bounds = new Rectangle(Volume.Right + Theme.S(4), y, Theme.S(46), b);
            Fullscreen.Bounds = new Rectangle(Width - pad - b, y, b, b);
            Settings.Bounds = new Rectangle(Fullscreen.Left - Theme.S(4) - b, y, b, b);
            Status.Bounds = new Rectangle(Percent.Right + Theme.S(6), y, Math.Max(0, Settings.Left - Percent.Right - Theme.S(12)), b);
        }
    }

    /// <summary>The statistics lines at the video's top left.</summary>
    internal sealed class StatsOverlay : OverlayWindow
    {
        string[] _lines = new string[0];

        public StatsOverlay()
        {
            BackColor = Theme.Background;
            Size = new Size(Theme.S(220), Theme.S(150));
        }

        public void SetLines(string[] lines)
        {
            _lines = lines ?? new string[0];
            int w = Theme.S(160), lineH = Font.Height + Theme.S(2);
            foreach (string l in _lines) w = Math.Max(w, TextRenderer.MeasureText(l, Font).Width);
            Size want = new Size(w + Theme.S(20), lineH * _lines.Length + Theme.S(16));
            if (Size != want) Size = want;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int y = Theme.S(8), lineH = Font.Height + Theme.S(2);
            for (int i = 0; i < _lines.Length; i++, y += lineH)
                TextRenderer.DrawText(e.Graphics, _lines[i], Font, new Point(Theme.S(10), y),
                    i == 0 ? Theme.Text : Theme.TextSecondary, TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>The floating mode's restore button at the video's top right.</summary>
    internal sealed class FloatingControls : OverlayWindow
    {
        public readonly IconButton Restore = new IconButton(IconKind.Restore);

        public FloatingControls()
        {
            Size = new Size(Theme.S(44), Theme.S(44));
            Restore.Bounds = new Rectangle(Theme.S(4), Theme.S(4), Theme.S(36), Theme.S(36));
            Controls.Add(Restore);
        }
    }
}
