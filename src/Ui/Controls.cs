/*
 * Custom-painted WinForms controls and a line-icon painter, sized and colored through the shared
 * Theme helpers. ToggleSwitch and DarkCombo derive from ThemedControl and use its Hover flag. Each
 * repaints through Invalidate when its state changes, and raises its change event only when the
 * value really differs. DarkCombo's ItemCollection keeps the selected index on the same item as
 * items are inserted or removed, and a fresh ContextMenuStrip popup is built on every opening and
 * disposed after it closes. SectionHeader and ThemeLabel only show text, and Icons.Draw strokes
 * shapes in proportion to a target rectangle.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EasyCapture.Ui
{
    /// Pill toggle switch with an optional secondary description line.
    internal sealed class ToggleSwitch : ThemedControl
    {
        private bool _checked;
        public event EventHandler CheckedChanged;

        /// <summary>
        /// Public field; an empty value selects the single-line layout, and Height is set only in
        /// the constructor, so changing Description later does not resize the control.
        /// </summary>
        public string Description = "";

        public ToggleSwitch(string text, string description = "")
        {
            Text = text;
            Description = description ?? "";
            // The taller 46-unit height leaves room for the description line under the title.
            Height = Theme.S(string.IsNullOrEmpty(Description) ? 32 : 46);
            TabStop = true;
        }

        public bool Checked
        {
            get { return _checked; }
            set
            {
                // Assigning the current value returns here, so no repaint or CheckedChanged
                // follows, and a handler that sets the same value again does not raise the event
                // again.
                if (_checked == value) return;
                _checked = value;
                Invalidate();
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float trackW = Theme.Sf(36), trackH = Theme.Sf(20);
            float trackX = Width - trackW - 1;
            // With no description the track is centered vertically; otherwise it is pinned 4 units
            // from the top to line up with the title row.
            float trackY = string.IsNullOrEmpty(Description) ? (Height - trackH) / 2f : Theme.Sf(4);
            RectangleF track = new RectangleF(trackX, trackY, trackW, trackH);
            // Disabled wins over every other state; after that, checked selects the accent pair
            // and unchecked the neutral pair, each with its own hover shade.
            Color fill = !Enabled ? Theme.Control
                       : _checked ? (Hover ? Theme.AccentHover : Theme.Accent)
                       : (Hover ? Theme.ControlHover : Theme.BorderLight);
            Theme.FillRound(g, fill, track, trackH / 2f);
            // The focus ring is inflated by 1.5 on every side and its radius grows by the same
            // 1.5, so it stays concentric with the track.
            if (Focused) Theme.DrawRound(g, Theme.Text, RectangleF.Inflate(track, 1.5f, 1.5f), trackH / 2f + 1.5f, 1f);

            // The knob is 6 units smaller than the track height, leaving a 3-unit inset; if Sf
            // returned its argument unchanged, the knob would be 14 wide and sit at trackX+3 when
            // off or trackX+36-14-3 = trackX+19 when on.
            float knob = trackH - Theme.Sf(6);
            float knobX = _checked ? trackX + trackW - knob - Theme.Sf(3) : trackX + Theme.Sf(3);
            using (SolidBrush kb = new SolidBrush(Enabled ? Color.White : Theme.TextDisabled))
                g.FillEllipse(kb, knobX, trackY + Theme.Sf(3), knob, knob);

            // Text is clipped 10 units before the track, so long titles end in an ellipsis instead
            // of running under the switch.
            int tx = (int)(trackX - Theme.S(10));
            Color textColor = Enabled ? Theme.Text : Theme.TextDisabled;
            if (string.IsNullOrEmpty(Description))
            {
                TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 0, tx, Height), textColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
            else
            {
                // The title takes a 20-unit band starting 1 unit above the track top; the
                // description starts 2 units inside that band and word-wraps in the remaining
                // height.
                int titleBand = Theme.S(20);
                TextRenderer.DrawText(g, Text, Font, new Rectangle(0, (int)trackY - Theme.S(1), tx, titleBand),
                    textColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, Description, Theme.SmallFont, new Rectangle(0, (int)trackY + titleBand - Theme.S(2), tx,
                    Height - titleBand),
                    Theme.TextSecondary, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }
        }

        protected override void OnClick(EventArgs e)
        {
            // base.OnClick runs first, so Click handlers see the old state before the toggle.
            base.OnClick(e);
            if (Enabled) Checked = !Checked;
        }
        protected override bool IsInputKey(Keys k)
        {
            // Claiming Space as an input key makes sure OnKeyDown receives it for keyboard
            // toggling.
            return k == Keys.Space || base.IsInputKey(k);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Space && Enabled) Checked = !Checked;
        }
    }

    /// <summary>
    /// Flat combo box: the native one renders 3D chrome on dark backgrounds and a wide
    /// dropdown-list rarely fits its popup. This one draws a themed button, and its dropdown is a
    /// themed list at least as wide as the control, so
    /// long entries like "3840 × 2160 (16:9)" show in full.
    /// </summary>
    internal sealed class DarkCombo : ThemedControl
    {
        /// <summary>
        /// -1 means no selection, in which case the Placeholder is painted in the secondary color.
        /// </summary>
        private int _index = -1;
        public string Placeholder = "";
        /// <summary>
        /// The collection writes _index directly, so inserts, removals and Clear shift or reset the
        /// selection without raising SelectedIndexChanged.
        /// </summary>
        public readonly ItemCollection Items;
        public event EventHandler SelectedIndexChanged;
        /// <summary>
        /// The popup currently or last shown; it is replaced on each opening and set back to null
        /// once its deferred disposal runs.
        /// </summary>
        private ContextMenuStrip _drop;

        public DarkCombo()
        {
            Items = new ItemCollection(this);
            Height = Theme.S(34);
            TabStop = true;
        }

        public int SelectedIndex
        {
            get { return _index; }
            set
            {
                // Out-of-range values become -1 instead of throwing: setting 5 with three items
                // clears the selection and raises the event if something was selected.
                if (value < -1 || value >= Items.Count) value = -1;
                if (_index == value) return;
                _index = value;
                Invalidate();
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public object SelectedItem
        {
            get { return _index < 0 || _index >= Items.Count ? null : Items[_index]; }
            // IndexOf matches by Equals and returns the first match, or -1 for an unknown item,
            // which clears the selection.
            set { SelectedIndex = value == null ? -1 : Items.IndexOf(value); }
        }

        /// <summary>
        /// BeginUpdate does nothing, since every item change already invalidates; EndUpdate only
        /// requests one more repaint.
        /// </summary>
        public void BeginUpdate() { }
        public void EndUpdate() { Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel offset puts the 1-pixel border on whole pixels, so it is not blurred
            // by anti-aliasing.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            // While the popup is visible the box keeps its hover fill and accent border, even
            // after the mouse leaves.
            bool open = _drop != null && _drop.Visible;
            Theme.FillRound(g, Enabled && (Hover || open) ? Theme.ControlHover : Theme.Control, r, Theme.Sf(6));
            Theme.DrawRound(g, (Focused || open) ? Theme.Accent : Theme.Border, r, Theme.Sf(6), 1f);

            object item = SelectedItem;
            string text = item != null ? item.ToString() : Placeholder;
            Color color = !Enabled ? Theme.TextDisabled : (item != null ? Theme.Text : Theme.TextSecondary);
            int pad = Theme.S(10), arrowW = Theme.S(22);
            // The text box stops before the 22-unit arrow zone plus a 4-unit gap.
            TextRenderer.DrawText(g, text, Font, new Rectangle(pad, 0, Width - pad - arrowW - Theme.S(4), Height),
                color, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            // A chevron centered 19 units from the right edge; s is half its width and sets its
            // height.
            float ax = Width - Theme.Sf(19), ay = Height / 2f, s = Theme.Sf(4.5f);
            using (Pen arrow = new Pen(Enabled ? Theme.TextSecondary : Theme.TextDisabled, Theme.Sf(1.6f))
            { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLines(arrow, new[] { new PointF(ax - s, ay - s / 2), new PointF(ax, ay + s / 2), new PointF(ax + s, ay - s / 2) });
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus is taken before opening, so the accent border and arrow-key handling apply
            // once the popup closes.
            if (e.Button == MouseButtons.Left && Enabled) { Focus(); ShowDropDown(); }
        }

        private void ShowDropDown()
        {
            if (Items.Count == 0) return;
            // Any earlier popup that has not yet been freed is disposed before a new one replaces
            // it.
            _drop?.Dispose();

            ContextMenuStrip menu = new ContextMenuStrip
            {
                Renderer = Theme.Renderer,
                ShowImageMargin = false,
                ShowCheckMargin = false,
                Font = Font,
                MaximumSize = new Size(Math.Max(Width, Theme.S(420)), Screen.FromControl(this).WorkingArea.Height * 2 / 3),
            };
            for (int i = 0; i < Items.Count; i++)
            {
                // A per-iteration copy is needed because the for-loop variable is shared: every
                // handler would otherwise read Items.Count, which the setter turns into -1.
                int idx = i;
                ToolStripMenuItem mi = new ToolStripMenuItem(Items[i]?.ToString() ?? "")
                {
                    Checked = i == _index,
                    Padding = new Padding(Theme.S(4)),
                };
                // Selection goes through the setter, so picking the already selected entry raises
                // nothing.
                mi.Click += (s, ev) => { SelectedIndex = idx; };
                menu.Items.Add(mi);
            }
            menu.MinimumSize = new Size(Width, 0);
            menu.Closed += (s, ev) =>
            {
                Invalidate();
                // Free the popup after its own click/close processing returns - disposing it
                // re-entrantly here can freeze the app.
                ContextMenuStrip m = (ContextMenuStrip)s;
                // The popup is disposed on a later message; the reference check keeps _drop set
                // when a newer popup has already replaced this one.
                BeginInvoke((Action)(() => { m.Dispose(); if (ReferenceEquals(_drop, m)) _drop = null; }));
            };
            _drop = menu;
            // The popup opens 2 units below the control's bottom edge, aligned to its left edge.
            menu.Show(this, new Point(0, Height + Theme.S(2)));
            Invalidate();
        }

        protected override bool IsInputKey(Keys k)
        {
            // Up and Down are claimed as input keys so they reach OnKeyDown instead of moving
            // focus.
            return k == Keys.Up || k == Keys.Down || base.IsInputKey(k);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!Enabled || Items.Count == 0) return;
            // Alt+Down, F4, Enter and Space open the list; plain Down and Up step and clamp, so
            // Down from -1 selects 0, Up from -1 also gives Max(0, -2) = 0, and Down on the last
            // item does nothing.
            if ((e.KeyCode == Keys.Down && e.Alt) || e.KeyCode == Keys.F4 || e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
                ShowDropDown();
            else if (e.KeyCode == Keys.Down) SelectedIndex = Math.Min(Items.Count - 1, _index + 1);
            else if (e.KeyCode == Keys.Up) SelectedIndex = Math.Max(0, _index - 1);
        }

        protected override void Dispose(bool disposing)
        {
            // The popup belongs to this control, so it is released together with it.
            if (disposing) _drop?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Collection hooks that repaint the owner and keep its index pointing at the same item.
        /// </summary>
        internal sealed class ItemCollection : Collection<object>
        {
            private readonly DarkCombo _owner;
            public ItemCollection(DarkCombo owner) { _owner = owner; }
            protected override void ClearItems()
            {
                base.ClearItems();
                // Clearing always drops the selection, with no SelectedIndexChanged.
                _owner._index = -1;
                _owner.Invalidate();
            }
            protected override void InsertItem(int i, object item)
            {
                base.InsertItem(i, item);
                // Inserting at or before the selection shifts it: with index 2 selected, inserting
                // at 0 moves it to 3, the same item; with no selection, i >= 0 never passes the
                // test.
                if (i <= _owner._index) _owner._index++;
                _owner.Invalidate();
            }
            protected override void RemoveItem(int i)
            {
                base.RemoveItem(i);
                // Removing the selected item clears the selection; removing an earlier one moves
                // the index down by one so it keeps the same item.
                if (i == _owner._index) _owner._index = -1;
                else if (i < _owner._index) _owner._index--;
                _owner.Invalidate();
            }
            protected override void SetItem(int i, object item)
            {
                // Replacing an item keeps the index, so the selected item can change here without
                // any event.
                base.SetItem(i, item);
                _owner.Invalidate();
            }
        }
    }

    /// Settings section heading with a left accent bar.
    internal sealed class SectionHeader : Control
    {
        public SectionHeader(string text)
        {
            Text = text;
            Font = Theme.SectionFont;
            Height = Theme.S(30);
            // User painting with double buffering, plus a full redraw on resize, so the centered
            // bar and text are drawn again at every size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush bg = new SolidBrush(Theme.Panel)) g.FillRectangle(bg, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float barW = Theme.Sf(3), barH = Theme.Sf(14);
            // A 3-by-14 accent bar, vertically centered on the left edge; the text starts 10 units
            // in, past the bar.
            Theme.FillRound(g, Theme.Accent, new RectangleF(0, (Height - barH) / 2, barW, barH), Theme.Sf(1.5f));
            TextRenderer.DrawText(g, Text, Font, new Rectangle(Theme.S(10), 0, Width - Theme.S(10), Height), Theme.Text,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    /// Plain themed label with optional secondary styling.
    internal sealed class ThemeLabel : Label
    {
        public ThemeLabel(string text, bool secondary = true)
        {
            Text = text;
            // With AutoSize off, the height below stays fixed and text sits at the bottom-left of
            // that box.
            AutoSize = false;
            ForeColor = secondary ? Theme.TextSecondary : Theme.Text;
            BackColor = Color.Transparent;
            Font = secondary ? Theme.SmallFont : Theme.UiFont;
            Height = Theme.S(secondary ? 20 : 22);
            TextAlign = ContentAlignment.BottomLeft;
            // With mnemonics off, an ampersand in the text is shown literally instead of
            // underlining the next letter.
            UseMnemonic = false;
        }
    }

    internal static class Icons
    {
        /// <summary>Draws a simple line icon centered in r.</summary>
        public static void Draw(Graphics g, IconKind kind, RectangleF r, Color color, float stroke)
        {
            // The caller's smoothing mode is saved here and restored at the end, so drawing an
            // icon leaves the Graphics as it was.
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = new Pen(color, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (SolidBrush b = new SolidBrush(color))
            {
                // Most proportions come from w and h separately, but gear radii and several circle
                // diameters use w alone, so those shapes stay round in a non-square r.
                float x = r.X, y = r.Y, w = r.Width, h = r.Height;
                float cx = x + w / 2, cy = y + h / 2;
                switch (kind)
                {
                    case IconKind.Gear:
                        {
                            float outer = w * 0.46f, inner = w * 0.32f;
                            PointF[] pts = new PointF[32];
                            for (int i = 0; i < 32; i++)
                            {
                                // In each group of four points, two lie on the outer radius and
                                // two just outside the inner one, giving 8 teeth; the -π/32 shift
                                // centers the first tooth on angle 0, pointing right.
                                double a = (i / 32.0) * Math.PI * 2 - Math.PI / 32;
                                float rad = (i % 4 == 0 || i % 4 == 1) ? outer : inner + w * 0.04f;
                                pts[i] = new PointF(cx + (float)Math.Cos(a) * rad, cy + (float)Math.Sin(a) * rad);
                            }
                            g.DrawPolygon(p, pts);
                            g.DrawEllipse(p, cx - w * 0.13f, cy - w * 0.13f, w * 0.26f, w * 0.26f);
                        }
                        break;
                    case IconKind.Fullscreen:
                        {
                            // Four corner brackets, each arm 30% of the width long and inset 8%
                            // from the edges.
                            float len = w * 0.30f, off = w * 0.08f;
                            g.DrawLines(p, new[] { new PointF(x + off, y + off + len), new PointF(x + off, y + off), new PointF(x + off + len, y + off) });
                            g.DrawLines(p, new[] { new PointF(x + w - off - len, y + off), new PointF(x + w - off, y + off), new PointF(x + w - off, y + off + len) });
                            g.DrawLines(p, new[] { new PointF(x + w - off, y + h - off - len), new PointF(x + w - off, y + h - off), new PointF(x + w - off - len, y + h - off) });
                            g.DrawLines(p, new[] { new PointF(x + off + len, y + h - off), new PointF(x + off, y + h - off), new PointF(x + off, y + h - off - len) });
                        }
                        break;
                    case IconKind.Floating:
                        {
                            float off = w * 0.08f;
                            g.DrawRectangle(p, x + off, y + h * 0.16f, w - 2 * off, h * 0.62f);
                            // A filled block in the lower right of the frame stands for the
                            // floating window.
                            g.FillRectangle(b, x + w * 0.5f, y + h * 0.48f, w * 0.34f, h * 0.22f);
                        }
                        break;
                    case IconKind.Restore:
                        g.DrawRectangle(p, x + w * 0.30f, y + h * 0.14f, w * 0.56f, h * 0.50f);
                        // The front window is filled with Theme.Panel so it hides the back
                        // window's lines where they overlap; this relies on the icon being drawn
                        // over a panel-colored background.
                        using (SolidBrush fill = new SolidBrush(Theme.Panel)) g.FillRectangle(fill, x + w * 0.14f, y + h * 0.36f, w * 0.56f, h * 0.50f);
                        g.DrawRectangle(p, x + w * 0.14f, y + h * 0.36f, w * 0.56f, h * 0.50f);
                        break;
                    case IconKind.Info:
                        g.DrawEllipse(p, x + w * 0.08f, y + h * 0.08f, w * 0.84f, h * 0.84f);
                        g.DrawLine(p, cx, cy - h * 0.02f, cx, cy + h * 0.22f);
                        // The dot sits above the stem; its width is also used as its height, so it
                        // stays circular.
                        g.FillEllipse(b, cx - w * 0.055f, cy - h * 0.25f, w * 0.11f, w * 0.11f);
                        break;
                    case IconKind.Borderless:
                        {
                            float off = w * 0.10f;
                            g.DrawRectangle(p, x + off, y + h * 0.2f, w - 2 * off, h * 0.6f);
                            // The inner filled block is inset 12% of the width on each side within
                            // the outline.
                            g.FillRectangle(b, x + off + w * 0.12f, y + h * 0.32f, w - 2 * off - w * 0.24f, h * 0.36f);
                        }
                        break;
                    case IconKind.Speaker:
                    case IconKind.SpeakerMute:
                        {
                            PointF[] cone = {
                                new PointF(x + w*0.08f, cy - h*0.14f), new PointF(x + w*0.26f, cy - h*0.14f),
                                new PointF(x + w*0.48f, cy - h*0.34f), new PointF(x + w*0.48f, cy + h*0.34f),
                                new PointF(x + w*0.26f, cy + h*0.14f), new PointF(x + w*0.08f, cy + h*0.14f)
                            };
                            // The six-point polygon gives a box plus a flared cone; Speaker then
                            // adds two arcs spanning -55 to +55 degrees, and SpeakerMute adds a
                            // cross instead.
                            g.FillPolygon(b, cone);
                            if (kind == IconKind.Speaker)
                            {
                                g.DrawArc(p, x + w * 0.42f, cy - h * 0.18f, w * 0.24f, h * 0.36f, -55, 110);
                                g.DrawArc(p, x + w * 0.42f, cy - h * 0.34f, w * 0.44f, h * 0.68f, -55, 110);
                            }
                            else
                            {
                                g.DrawLine(p, x + w * 0.62f, cy - h * 0.16f, x + w * 0.92f, cy + h * 0.16f);
                                g.DrawLine(p, x + w * 0.92f, cy - h * 0.16f, x + w * 0.62f, cy + h * 0.16f);
                            }
                        }
                        break;
                    case IconKind.Close:
                        {
                            float off = w * 0.22f;
                            g.DrawLine(p, x + off, y + off, x + w - off, y + h - off);
                            g.DrawLine(p, x + w - off, y + off, x + off, y + h - off);
                        }
                        break;
                    case IconKind.Camera:
                        // Camera body as a rounded rectangle, then a raised top bump and a round
                        // lens.
                        using (GraphicsPath cam = Theme.RoundRect(new RectangleF(x + w * 0.06f, y + h * 0.28f, w * 0.88f, h * 0.60f), w * 0.10f))
                            g.DrawPath(p, cam);
                        g.DrawLines(p, new[]
                        {
                            new PointF(x + w*0.32f, y + h*0.28f), new PointF(x + w*0.40f, y + h*0.14f),
                            new PointF(x + w*0.60f, y + h*0.14f), new PointF(x + w*0.68f, y + h*0.28f)
                        });
                        g.DrawEllipse(p, cx - w * 0.16f, y + h * 0.42f, w * 0.32f, w * 0.32f);
                        break;
                    case IconKind.Folder:
                        {
                            PointF[] pts = {
                                new PointF(x + w*0.06f, y + h*0.20f), new PointF(x + w*0.38f, y + h*0.20f),
                                new PointF(x + w*0.48f, y + h*0.32f), new PointF(x + w*0.94f, y + h*0.32f),
                                new PointF(x + w*0.94f, y + h*0.82f), new PointF(x + w*0.06f, y + h*0.82f)
                            };
                            g.DrawPolygon(p, pts);
                        }
                        break;
                    case IconKind.MonitorPlay:
                        // Screen outline, a stand post and a base line, then a play triangle
                        // inside the screen.
                        using (GraphicsPath scr = Theme.RoundRect(new RectangleF(x + w * 0.04f, y + h * 0.08f, w * 0.92f, h * 0.64f), w * 0.08f))
                            g.DrawPath(p, scr);
                        g.DrawLine(p, cx, y + h * 0.72f, cx, y + h * 0.86f);
                        g.DrawLine(p, cx - w * 0.2f, y + h * 0.88f, cx + w * 0.2f, y + h * 0.88f);
                        {
                            float q = w * 0.13f, qy = y + h * 0.40f;
                            // The triangle's left side is 0.7q left of center and its tip is q to
                            // the right, so it looks centered on the screen.
                            PointF[] tri = { new PointF(cx - q * 0.7f, qy - q), new PointF(cx - q * 0.7f, qy + q), new PointF(cx + q, qy) };
                            g.DrawPolygon(p, tri);
                        }
                        break;
                }
            }
            g.SmoothingMode = old;
        }
    }
}
