using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EasyCapture.Ui
{
    /// <summary>The side panel with every option, grouped in sections.</summary>
    internal sealed class OptionsPanel : Panel
    {
        public readonly DarkCombo Video = new DarkCombo();
        public readonly DarkCombo AudioInput = new DarkCombo();
        public readonly DarkCombo AudioOutput = new DarkCombo();
        public readonly DarkCombo Resolution = new DarkCombo();
        public readonly DarkCombo Fps = new DarkCombo();
        public readonly DarkCombo Language = new DarkCombo();
        public readonly ToggleSwitch AutoQuality = new ToggleSwitch("", " ");
        public readonly ToggleSwitch LowLatency = new ToggleSwitch("", " ");
        public readonly ToggleSwitch TopMostToggle = new ToggleSwitch("");
        public readonly ToggleSwitch AutoStart = new ToggleSwitch("", " ");
        public readonly ToggleSwitch AutoReconnect = new ToggleSwitch("", " ");
        public readonly ToggleSwitch ShowStats = new ToggleSwitch("");
        public readonly IconButton Close = new IconButton(IconKind.Close);
        public readonly IconButton Mute = new IconButton(IconKind.Speaker);
        public readonly IconButton Screenshot = new IconButton(IconKind.Camera, " ");
        public readonly IconButton OpenFolder = new IconButton(IconKind.Folder, " ");
        public readonly IconButton Borderless = new IconButton(IconKind.Borderless, " ");
        public readonly IconButton Floating = new IconButton(IconKind.Floating, " ");
        public readonly IconButton About = new IconButton(IconKind.Info, " ");
        public readonly IconButton MicPrivacy = new IconButton(IconKind.Gear, " ");
        public readonly VolumeSlider Volume = new VolumeSlider();
        public readonly Label Percent = new ThemeLabel("", false) { TextAlign = ContentAlignment.MiddleRight };

        readonly ToolTip _tips;
        readonly Label _title;
        readonly Label _hint = new Label { AutoSize = false, UseMnemonic = false, ForeColor = Color.FromArgb(240, 190, 90), BackColor = Color.Transparent };
        bool _hintShown, _privacyShown;
        /// <summary>Each row in order: its controls side by side (null = the next row's gap) and its height.</summary>
        readonly List<KeyValuePair<Control[], int>> _rows = new List<KeyValuePair<Control[], int>>();
        /// <summary>Which text key labels which control; toggles also have a description key.</summary>
        readonly List<KeyValuePair<Control, string>> _texts = new List<KeyValuePair<Control, string>>();

        public OptionsPanel(string title, ToolTip tips)
        {
            _tips = tips;
            Dock = DockStyle.Right;
            Width = Theme.S(340);
            AutoScroll = true;
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = Theme.UiFont;
            _hint.Font = Theme.SmallFont;

            _title = new ThemeLabel(title, false) { Font = Theme.SectionFont, TextAlign = ContentAlignment.MiddleLeft };
            Row(Theme.S(36), _title, Close);
            Gap(Theme.S(6));

            Section("options.video");
            Labelled("options.device", Video);
            Labelled("options.resolution", Resolution);
            Labelled("options.fps", Fps);
            Toggle(AutoQuality, "options.autoQuality");
            Toggle(LowLatency, "options.lowLatency");

            Section("options.audio");
            Labelled("options.audioInput", AudioInput);
            Row(Theme.S(36), _hint);
            Row(Theme.S(34), MicPrivacy);
            Labelled("options.audioOutput", AudioOutput);
            Label volume = new ThemeLabel("");
            TextKey(volume, "options.volume");
            Row(volume.Height, volume);
            Row(Theme.S(36), Mute, Volume, Percent);

            Section("options.window");
            Row(Theme.S(36), Borderless, Floating);
            TextKey(Borderless, "options.borderless");
            TextKey(Floating, "options.floating");
            Toggle(TopMostToggle, "options.topMost");
            Toggle(ShowStats, "options.showStats");

            Section("options.screenshots");
            Row(Theme.S(36), Screenshot, OpenFolder);
            TextKey(Screenshot, "options.screenshot");
            TextKey(OpenFolder, "options.openFolder");

            Section("options.general");
            Labelled("options.language", Language);
            Toggle(AutoStart, "options.autoStart");
            Toggle(AutoReconnect, "options.autoReconnect");
            Gap(Theme.S(8));
            Row(Theme.S(36), About);
            TextKey(About, "options.about");
            TextKey(MicPrivacy, "options.micPrivacy");
            Gap(Theme.S(12));

            _hint.Visible = MicPrivacy.Visible = false;
            ApplyTexts();
        }

        void Row(int height, params Control[] controls)
        {
            _rows.Add(new KeyValuePair<Control[], int>(controls, height));
            foreach (Control c in controls) Controls.Add(c);
        }

        void Gap(int height) { _rows.Add(new KeyValuePair<Control[], int>(null, height)); }

        void TextKey(Control c, string key) { _texts.Add(new KeyValuePair<Control, string>(c, key)); }

        void Section(string key)
        {
            Gap(Theme.S(10));
            var h = new SectionHeader("");
            TextKey(h, key);
            Row(h.Height, h);
            Gap(Theme.S(2));
        }

        void Labelled(string key, DarkCombo combo)
        {
            Label l = new ThemeLabel("");
            TextKey(l, key);
            Row(l.Height + Theme.S(2), l);
            Row(combo.Height, combo);
        }

        void Toggle(ToggleSwitch t, string key)
        {
            TextKey(t, key);
            Gap(Theme.S(4));
            Row(t.Height, t);
        }

        /// <summary>Re-labels every control in the current language.</summary>
        public void ApplyTexts()
        {
            SuspendLayout();
            foreach (var t in _texts)
            {
                t.Key.Text = L.T(t.Value);
                ToggleSwitch ts = t.Key as ToggleSwitch;
                // Toggles built with a description take theirs from the key with "Desc" added.
                if (ts != null && ts.Description.Length > 0) { ts.Description = L.T(t.Value + "Desc"); ts.Invalidate(); }
            }
            Video.Placeholder = L.T("options.noVideo");
            AudioInput.Placeholder = AudioOutput.Placeholder = L.T("options.noAudio");
            Resolution.Placeholder = Fps.Placeholder = L.T("format.none");
            _tips.SetToolTip(Close, L.T("tip.close"));
            _tips.SetToolTip(Mute, L.T("tip.mute"));
            _tips.SetToolTip(Volume, L.T("tip.volume"));
            foreach (Control c in Controls) c.Invalidate();
            ResumeLayout(true);
        }

        /// <summary>Shows a hint under the audio input, or hides it for null; the privacy hint adds its button.</summary>
        public void SetAudioHint(string text, bool privacy)
        {
            bool show = !string.IsNullOrEmpty(text);
            if (_hint.Text == (text ?? "") && _hintShown == show && _privacyShown == (show && privacy)) return;
            _hint.Text = text ?? "";
            _hintShown = show;
            _privacyShown = show && privacy;
            _hint.Visible = _hintShown;
            MicPrivacy.Visible = _privacyShown;
            PerformLayout();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (_rows == null) return;
            int pad = Theme.S(16);
            // Room is kept for the scroll bar, so the rows do not move when it appears.
            int w = Width - pad * 2 - SystemInformation.VerticalScrollBarWidth;
            int y = AutoScrollPosition.Y + Theme.S(10);
            foreach (var row in _rows)
            {
                Control[] cs = row.Key;
                if (cs == null) { y += row.Value; continue; }
                // The hint and its button take room only while they are shown; Visible cannot
                // tell, since it is false for every child while the panel is hidden.
                if ((cs[0] == _hint && !_hintShown) || (cs[0] == MicPrivacy && !_privacyShown)) continue;
                int h = row.Value;
                if (cs[0] == _hint)
                    h = TextRenderer.MeasureText(_hint.Text, _hint.Font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak).Height + Theme.S(6);
                LayoutRow(cs, pad, y, w, h);
                y += h + Theme.S(4);
            }
            int bottom = y - AutoScrollPosition.Y;
            if (AutoScrollMinSize.Height != bottom) AutoScrollMinSize = new Size(0, bottom);
        }

        void LayoutRow(Control[] cs, int x, int y, int w, int h)
        {
            if (cs.Length == 1) { cs[0].SetBounds(x, y, w, h); return; }
            if (cs[0] == _title)
            {
                Close.SetBounds(x + w - h, y, h, h);
                _title.SetBounds(x, y, w - h - Theme.S(4), h);
                return;
            }
            if (cs[0] == Mute)
            {
                int pw = Theme.S(72);
                Mute.SetBounds(x, y, h, h);
                Percent.SetBounds(x + w - pw, y, pw, h);
                Volume.SetBounds(x + h + Theme.S(4), y + (h - Volume.Height) / 2, w - h - pw - Theme.S(8), Volume.Height);
                return;
            }
            // Two buttons share the row in halves.
            int half = (w - Theme.S(8)) / 2;
            cs[0].SetBounds(x, y, half, h);
            cs[1].SetBounds(x + w - half, y, half, h);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 0, 0, 0, Height);
        }
    }
}
