/*
 * Runs the main window of a capture viewer. It enumerates video devices, starts a capture graph
 * that draws the selected device into a docked video panel, and pairs it with an audio passthrough
 * whose input is either set explicitly or matched to the video device. A one-second status timer
 * drives stall detection, automatic retries, audio diagnostics, the status line and the stats
 * overlay. Window messages deliver graph events, device changes and custom hit-testing. Option
 * changes write to the shared Settings object and mostly save it at once, and the _suppress flag
 * keeps programmatic combo and checkbox updates from being handled as user edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EasyCapture.Ui;

namespace EasyCapture
{
    /// <summary>
    /// Main window: the video fills the form; the options live in a dark
    /// panel that can be shown or hidden.
    /// </summary>
    sealed class MainForm : Form
    {
        public const string AppName = "Easy Capture By Jordan Sample";
        public const string AppVersion = "3.0.2";

        /// <summary>
        /// Shorthand views of the combos owned by the options panel, so the device and format code
        /// below can read like it owns them; each access goes through _panel.
        /// </summary>
        DarkCombo _cboVideo { get { return _panel.Video; } }
        DarkCombo _cboAudio { get { return _panel.AudioInput; } }
        DarkCombo _cboOutput { get { return _panel.AudioOutput; } }
        DarkCombo _cboRes { get { return _panel.Resolution; } }
        DarkCombo _cboFps { get { return _panel.Fps; } }

        readonly VideoPanel _video = new VideoPanel();
        readonly ControlBar _bar = new ControlBar();
        readonly OptionsPanel _panel;
        readonly StatsOverlay _statsOverlay = new StatsOverlay();
        readonly FloatingControls _floatControls = new FloatingControls();
        readonly ToolTip _tips = Theme.CreateToolTip();
        readonly ContextMenuStrip _videoMenu = new ContextMenuStrip();
        ToolStripMenuItem _cmFullscreen, _cmBorderless, _cmFloating, _cmTopMost, _cmStats, _cmOptions, _cmShot, _cmAbout, _cmExit;

        /// <summary>
        /// Loaded once when the form is built; handlers mutate it in place and call Save after each
        /// user change, while window bounds are only written back at closing.
        /// </summary>
        readonly Settings _settings = Settings.Load();
        readonly VideoCapture _capture = new VideoCapture();
        readonly AudioPassthrough _audio = new AudioPassthrough();
        readonly StatsCalculator _statsCalc = new StatsCalculator(0);
        List<VideoDevice> _videoDevices = new List<VideoDevice>();
        /// <summary>
        /// While true, SelectedIndexChanged and CheckedChanged handlers return early, so filling or
        /// selecting items in code does not save settings or restart capture. Most writers store
        /// the previous value and restore it rather than clearing it, so the guard survives nested
        /// calls such as ApplyTexts → FillLanguageCombo.
        /// </summary>
        bool _suppress;

        /// <summary>Video capture was requested (may wait for a device).</summary>
        bool _wantCapture;

        // Video state
        enum VState { Waiting, Idle, Disconnected, Starting, Running, NoSignal, Error }
        /// <summary>
        /// Starts in Waiting until OnShown enumerates devices and RefreshDevices picks Idle,
        /// Disconnected or Starting.
        /// </summary>
        VState _state = VState.Waiting;
        Exception _error;
        string _stateDetailKey; // optional text for the current state (localized)
        /// <summary>
        /// When set, OnStatusTick periodically calls RefreshDevices from the Disconnected or Error
        /// state, but only while _wantCapture is also true.
        /// </summary>
        bool _autoRetry;
        /// <summary>
        /// Counts status-timer ticks since the last retry; reset to 0 whenever a new failure starts
        /// the wait so the full interval elapses first.
        /// </summary>
        int _retryTick;
        /// <summary>
        /// Consecutive one-second ticks in which the graph's drawn-frame counter did not move; two
        /// or more switch Running to NoSignal.
        /// </summary>
        int _stallSeconds;
        /// <summary>
        /// -1 means no sample has been taken since the last StartVideo, so the first reading is
        /// never counted as a stall.
        /// </summary>
        int _lastFrames = -1;
        /// <summary>
        /// Becomes true once frames have actually been seen moving; the status line hides the
        /// measured rate until then.
        /// </summary>
        bool _hadFrames;
        readonly Timer _statusTimer = new Timer { Interval = 1000 };
        /// <summary>
        /// Used as a one-shot debounce: WM_DEVICECHANGE restarts it, and its tick stops it before
        /// refreshing, so a burst of device messages produces a single RefreshDevices about a
        /// second after the last one.
        /// </summary>
        readonly Timer _deviceTimer = new Timer { Interval = 1000 };

        // Temporary messages and fullscreen
        Func<string> _flash;          // temporary status message (closure over current language)
        /// <summary>
        /// Environment.TickCount deadline for the flash; compared by subtraction so the check stays
        /// correct when the tick counter wraps.
        /// </summary>
        int _flashUntil;
        bool _fullscreen;
        bool _borderless;
        bool _floating;
        bool _panelOpen;              // options panel visibility
        /// <summary>
        /// Window state and normal bounds captured on entering fullscreen, restored on leaving it
        /// and written by SaveWindow while fullscreen.
        /// </summary>
        FormWindowState _prevState;
        Rectangle _prevBounds;
        /// <summary>
        /// Same role for floating mode, together with the minimum size, which floating mode lowers.
        /// </summary>
        FormWindowState _normalState;
        Rectangle _normalBounds;
        Size _normalMinSize;
        Point _lastMouse;
        /// <summary>
        /// Milliseconds without mouse movement in fullscreen, advanced by the cursor timer's
        /// interval per tick.
        /// </summary>
        int _mouseIdleMs;
        bool _cursorHidden;
        readonly Timer _cursorTimer = new Timer { Interval = 500 };
        readonly Timer _barTimer = new Timer { Interval = 200 };
        /// <summary>
        /// Tick counts of the last moment the bar or the floating controls were wanted; hiding
        /// waits until 1000 ms (bar) or 1200 ms (floating controls) have passed since then, so they
        /// do not flicker when the cursor briefly leaves.
        /// </summary>
        int _barLastWanted, _floatLastWanted;

        // Win32 messages (WM_APP+1: notifications of the capture graph)
        const int WM_APP = 0x8000, WM_GRAPHNOTIFY = WM_APP + 1;
        /// <summary>
        /// Windows message identifiers handled in WndProc; HTCLIENT is the hit-test result that
        /// BorderHitTest may replace with an edge code.
        /// </summary>
        const int WM_DEVICECHANGE = 0x0219, WM_DISPLAYCHANGE = 0x7E;
        const int WM_NCHITTEST = 0x0084, WM_SIZING = 0x0214, HTCLIENT = 1;

        /// <summary>
        /// Matches the Win32 RECT layout (four 32-bit ints) so the WM_SIZING drag rectangle can be
        /// marshalled in and out.
        /// </summary>
        struct RECT { public int Left, Top, Right, Bottom; }

        // keep awake while capturing
        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Order matters here: the language preference is set before any text is produced, the menu
        /// items exist before ApplyTexts writes their labels, and the saved options are pushed into
        /// the controls under _suppress so their change handlers neither save nor restart anything.
        /// Device enumeration and capture are left to OnShown, when the window handle exists.
        /// </summary>
        public MainForm()
        {
            L.SetPreference(_settings.Language);
            Text = AppName;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = Theme.UiFont;
            MinimumSize = new Size(Theme.S(560), Theme.S(380));
            Size = new Size(Theme.S(1100), Theme.S(680));
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;

            // The panel starts hidden; _panelOpen is false, and ToggleOptions is the only place
            // that shows it in normal mode.
            _panel = new OptionsPanel(AppName + " v" + AppVersion, _tips) { Visible = false };

            _video.Dock = DockStyle.Fill;
            _video.Source = _capture;
            _video.ResizeBorder = Theme.S(8);
            // Double-click toggles fullscreen; a single click on a stopped video resumes capture
            // via OnVideoClick.
            _video.DoubleClick += (s, e) => ToggleFullscreen();
            _video.Click += OnVideoClick;
            _video.MouseMove += (s, e) => ShowCursorAgain();
            _video.Resize += (s, e) => UpdateOverlayPositions();
            // The same context menu serves every mode, including fullscreen and floating where the
            // bar and panel are hidden.
            _video.ContextMenuStrip = _videoMenu;
            Controls.Add(_video);
            Controls.Add(_panel);

            BuildVideoMenu();
            WireControls();

            _statusTimer.Tick += OnStatusTick;
            // Stops before refreshing so the debounce timer fires once per burst of
            // WM_DEVICECHANGE messages.
            _deviceTimer.Tick += (s, e) => { _deviceTimer.Stop(); RefreshDevices(); };
            _cursorTimer.Tick += OnCursorTick;
            // Polled every 200 ms because visibility depends on the cursor position over the
            // screen, which raises no events for this form when the pointer is over other windows.
            _barTimer.Tick += (s, e) => { UpdateBarVisibility(); UpdateFloatingControls(); };

            // First volume UI before the first audio start.
            _suppress = true;
            // Sets both sliders and labels before any audio starts; _suppress keeps OnVolumeSlider
            // from treating this as a user change.
            SetVolumeUi(_settings.Volume, _settings.Muted);
            _panel.AutoQuality.Checked = _settings.AutoFormat;
            _panel.LowLatency.Checked = _settings.LowLatency;
            _panel.TopMostToggle.Checked = _settings.TopMost;
            _panel.AutoStart.Checked = _settings.AutoStart;
            _panel.AutoReconnect.Checked = _settings.AutoReconnect;
            _panel.ShowStats.Checked = _settings.ShowStats;
            FillLanguageCombo();
            _suppress = false;

            // The passthrough gets volume, latency and output before anything calls Start, so the
            // first SyncAudio already uses them.
            _audio.SetVolume(_settings.Volume, _settings.Muted);
            _audio.LowLatency = _settings.LowLatency;
            _audio.SetOutput(_settings.OutputId);
            TopMost = _settings.TopMost;
            // Only the AutoStart preference decides whether the first RefreshDevices in OnShown
            // starts capture; otherwise the state becomes Idle and a click starts it.
            _wantCapture = _settings.AutoStart;

            L.Changed += OnLanguageChanged;
            ApplyTexts();
            SetState(VState.Waiting);
            // Runs last so the saved bounds override the default size and centered start position
            // set above.
            RestoreWindow();
        }

        /// <summary>
        /// Each checkbox handler checks _suppress because their Checked values are also set
        /// programmatically; the mute buttons and volume sliders are handled by SetMuted and
        /// OnVolumeSlider.
        /// </summary>
        void WireControls()
        {
            _bar.Mute.Click += (s, e) => SetMuted(!_settings.Muted);
            _bar.Volume.ValueChanged += (s, e) => OnVolumeSlider(_bar.Volume.Value);
            _bar.Settings.Click += (s, e) => ToggleOptions();
            _bar.Fullscreen.Click += (s, e) => ToggleFullscreen();
            _floatControls.Restore.Click += (s, e) => { if (_floating) ToggleFloating(); };

            _panel.Close.Click += (s, e) => ToggleOptions();
            _panel.Video.SelectedIndexChanged += OnVideoChanged;
            _panel.AudioInput.SelectedIndexChanged += OnAudioChanged;
            _panel.AudioOutput.SelectedIndexChanged += OnOutputChanged;
            _panel.Resolution.SelectedIndexChanged += OnResolutionChanged;
            _panel.Fps.SelectedIndexChanged += OnFpsChanged;
            _panel.AutoQuality.CheckedChanged += (s, e) => { if (!_suppress) SetAutoQuality(_panel.AutoQuality.Checked); };
            _panel.Mute.Click += (s, e) => SetMuted(!_settings.Muted);
            _panel.Volume.ValueChanged += (s, e) => OnVolumeSlider(_panel.Volume.Value);
            _panel.LowLatency.CheckedChanged += (s, e) => { if (!_suppress) SetLowLatency(_panel.LowLatency.Checked); };
            _panel.TopMostToggle.CheckedChanged += (s, e) => { if (!_suppress) SetTopMost(_panel.TopMostToggle.Checked); };
            // Auto-start and auto-reconnect only change the saved setting; they take effect at the
            // next launch or the next device loss.
            _panel.AutoStart.CheckedChanged += (s, e) => { if (!_suppress) { _settings.AutoStart = _panel.AutoStart.Checked; _settings.Save(); } };
            _panel.AutoReconnect.CheckedChanged += (s, e) => { if (!_suppress) { _settings.AutoReconnect = _panel.AutoReconnect.Checked; _settings.Save(); } };
            _panel.ShowStats.CheckedChanged += (s, e) => { if (!_suppress) SetShowStats(_panel.ShowStats.Checked); };
            _panel.Language.SelectedIndexChanged += OnLanguageSelected;
            _panel.Screenshot.Click += (s, e) => TakeScreenshot();
            _panel.OpenFolder.Click += (s, e) => OpenScreenshotFolder();
            _panel.Borderless.Click += (s, e) => ToggleBorderless();
            _panel.Floating.Click += (s, e) => ToggleFloating();
            _panel.About.Click += (s, e) => ShowAbout();
            _panel.MicPrivacy.Click += (s, e) => AudioPrivacy.OpenSettings();
        }

        /// <summary>
        /// Items are created with empty text; ApplyTexts fills every label, so language changes
        /// relabel them in one place.
        /// </summary>
        void BuildVideoMenu()
        {
            _cmFullscreen = new ToolStripMenuItem("", null, delegate { ToggleFullscreen(); }) { ShortcutKeyDisplayString = "F11" };
            _cmBorderless = new ToolStripMenuItem("", null, delegate { ToggleBorderless(); }) { ShortcutKeyDisplayString = "F9" };
            _cmFloating = new ToolStripMenuItem("", null, delegate { ToggleFloating(); });
            _cmTopMost = new ToolStripMenuItem("", null, delegate { ToggleTopMostFromMenu(); });
            _cmStats = new ToolStripMenuItem("", null, delegate { SetShowStats(!_settings.ShowStats); });
            // ToggleOptions does nothing in fullscreen, borderless or floating mode, so this item
            // first leaves each active mode and then opens the panel if it is closed.
            _cmOptions = new ToolStripMenuItem("", null, delegate
            {
                if (_fullscreen) ToggleFullscreen();
                if (_floating) ToggleFloating();
                if (_borderless) ToggleBorderless();
                if (!_panelOpen) ToggleOptions();
            });
            _cmShot = new ToolStripMenuItem("", null, delegate { TakeScreenshot(); }) { ShortcutKeyDisplayString = "F12" };
            _cmAbout = new ToolStripMenuItem("", null, delegate { ShowAbout(); });
            _cmExit = new ToolStripMenuItem("", null, delegate { Close(); }) { ShortcutKeyDisplayString = "Alt+F4" };
            _videoMenu.Items.AddRange(new ToolStripItem[] {
                _cmFullscreen, _cmFloating, _cmBorderless, _cmTopMost, _cmStats, new ToolStripSeparator(),
                _cmOptions, _cmShot, _cmAbout, new ToolStripSeparator(), _cmExit });
            _videoMenu.Renderer = Theme.Renderer;
            _videoMenu.Font = Theme.UiFont;
            // The menu state is read when it opens rather than kept in sync, so all the ways of
            // changing modes (keys, buttons, menu) are reflected.
            _videoMenu.Opening += (s, e) =>
            {
                _cmFullscreen.Checked = _fullscreen;
                _cmBorderless.Checked = _borderless;
                _cmFloating.Text = L.T(_floating ? "menu.exitFloating" : "menu.floating");
                // The floating item signals its state through its text (enter/exit) instead of a
                // check mark.
                _cmFloating.Checked = false;
                _cmTopMost.Checked = TopMost;
                _cmStats.Checked = _settings.ShowStats;
                ShowCursorAgain();
            };
        }

        // ------------------------------------------------ language / texts

        /// <summary>Language selector: the preference (automatic/Spanish/English).</summary>
        sealed class LangItem
        {
            /// <summary>
            /// One of "auto", "es" or "en", as filled by FillLanguageCombo and stored in the
            /// settings.
            /// </summary>
            public string Code;
            /// <summary>
            /// The display text is built on each call, so after a language change the combo shows
            /// names from the new texts once it repaints.
            /// </summary>
            public override string ToString() { return L.T("lang." + Code); }
        }

        /// <summary>
        /// Rebuilds the three entries and selects the one equal to L.Preference; if none matches,
        /// nothing is selected. The previous _suppress value is restored because ApplyTexts calls
        /// this while other code may already be suppressing.
        /// </summary>
        void FillLanguageCombo()
        {
            bool prev = _suppress;
            _suppress = true;
            var cbo = _panel.Language;
            cbo.Items.Clear();
            LangItem selected = null;
            foreach (string code in new[] { "auto", "es", "en" })
            {
                var it = new LangItem { Code = code };
                cbo.Items.Add(it);
                if (code == L.Preference) selected = it;
            }
            cbo.SelectedItem = selected;
            _suppress = prev;
        }

        void OnLanguageSelected(object sender, EventArgs e)
        {
            // Ignored while FillLanguageCombo is filling or selecting items, which would otherwise
            // save the preference it just read.
            if (_suppress) return;
            LangItem it = _panel.Language.SelectedItem as LangItem;
            if (it == null) return;
            _settings.Language = it.Code;
            _settings.Save();
            L.SetPreference(it.Code);      // raises Changed → OnLanguageChanged
            // Repaints the combo so the items' ToString results are taken again.
            _panel.Language.Invalidate();
        }

        /// <summary>
        /// Can be reached from the L.Changed event; if that arrives off the UI thread, the call is
        /// re-posted with BeginInvoke, and after disposal it is ignored.
        /// </summary>
        void OnLanguageChanged()
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke((Action)OnLanguageChanged); return; }
            ApplyTexts();
            Flash(delegate { return L.T("flash.language"); }, 2000);
        }

        /// <summary>Re-labels all the controls with the current language.</summary>
        void ApplyTexts()
        {
            // Tooltips, menu items and panel texts are all reassigned from their keys here; this
            // is also the constructor's first labelling pass.
            _tips.SetToolTip(_bar.Mute, L.T("tip.mute"));
            _tips.SetToolTip(_bar.Volume, L.T("tip.volume"));
            _tips.SetToolTip(_bar.Settings, L.T("tip.options"));
            _tips.SetToolTip(_bar.Fullscreen, L.T("tip.fullscreen"));
            _tips.SetToolTip(_floatControls.Restore, L.T("tip.exitFloating") + "\n" + L.T("tip.floatingHelp"));

            _cmFullscreen.Text = L.T("menu.fullscreen");
            _cmBorderless.Text = L.T("menu.borderless");
            // Same text rule as the menu's Opening handler, so the label is right even before the
            // menu is next opened.
            _cmFloating.Text = L.T(_floating ? "menu.exitFloating" : "menu.floating");
            _cmTopMost.Text = L.T("menu.topMost");
            _cmStats.Text = L.T("menu.stats");
            _cmOptions.Text = L.T("menu.options");
            _cmShot.Text = L.T("menu.screenshot");
            _cmAbout.Text = L.T("menu.about");
            _cmExit.Text = L.T("menu.exit");

            _panel.ApplyTexts();
            // Rebuilt, not just repainted, to refresh the selection and item texts under the new
            // language.
            FillLanguageCombo();
            // During construction there is no handle yet; device enumeration then waits for
            // RefreshDevices in OnShown, which fills both audio lists itself.
            if (IsHandleCreated)
            {
                RefreshAudioInputs(_cboVideo.SelectedItem as VideoDevice);
                RefreshAudioOutputs();
            }
            // Also relabels the automatic format placeholders, whose text depends on the current
            // format and language.
            FillFormatCombos();
            SetVolumeUi(_settings.Volume, _settings.Muted);
            ShowStateMessage();
            // Re-renders the current audio hint in the new language; the privacy flag lets the
            // panel treat the microphone-blocked case specially.
            _panel.SetAudioHint(_audioHintKey != null ? L.T(_audioHintKey) : null,
                _audioHintKey == "audio.hintPrivacy");
            UpdateStatus();
            UpdateStats();
        }

        // ----------------------------------------------------------- window

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Reapplied whenever the handle is recreated, since border style changes can recreate
            // it.
            Theme.DarkTitleBar(Handle);
        }

        /// <summary>
        /// The bar, stats overlay and floating controls are separate owned windows; ownership keeps
        /// them above this form and minimizes them with it. Device enumeration, which may start
        /// capture, and the timers start only once the window is visible.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _bar.Owner = this;
            _statsOverlay.Owner = this;
            _floatControls.Owner = this;
            UpdateOverlayPositions();
            RefreshDevices();
            _statusTimer.Start();
            _barTimer.Start();
            UpdateBarVisibility();
            UpdateStats();
        }

        protected override void OnMove(EventArgs e)
        {
            base.OnMove(e);
            // Overlays are top-level windows positioned in screen coordinates, so they must be
            // moved whenever the form moves or resizes.
            UpdateOverlayPositions();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateOverlayPositions();
            UpdateBarVisibility();
            UpdateStats();
        }

        /// <summary>
        /// Window bounds are recorded first, while the mode flags still say which bounds are the
        /// normal ones. Timers stop before audio and capture so no tick can restart them during
        /// shutdown, then the device objects are released and sleep prevention is dropped.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            SaveWindow();
            _settings.Save();
            L.Changed -= OnLanguageChanged;
            _statusTimer.Stop();
            _deviceTimer.Stop();
            _cursorTimer.Stop();
            _barTimer.Stop();
            ShowCursorAgain();
            _bar.Hide();
            _statsOverlay.Hide();
            _floatControls.Hide();
            _audio.Stop();
            _capture.Stop();
            Devices.ReleaseVideoDevices(_videoDevices);
            _videoDevices.Clear();
            KeepAwake(false);
            base.OnFormClosing(e);
        }

        /// <summary>
        /// WM_GRAPHNOTIFY is the message id passed to _capture.Start, so graph events are delivered
        /// here on the UI thread; after handling, the message still reaches base.WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_GRAPHNOTIFY) OnGraphNotify();
            else if (m.Msg == WM_DEVICECHANGE)
            {
                // Restarting rather than just starting pushes the refresh back on every new device
                // message, debouncing bursts.
                _deviceTimer.Stop();
                _deviceTimer.Start();
            }
            else if (m.Msg == WM_DISPLAYCHANGE) { _capture.DisplayModeChanged(); }
            else if (m.Msg == WM_NCHITTEST)
            {
                // The default hit test runs first so only plain client-area results are remapped
                // to edges; caption or other results pass through unchanged.
                base.WndProc(ref m);   // default hit test first
                if ((_borderless || _floating) && !_fullscreen
                    && WindowState == FormWindowState.Normal && (int)m.Result == HTCLIENT)
                    m.Result = (IntPtr)BorderHitTest(m.LParam);
                return;
            }
            else if (m.Msg == WM_SIZING && _floating && !_fullscreen)
            {
                // For WM_SIZING, LParam points to the drag rectangle and WParam says which edge is
                // dragged; the rectangle is rewritten in place to the video's aspect ratio, and
                // returning 1 tells the system it was changed.
                var r = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
                Rectangle bounds = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
                Rectangle fixedR = WindowPlacement.KeepAspect(bounds, (int)m.WParam, VideoAspect(), 0, 0, MinimumSize);
                Marshal.StructureToPtr(new RECT
                {
                    Left = fixedR.Left, Top = fixedR.Top, Right = fixedR.Right, Bottom = fixedR.Bottom
                }, m.LParam, false);
                m.Result = (IntPtr)1;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Edge detection for the resizing borders of a window without system
        /// border: without the WS_THICKFRAME the OS no longer does it.
        /// </summary>
        int BorderHitTest(IntPtr lParam)
        {
            // The low and high words of LParam hold screen X and Y; the casts to short keep
            // negative coordinates on monitors left of or above the primary one, e.g. a low word
            // of 0xFFF6 becomes -10.
            long v = lParam.ToInt64();
            Point p = PointToClient(new Point((short)(v & 0xFFFF), (short)((v >> 16) & 0xFFFF)));
            // The hit band is as wide as the video's resize border.
            int band = _video.ResizeBorder;
            // With a band of 8 and a client width of 800, x < 8 counts as left and x >= 792 as
            // right; a window narrower than twice the band can be both.
            bool left = p.X < band, right = p.X >= ClientSize.Width - band;
            bool top = p.Y < band, bottom = p.Y >= ClientSize.Height - band;
            // Corners are tested before single edges so a point in both bands resizes diagonally.
            if (top && left) return 13;      // HTTOPLEFT
            if (top && right) return 14;     // HTTOPRIGHT
            if (bottom && left) return 16;   // HTBOTTOMLEFT
            if (bottom && right) return 17;  // HTBOTTOMRIGHT
            if (left) return 10;             // HTLEFT
            if (right) return 11;            // HTRIGHT
            if (top) return 12;              // HTTOP
            if (bottom) return 15;           // HTBOTTOM
            return HTCLIENT;
        }

        /// <summary>
        /// Handled keys return true so they do not reach the focused control. Escape leaves one
        /// mode per press, in the order fullscreen, floating, borderless, open panel; if none is
        /// active it falls through to the base handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.F11: ToggleFullscreen(); return true;
                case Keys.F9: ToggleBorderless(); return true;
                case Keys.F12: TakeScreenshot(); return true;
                case Keys.Escape:
                    if (_fullscreen) { ToggleFullscreen(); return true; }
                    if (_floating) { ToggleFloating(); return true; }
                    if (_borderless) { ToggleBorderless(); return true; }
                    if (_panelOpen) { ToggleOptions(); return true; }
                    break;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ------------------------------------------------ overlays & cursor

        /// <summary>The video area in screen coordinates.</summary>
        Rectangle VideoScreenRect
        {
            // Screen coordinates because the overlays are separate windows, not child controls.
            get { return _video.RectangleToScreen(_video.ClientRectangle); }
        }

        /// <summary>Places the floating bar and the controls on the video area.</summary>
        void UpdateOverlayPositions()
        {
            if (!IsHandleCreated) return;
            Rectangle vr = VideoScreenRect;
            int m = Theme.S(14);

            int bw = Math.Min(vr.Width - m * 2, Theme.S(760));
            if (bw < Theme.S(360)) bw = Math.Max(Theme.S(200), vr.Width - Theme.S(8));
            var br = new Rectangle(vr.Left + (vr.Width - bw) / 2, vr.Bottom - _bar.Height - m, bw, _bar.Height);
            if (!_bar.IsDisposed && _bar.Bounds != br) _bar.Bounds = br;

            // The stats overlay sits near the top-left of the video, the floating controls near
            // the top-right.
            var sp = new Point(vr.Left + Theme.S(10), vr.Top + Theme.S(10));
            if (!_statsOverlay.IsDisposed && _statsOverlay.Location != sp) _statsOverlay.Location = sp;

            var fp = new Point(vr.Right - _floatControls.Width - Theme.S(8), vr.Top + Theme.S(8));
            if (!_floatControls.IsDisposed && _floatControls.Location != fp) _floatControls.Location = fp;
        }

        /// <summary>
        /// Never wanted in fullscreen, borderless or floating mode, or when minimized or hidden.
        /// Otherwise it is kept up while the bar is in use, the menu is open, a flash is showing,
        /// or there is no running video, and when the video runs it appears only with the cursor in
        /// the bottom zone: the larger of S(130) and a quarter of the video height, e.g. 200 px for
        /// an 800-px video.
        /// </summary>
        bool BarWanted()
        {
            if (_fullscreen || _borderless || _floating || WindowState == FormWindowState.Minimized || !Visible)
                return false;
            if (_bar.IsBusy || _videoMenu.Visible) return true;    // never hides while using it
            if (_flash != null) return true;                       // show the temporary message
            if (_state != VState.Running) return true;             // we need to choose what to watch
            Rectangle vr = VideoScreenRect;
            int zone = Math.Max(Theme.S(130), vr.Height / 4);
            Rectangle bottom = new Rectangle(vr.Left, vr.Bottom - zone, vr.Width, zone);
            return bottom.Contains(Cursor.Position);
        }

        /// <summary>
        /// Showing is immediate; hiding waits until the bar has not been wanted for more than 1000
        /// ms, except in special modes or when minimized, where it hides at once. The TickCount
        /// subtraction stays correct across wraparound in unchecked int arithmetic.
        /// </summary>
        void UpdateBarVisibility()
        {
            if (_bar.IsDisposed || !IsHandleCreated) return;
            bool wanted = BarWanted();
            if (wanted) _barLastWanted = Environment.TickCount;
            bool hide = !wanted && (Environment.TickCount - _barLastWanted > 1000
                || _fullscreen || _borderless || _floating || WindowState == FormWindowState.Minimized);
            if (wanted && !_bar.Visible)
            {
                UpdateOverlayPositions();
                _bar.Show();
            }
            else if (hide && _bar.Visible)
                _bar.Hide();
        }

        /// <summary>
        /// The restore button is offered only in floating mode, while the cursor is over the
        /// window, over the controls themselves or the menu is open; it hides 1200 ms after that
        /// stops, or immediately when floating ends.
        /// </summary>
        void UpdateFloatingControls()
        {
            if (_floatControls.IsDisposed || !IsHandleCreated) return;
            bool showing = _floating && !_fullscreen && WindowState != FormWindowState.Minimized && Visible;
            bool wanted = showing && (Bounds.Contains(Cursor.Position) || _floatControls.IsMouseOver || _videoMenu.Visible);
            if (wanted) _floatLastWanted = Environment.TickCount;
            if (wanted && !_floatControls.Visible)
            {
                UpdateOverlayPositions();
                _floatControls.Show();
            }
            else if (_floatControls.Visible && (!showing || (!wanted && Environment.TickCount - _floatLastWanted > 1200)))
            {
                _floatControls.Hide();
            }
        }

        /// <summary>
        /// Refused in fullscreen, borderless and floating mode, where ApplyChrome keeps the panel
        /// hidden regardless of _panelOpen. Focus moves to the panel's video combo or back to the
        /// video so keyboard input follows the visible part.
        /// </summary>
        void ToggleOptions()
        {
            if (_fullscreen || _borderless || _floating) return;
            _panelOpen = !_panelOpen;
            _panel.Visible = _panelOpen;
            _bar.Settings.Active = _panelOpen;
            _bar.Settings.Invalidate();
            if (_panelOpen) _panel.Video.Focus(); else _video.Focus();
            UpdateOverlayPositions();
        }

        // ----------------------------------------------------------- devices

        void RefreshDevices()
        {
            var devs = Devices.GetVideoDevices();
            // Prefers the live selection; on the first call nothing is selected, so the saved key
            // is used.
            string oldKey = (_cboVideo.SelectedItem as VideoDevice)?.Key ?? _settings.VideoKey;
            Devices.ReleaseVideoDevices(_videoDevices);
            _videoDevices = devs;

            _suppress = true;
            _cboVideo.BeginUpdate();
            _cboVideo.Items.Clear();
            foreach (var d in _videoDevices) _cboVideo.Items.Add(d);
            _cboVideo.EndUpdate();
            // Matching by key first, then by display name, covers a device whose key changed, e.g.
            // after replugging into another port.
            VideoDevice sel = FindVideo(oldKey, _settings.VideoName);
            if (sel == null && string.IsNullOrEmpty(_settings.VideoKey) && _videoDevices.Count > 0)
                sel = _videoDevices[0];
            _cboVideo.SelectedItem = sel;
            _suppress = false;

            // the list of audio inputs depends on which video is selected: the matching
            // one is chosen automatically (or the "no audio" option)
            RefreshAudioInputs(sel);
            RefreshAudioOutputs();

            if (sel == null)
            {
                // Any state that means the user was watching turns into Disconnected; Waiting or
                // Idle stay calm without claiming a disconnection.
                bool wasWatching = _state == VState.Running || _state == VState.NoSignal
                    || _state == VState.Disconnected || _state == VState.Starting;
                _capture.Stop();
                ClearFormatCombos();
                SetState(wasWatching ? VState.Disconnected : VState.Waiting);
                // there are devices, just not this one (internal webcam, screen capture…)
                if (!wasWatching && _videoDevices.Count > 0)
                {
                    _stateDetailKey = "state.otherDevice";
                    ShowStateMessage();
                }
                // Reconnect attempts continue only if the user was watching and allowed
                // auto-reconnect; OnStatusTick performs them.
                _autoRetry = wasWatching && _settings.AutoReconnect;
                return;
            }

            // A running capture is left alone, so a device-change refresh does not interrupt the
            // current video.
            if (!_capture.Running)
            {
                if (_wantCapture)
                    StartVideo();
                else if (_state != VState.Disconnected)
                    SetState(VState.Idle);
            }
        }

        /// <summary>
        /// Audio input to use: the explicit selection if there is one; otherwise
        /// the one matching the selected video (the usual case of a USB capture card).
        /// </summary>
        string EffectiveAudioId
        {
            get
            {
                // The automatic entry yields its matched device's id, or null when no match
                // exists; the "none" entry has a null Id; a missing manual entry keeps the saved
                // id.
                var auto = _cboAudio.SelectedItem as AutoAudioItem;
                if (auto != null) return auto.Match != null ? auto.Match.Id : null;
                return (_cboAudio.SelectedItem as AudioDevice)?.Id;
            }
        }

        /// <summary>Automatic mode but without a matching capture input: that's why there is no sound.</summary>
        bool AudioAutoNotFound
        {
            get
            {
                var auto = _cboAudio.SelectedItem as AutoAudioItem;
                return auto != null && auto.Match == null;
            }
        }

        /// <summary>
        /// First entry of the audio input combo; its Match is recomputed for each video device by
        /// RefreshAudioInputs.
        /// </summary>
        sealed class AutoAudioItem
        {
            public AudioDevice Match;
            public override string ToString()
            {
                return Match != null ? L.T("audio.auto", Match.Name) : L.T("audio.autoNotFound");
            }
        }

        /// <summary>
        /// Items are, in order: the automatic entry, "no audio", every input found, and possibly a
        /// placeholder for a saved input that is gone. With AudioManual set, AudioId "-" selects
        /// "no audio" and any other id selects that input; otherwise the automatic entry is
        /// selected. SyncAudio then starts or stops the passthrough to match.
        /// </summary>
        void RefreshAudioInputs(VideoDevice video)
        {
            var list = Devices.GetAudioInputs();
            AudioDevice match = Devices.GuessCaptureAudio(list, video);

            bool prev = _suppress;
            _suppress = true;
            _cboAudio.BeginUpdate();
            _cboAudio.Items.Clear();
            var auto = new AutoAudioItem { Match = match };
            var none = new AudioDevice { Name = L.T("audio.none"), Id = null };
            _cboAudio.Items.Add(auto);
            _cboAudio.Items.Add(none);
            foreach (var d in list) _cboAudio.Items.Add(d);

            object sel = auto;
            string pref = _settings.AudioId;
            if (_settings.AudioManual && !string.IsNullOrEmpty(pref))
            {
                // "-" is how OnAudioChanged stores an explicit "no audio" choice, since that
                // item's Id is null.
                if (pref == "-") sel = none;
                else
                {
                    sel = null;
                    foreach (var d in list)
                        if (d.Id == pref) { sel = d; break; }
                    if (sel == null)   // manual choice that disappeared: we keep it visible
                    {
                        var missing = new AudioDevice { Name = L.T("audio.inputMissing"), Id = pref };
                        _cboAudio.Items.Add(missing);
                        sel = missing;
                    }
                }
            }
            _cboAudio.EndUpdate();
            _cboAudio.SelectedItem = sel;
            _suppress = prev;
            // Runs even when the list is refreshed only for texts, but SyncAudio restarts the
            // passthrough only if the effective id changed.
            SyncAudio();
        }

        /// <summary>Starts / stops the audio passthrough according to what should be playing.</summary>
        void SyncAudio()
        {
            string id = EffectiveAudioId;
            // No input or no requested capture stops audio, so sound never plays while video is
            // not wanted.
            if (id == null || !_wantCapture) { _audio.Stop(); return; }
            // A running passthrough on the same input is not restarted, avoiding a gap in the
            // sound on every refresh.
            if (!_audio.Running || _audio.InputId != id)
                _audio.Start(id);
        }

        /// <summary>
        /// The first entry has an empty Id, meaning the default output, which is also what
        /// OnOutputChanged stores for it. A saved output that is no longer present is kept as a
        /// placeholder with its id so the setting is not lost.
        /// </summary>
        void RefreshAudioOutputs()
        {
            bool prev = _suppress;
            _suppress = true;
            _cboOutput.BeginUpdate();
            _cboOutput.Items.Clear();
            var def = new AudioDevice { Name = L.T("audio.outputDefault"), Id = "" };
            _cboOutput.Items.Add(def);
            AudioDevice sel = def;
            foreach (var d in Devices.GetAudioOutputs())
            {
                _cboOutput.Items.Add(d);
                if (d.Id == _settings.OutputId) sel = d;
            }
            if (sel == def && !string.IsNullOrEmpty(_settings.OutputId))
            {
                // saved output no longer exists: we keep it visible
                sel = new AudioDevice { Name = L.T("audio.outputMissing"), Id = _settings.OutputId };
                _cboOutput.Items.Add(sel);
            }
            _cboOutput.EndUpdate();
            _cboOutput.SelectedItem = sel;
            _suppress = prev;
        }

        /// <summary>
        /// Returns the first device with an equal key, else the first with an equal name, else
        /// null; an empty key or name skips that pass.
        /// </summary>
        VideoDevice FindVideo(string key, string name)
        {
            if (!string.IsNullOrEmpty(key))
                foreach (var d in _videoDevices) if (d.Key == key) return d;
            if (!string.IsNullOrEmpty(name))
                foreach (var d in _videoDevices) if (d.Name == name) return d;
            return null;
        }

        /// <summary>
        /// Clicking a stopped video in Idle, Disconnected or Error resumes: the intent is set and
        /// retry is cancelled, and RefreshDevices then calls StartVideo because _wantCapture is
        /// true.
        /// </summary>
        void OnVideoClick(object sender, EventArgs e)
        {
            if (_capture.Running) return;
            if (_state == VState.Idle || _state == VState.Disconnected || _state == VState.Error)
            {
                _wantCapture = true;
                _autoRetry = false;
                RefreshDevices();
            }
        }

        // ------------------------------------------------------- video capture

        void StartVideo()
        {
            var dev = _cboVideo.SelectedItem as VideoDevice;
            _lastFrames = -1;
            _stallSeconds = 0;
            _hadFrames = false;
            _statsCalc.Reset();    // a fresh start (new device)
            if (dev == null) return;
            _wantCapture = true;
            SyncAudio();
            SetState(VState.Starting);
            _video.SetMessage(L.T("state.opening"), dev.Name);
            _video.Update();
            Cursor = Cursors.WaitCursor;
            try
            {
                // Passes the form handle and WM_GRAPHNOTIFY so graph events come back through
                // WndProc, and RankFormats so the graph receives this form's preferred format
                // order.
                _capture.Start(dev, _video.Handle, _video.ClientSize, Handle, WM_GRAPHNOTIFY,
                    _settings.LowLatency, RankFormats);
                _autoRetry = false;
                SetState(VState.Running);
                if (_capture.UsedFallback)
                {
                    // Captured into a local so the flash closure shows the format used at this
                    // start, even if a later start changes Current.
                    VideoFormat cur = _capture.Current;
                    Flash(delegate
                    {
                        return cur != null
                            ? L.T("fallback.mode", cur.ResolutionText, cur.FpsText)
                            : L.T("fallback.default");
                    }, 4000);
                }
            }
            catch (Exception ex)
            {
                _error = ex;
                _autoRetry = true;
                _retryTick = 0;
                SetState(VState.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            FillFormatCombos();
            UpdateStatus();
            UpdateStats();
        }

        /// <summary>
        /// Builds the formats to try, in order: the saved manual format first (exact resolution,
        /// frame rate within 0.05 or else the closest), then the automatic choice if different.
        /// E.g. saved 1920×1080 at 60 with 30 and 59.94 offered: 59.94 differs by 0.06, not under
        /// 0.05, but is closer than 30, so it is chosen. The list is empty when neither exists.
        /// </summary>
        List<VideoFormat> RankFormats(List<VideoFormat> formats)
        {
            var order = new List<VideoFormat>();
            if (!_settings.AutoFormat && _settings.Width > 0 && _settings.Height > 0)
            {
                VideoFormat best = null;
                foreach (var f in formats)
                {
                    if (f.Width == _settings.Width && f.Height == _settings.Height)
                    {
                        if (Math.Abs(f.Fps - _settings.Fps) < 0.05) { best = f; break; }
                        if (best == null || Math.Abs(f.Fps - _settings.Fps) < Math.Abs(best.Fps - _settings.Fps))
                            best = f;
                    }
                }
                if (best != null) order.Add(best);
            }
            VideoFormat auto = FormatSelector.Auto(formats);
            if (auto != null && !order.Contains(auto)) order.Add(auto);
            return order;
        }

        /// <summary>
        /// ProcessEvents reports device loss as its result and normal completion through the out
        /// flag; anything else is ignored. In both cases the graph is stopped and the retry counter
        /// restarts. Loss leads to Disconnected, and without auto-reconnect the intent and audio
        /// are dropped with a click-to-resume hint. Completion is treated as an interruption error,
        /// retried every 10 ticks.
        /// </summary>
        void OnGraphNotify()
        {
            bool deviceLost = _capture.ProcessEvents(out bool ended);
            if (!deviceLost && !ended) return;
            _capture.Stop();
            _retryTick = 0;
            if (deviceLost)
            {
                // SetState clears _stateDetailKey, so the hint key is set afterwards and the
                // message is redrawn.
                SetState(VState.Disconnected);
                if (!_settings.AutoReconnect)
                {
                    _wantCapture = false;
                    _autoRetry = false;
                    SyncAudio();
                    _stateDetailKey = "state.disconnectedClick";
                    ShowStateMessage();
                }
                else
                    _autoRetry = true;
            }
            else
            {
                _autoRetry = true;
                _error = new LocException("state.interrupted");
                SetState(VState.Error);
            }
            UpdateStatus();
            UpdateStats();
        }

        /// <summary>
        /// A user choice of device stores both key and name for FindVideo, re-matches the automatic
        /// audio input for the new device, and restarts capture on it.
        /// </summary>
        void OnVideoChanged(object sender, EventArgs e)
        {
            if (_suppress) return;
            var dev = _cboVideo.SelectedItem as VideoDevice;
            if (dev == null) return;
            _settings.VideoKey = dev.Key;
            _settings.VideoName = dev.Name;
            _settings.Save();
            RefreshAudioInputs(dev);
            _capture.Stop();
            StartVideo();
        }

        /// <summary>
        /// Text set marks the automatic placeholder entry; OnResolutionChanged ignores such items,
        /// so choosing it does nothing.
        /// </summary>
        sealed class ResItem
        {
            public int W, H;
            public string Text;
            public override string ToString() { return Text ?? W + " × " + H; }
        }

        /// <summary>
        /// Same convention as ResItem; F may be null on the automatic placeholder when nothing is
        /// running.
        /// </summary>
        sealed class FpsItem
        {
            public VideoFormat F;
            public string Text;
            public override string ToString() { return Text ?? F.FpsText; }
        }

        void ClearFormatCombos()
        {
            _suppress = true;
            _cboRes.Items.Clear();
            _cboFps.Items.Clear();
            _cboRes.Enabled = _cboFps.Enabled = false;
            _suppress = false;
        }

        /// <summary>
        /// In automatic mode, or when the device reported no formats, the combos are disabled and
        /// show at most one placeholder with the current value. Otherwise they list each distinct
        /// resolution once, in the order the formats were reported, with the running one selected;
        /// the frame-rate combo then lists that resolution's formats.
        /// </summary>
        void FillFormatCombos()
        {
            bool prev = _suppress;
            _suppress = true;
            _cboRes.BeginUpdate();
            _cboRes.Items.Clear();
            _cboFps.Items.Clear();

            // Current is only trusted while running, so a stopped graph shows no selection.
            VideoFormat cur = _capture.Running ? _capture.Current : null;
            bool any = _capture.Formats.Count > 0;

            if (_settings.AutoFormat || !any)
            {
                if (any)
                {
                    var resAuto = new ResItem { Text = cur != null ? L.T("format.autoValue", cur.ResolutionText) : L.T("format.auto") };
                    var fpsAuto = new FpsItem { F = cur, Text = cur != null ? L.T("format.autoValue", cur.FpsText) : L.T("format.auto") };
                    _cboRes.Items.Add(resAuto);
                    _cboRes.SelectedItem = resAuto;
                    _cboFps.Items.Add(fpsAuto);
                    _cboFps.SelectedItem = fpsAuto;
                }
                _cboRes.Enabled = _cboFps.Enabled = false;
                _cboRes.EndUpdate();
                _suppress = prev;
                return;
            }

            // Resolutions in the order they appear.
            ResItem selRes = null;
            foreach (var f in _capture.Formats)
            {
                bool exists = false;
                // Linear duplicate check over the items added so far; a resolution reported with
                // several frame rates appears once.
                foreach (ResItem ri in _cboRes.Items)
                    if (ri.W == f.Width && ri.H == f.Height) { exists = true; break; }
                if (!exists)
                {
                    var ri = new ResItem { W = f.Width, H = f.Height };
                    _cboRes.Items.Add(ri);
                    if (cur != null && cur.Width == f.Width && cur.Height == f.Height) selRes = ri;
                }
            }
            _cboRes.EndUpdate();
            _cboRes.SelectedItem = selRes;
            _cboRes.Enabled = _cboRes.Items.Count > 0;
            _suppress = prev;
            FillFpsCombo(selRes, cur);
        }

        /// <summary>
        /// Selection is by reference, so only the exact VideoFormat object the graph reports as
        /// current is highlighted; with no resolution the combo is left empty and disabled.
        /// </summary>
        void FillFpsCombo(ResItem res, VideoFormat select)
        {
            bool prev = _suppress;
            _suppress = true;
            _cboFps.BeginUpdate();
            _cboFps.Items.Clear();
            FpsItem selFps = null;
            if (res != null)
            {
                foreach (var f in _capture.Formats)
                {
                    if (f.Width != res.W || f.Height != res.H) continue;
                    var fi = new FpsItem { F = f };
                    _cboFps.Items.Add(fi);
                    if (ReferenceEquals(f, select)) selFps = fi;
                }
            }
            _cboFps.EndUpdate();
            _cboFps.SelectedItem = selFps;
            _cboFps.Enabled = _cboFps.Items.Count > 0;
            _suppress = prev;
        }

        /// <summary>
        /// For a user-picked resolution, picks the format at that size whose frame rate is within
        /// 0.05 of the current one (or the saved one when nothing runs), else the first listed at
        /// that size. E.g. switching to 1280×720 while running at 30 picks its 30 entry if present,
        /// otherwise its first entry.
        /// </summary>
        void OnResolutionChanged(object sender, EventArgs e)
        {
            if (_suppress) return;
            ResItem ri = _cboRes.SelectedItem as ResItem;
            if (ri == null || ri.Text != null) return;
            // Elección manual
            double targetFps = _capture.Current?.FpsKey ?? _settings.Fps;
            VideoFormat best = null;
            foreach (var f in _capture.Formats)
            {
                if (f.Width != ri.W || f.Height != ri.H) continue;
                if (best == null) best = f;
                if (Math.Abs(f.Fps - targetFps) < 0.05) { best = f; break; }
            }
            if (best != null) ApplyFormatChoice(best);
        }

        void OnFpsChanged(object sender, EventArgs e)
        {
            if (_suppress) return;
            FpsItem fi = _cboFps.SelectedItem as FpsItem;
            if (fi == null || fi.F == null || fi.Text != null) return;
            ApplyFormatChoice(fi.F);
        }

        /// <summary>
        /// Turning automatic off pins the format currently shown as the manual choice without
        /// restarting. Turning it on restarts an active capture so the automatic choice or the
        /// saved format takes effect; without capture only the combos are refreshed.
        /// </summary>
        void SetAutoQuality(bool on)
        {
            _settings.AutoFormat = on;
            if (!on && _capture.Current != null)
            {
                // Fija lo que se está viendo como formato manual.
                _settings.Width = _capture.Current.Width;
                _settings.Height = _capture.Current.Height;
                _settings.Fps = _capture.Current.FpsKey;
                _settings.Save();
                FillFormatCombos();       // we keep what we see: it is already the manual choice
            }
            else
            {
                _settings.Save();
                if (_cboVideo.SelectedItem is VideoDevice && _wantCapture)
                {
                    _capture.Stop();
                    StartVideo();         // auto (best) or the saved ones
                }
                else
                    FillFormatCombos();
            }
        }

        /// <summary>
        /// Any manual pick switches automatic mode off and restarts capture; RankFormats then puts
        /// this format first.
        /// </summary>
        void ApplyFormatChoice(VideoFormat f)
        {
            _settings.AutoFormat = false;
            _settings.Width = f.Width;
            _settings.Height = f.Height;
            _settings.Fps = f.FpsKey;
            _settings.Save();
            _capture.Stop();
            StartVideo();
        }

        /// <summary>Aspect ratio of what is being displayed (to keep the resizing of the window on-format).</summary>
        double VideoAspect()
        {
            VideoFormat f = _capture.Delivered ?? _capture.Current;
            if (f != null && f.Width > 0 && f.Height > 0)
                return (double)f.Width / f.Height;
            return 16.0 / 9.0;   // until the graph is known (Starting / Waiting)
        }

        /// <summary>
        /// Choosing the automatic entry clears the manual flag but keeps the last AudioId for
        /// later; any other entry is stored as manual, with "-" for the "no audio" item whose Id is
        /// null.
        /// </summary>
        void OnAudioChanged(object sender, EventArgs e)
        {
            if (_suppress) return;
            if (_cboAudio.SelectedItem is AutoAudioItem)
            {
                _settings.AudioManual = false;
            }
            else
            {
                _settings.AudioManual = true;
                _settings.AudioId = (_cboAudio.SelectedItem as AudioDevice)?.Id ?? "-";
            }
            _settings.Save();
            SyncAudio();
            UpdateStatus();
        }

        void OnOutputChanged(object sender, EventArgs e)
        {
            if (_suppress) return;
            var d = _cboOutput.SelectedItem as AudioDevice;
            // The default entry's empty Id is stored as "", the same value the output list treats
            // as default.
            _settings.OutputId = d?.Id ?? "";
            _settings.Save();
            _audio.SetOutput(_settings.OutputId);
        }

        /// <summary>
        /// Dragging above zero unmutes; a value of 0 while muted stays muted.
        /// </summary>
        void OnVolumeSlider(int value)
        {
            if (_suppress) return;
            _settings.Volume = value;
            if (_settings.Muted && value > 0) _settings.Muted = false;
            ApplyVolume();
        }

        void SetMuted(bool muted)
        {
            _settings.Muted = muted;
            ApplyVolume();
        }

        /// <summary>Applies _settings.Volume/_settings.Muted to the UI, the audio and the settings.</summary>
        void ApplyVolume()
        {
            bool prev = _suppress;
            _suppress = true;
            SetVolumeUi(_settings.Volume, _settings.Muted);
            _suppress = prev;
            _audio.SetVolume(_settings.Volume, _settings.Muted);
            _settings.Save();
        }

        /// <summary>
        /// Both the bar and the panel show the same volume; a volume of 0 shows the mute icon even
        /// when not muted, but only Muted marks the button active.
        /// </summary>
        void SetVolumeUi(int volume, bool muted)
        {
            bool prev = _suppress;
            _suppress = true;
            _bar.Volume.Value = volume;
            _panel.Volume.Value = volume;
            _suppress = prev;
            _bar.Percent.Text = muted ? "—" : volume + "%";
            _panel.Percent.Text = muted ? L.T("volume.muted") : volume + " %";
            IconKind k = (muted || volume == 0) ? IconKind.SpeakerMute : IconKind.Speaker;
            _bar.Mute.Icon = k;
            _bar.Mute.Active = muted;
            _panel.Mute.Icon = k;
            _panel.Mute.Active = muted;
            _bar.Mute.Invalidate();
            _panel.Mute.Invalidate();
        }

        /// <summary>
        /// Latency also changes how the capture graph buffers, so an active capture is restarted to
        /// apply it.
        /// </summary>
        void SetLowLatency(bool on)
        {
            _settings.LowLatency = on;
            _settings.Save();
            _audio.LowLatency = on;
            if (_cboVideo.SelectedItem is VideoDevice && _wantCapture)
            {
                _capture.Stop();
                StartVideo();   // the buffering is set up in the graph
            }
            Flash(delegate { return L.T(on ? "flash.lowLatencyOn" : "flash.lowLatencyOff"); });
        }

        /// <summary>
        /// While floating, TopMost follows FloatTopMost, so the normal preference is only saved and
        /// applies when floating ends.
        /// </summary>
        void SetTopMost(bool on)
        {
            _settings.TopMost = on;
            _settings.Save();
            // The checkbox is updated under _suppress because this is also reached from the menu,
            // and its CheckedChanged would call back here.
            if (!_floating) TopMost = on;
            bool prev = _suppress;
            _suppress = true;
            _panel.TopMostToggle.Checked = on;
            _suppress = prev;
        }

        /// <summary>
        /// In floating mode the menu toggles the separate floating preference, leaving the normal
        /// one untouched.
        /// </summary>
        void ToggleTopMostFromMenu()
        {
            if (_floating)
            {
                _settings.FloatTopMost = !TopMost;
                TopMost = _settings.FloatTopMost;
                _settings.Save();
            }
            else
                SetTopMost(!TopMost);
        }

        /// <summary>
        /// Shared by the checkbox and the menu; the checkbox is synced under _suppress to avoid a
        /// second call.
        /// </summary>
        void SetShowStats(bool on)
        {
            _settings.ShowStats = on;
            _settings.Save();
            bool prev = _suppress;
            _suppress = true;
            _panel.ShowStats.Checked = on;
            _suppress = prev;
            UpdateStats();
        }

        // ------------------------------------------------------- states and status

        void ShowAbout()
        {
            ShowCursorAgain();
            // The dialog inherits TopMost so it is not hidden behind a top-most main window.
            using (var dlg = new AboutDialog(AppVersion))
            {
                dlg.TopMost = TopMost;
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Each state change clears the detail key, so callers that want a special hint set
        /// _stateDetailKey after this call and redraw with ShowStateMessage.
        /// </summary>
        void SetState(VState s)
        {
            _state = s;
            _stateDetailKey = null;
            _video.ShowVideo = (s == VState.Running);
            ShowStateMessage();
            // Sleep is blocked while a graph is showing video or waiting for signal, and released
            // in every other state.
            KeepAwake(s == VState.Running || s == VState.NoSignal);   // without video it sleeps
            UpdateBarVisibility();            // without video the bar must be on to choose
        }

        /// <summary>
        /// Running shows the video itself, so no overlay message is set; in every other state the
        /// video panel shows a title and detail, with the detail replaced when _stateDetailKey is
        /// set.
        /// </summary>
        void ShowStateMessage()
        {
            string title, detail;
            switch (_state)
            {
                case VState.Idle:
                    title = L.T("state.paused");
                    detail = L.T("state.pausedDetail");
                    break;
                case VState.Disconnected:
                    title = L.T("state.disconnected");
                    detail = L.T("state.disconnectedDetail");
                    break;
                case VState.NoSignal:
                    title = L.T("state.noSignal");
                    detail = L.T("state.noSignalDetail");
                    break;
                case VState.Error:
                    title = L.T("state.error");
                    detail = _error != null ? _error.Message : "";
                    break;
                case VState.Starting:
                    title = L.T("state.opening");
                    detail = (_cboVideo.SelectedItem as VideoDevice)?.Name ?? "";
                    break;
                case VState.Running:
                    return;
                default:
                    title = L.T("state.waiting");
                    detail = L.T("state.waitingDetail");
                    break;
            }
            if (_stateDetailKey != null) detail = L.T(_stateDetailKey);
            _video.IconForMessage = IconKind.MonitorPlay;
            _video.SetMessage(title, detail);
        }

        /// <summary>
        /// Runs every second. Tracing FramesDrawn of 120, 150, 150, 150 after a start gives stall
        /// counts 0, 0, 1, 2, so the fourth tick switches to NoSignal and the next change returns
        /// to Running. A negative counter means it is unavailable and skips detection.
        /// </summary>
        void OnStatusTick(object sender, EventArgs e)
        {
            if (_capture.Running)
            {
                int frames = _capture.FramesDrawn;
                if (frames >= 0)
                {
                    if (frames == _lastFrames)
                        _stallSeconds++;
                    else
                    {
                        _stallSeconds = 0;
                        // The first reading counts as having frames only if it is above zero;
                        // later, any change proves frames are moving.
                        if (_lastFrames >= 0 || frames > 0) _hadFrames = true;
                    }
                    _lastFrames = frames;
                    bool stalled = _stallSeconds >= 2;
                    if (stalled && _state == VState.Running) SetState(VState.NoSignal);
                    else if (!stalled && _state == VState.NoSignal) SetState(VState.Running);
                }
            }
            else if (_autoRetry && _wantCapture)
            {
                // Retries happen every 3 ticks when the device vanished and every 10 after an
                // error, through RefreshDevices, which starts video if the device is found.
                if (_state == VState.Disconnected || _state == VState.Error)
                {
                    _retryTick++;
                    int every = _state == VState.Disconnected ? 3 : 10;
                    if (_retryTick >= every)
                    {
                        _retryTick = 0;
                        RefreshDevices();     // returns and tries to start by itself
                    }
                }
            }
            CheckAudio();
            UpdateStatus();
            UpdateStats();
        }

        /// <summary>Hint when the audio is not coming through ("no input" or the microphone is blocked).</summary>
        string _audioHintKey;
        /// <summary>
        /// Throttles the privacy query: the post-decrement tests the old value, so starting from 0
        /// it queries, sets 5, then queries again six Running ticks later.
        /// </summary>
        int _privacyCheckTick;
        bool _micBlocked;
        /// <summary>
        /// Keys already flashed this session; later occurrences of the same hint only update the
        /// panel and status line.
        /// </summary>
        readonly HashSet<string> _audioHintsShown = new HashSet<string>();

        /// <summary>Diagnoses why the audio is not heard while the video is playing.</summary>
        void CheckAudio()
        {
            string key = null;
            bool watching = _wantCapture && (_state == VState.Running || _state == VState.NoSignal);
            if (watching && _state == VState.Running)
            {
                if (_privacyCheckTick-- <= 0) { _micBlocked = AudioPrivacy.MicrophoneBlocked(); _privacyCheckTick = 5; }
                if (AudioAutoNotFound) key = "audio.hintNotFound";
                else if (EffectiveAudioId == null) key = "audio.hintNoInput";
                else if (_micBlocked) key = "audio.hintPrivacy";
                else if (_audio.Active && _audio.NoDataSeconds >= 4) key = "audio.hintNoData";
                else if (_audio.Active && _audio.SilentSeconds >= 8) key = "audio.hintSilent";
            }
            if (key != _audioHintKey)
            {
                _audioHintKey = key;
                // HashSet.Add returns false for a key already present, so each hint flashes only
                // on its first appearance.
                if (key != null && _audioHintsShown.Add(key))   // first time: a flash on top of everything
                    Flash(delegate { return L.T(key); }, 8000);
            }
            _panel.SetAudioHint(key != null ? L.T(key) : null, key == "audio.hintPrivacy");
        }

        /// <summary>
        /// Builds the status line from the requested format, adds the delivered size when the graph
        /// ended up elsewhere, the measured rate once frames have arrived, and the latency flag,
        /// then appends the audio status or hint. A live flash replaces the whole line, and the
        /// Text is only set when it changes.
        /// </summary>
        void UpdateStatus()
        {
            string status;
            switch (_state)
            {
                case VState.Running:
                    VideoFormat req = _capture.Current;   // the one requested (or deduced)
                    VideoFormat dv = _capture.Delivered;  // the one that actually arrives
                    status = req != null
                        ? req.ResolutionText + " · " + req.FpsText + " · " + req.Subtype
                        : (dv != null ? L.T("status.defaultMode", dv.ResolutionText, dv.Subtype) : L.T("state.capturing"));
                    // The requested one wasn't accepted and the graph ended up at another size.
                    if (req != null && dv != null && (dv.Width != req.Width || dv.Height != req.Height))
                        status += " · " + L.T("status.delivers", dv.ResolutionText);
                    double fps = _capture.MeasuredFps;
                    // We only show that it is receiving once a frame has actually arrived (we don't show 0).
                    if (fps > 0 && _hadFrames)
                        status += " · " + L.T("status.receiving", fps.ToString("0.#", L.Culture));
                    if (_settings.LowLatency) status += " · " + L.T("status.lowLatency");
                    break;
                case VState.NoSignal: status = L.T("state.noSignal"); break;
                case VState.Disconnected: status = L.T("state.disconnected"); break;
                case VState.Error: status = L.T("state.error"); break;
                case VState.Starting: status = L.T("state.opening"); break;
                case VState.Idle: status = L.T("state.paused"); break;
                default: status = L.T("state.waiting"); break;
            }
            // Audio
            string audio = _audio.Status;
            if (!string.IsNullOrEmpty(audio))
                status += "  |  " + audio;
            else if (_audioHintKey != null)
                status += "  |  " + L.T(_audioHintKey);

            if (_flash != null)
            {
                // A negative difference means the deadline has not passed; after it passes the
                // flash is cleared, which also lets BarWanted release the bar.
                if (Environment.TickCount - _flashUntil < 0) status = _flash();
                else _flash = null;
            }

            if (_bar.Status.Text != status) _bar.Status.Text = status;
            _tips.SetToolTip(_bar.Status, status);
        }

        /// <summary>
        /// Takes a delegate rather than a string so the message is re-read on each UpdateStatus and
        /// follows language changes while it is shown.
        /// </summary>
        void Flash(Func<string> text, int ms = 4000)
        {
            _flash = text;
            _flashUntil = Environment.TickCount + ms;
            UpdateStatus();
            // BarWanted returns true while a flash exists, so the bar appears to display it.
            UpdateBarVisibility();
        }

        // ------------------------------------------------------- stats

        void UpdateStats()
        {
            if (_statsOverlay.IsDisposed || !IsHandleCreated) return;
            bool show = _settings.ShowStats && Visible && WindowState != FormWindowState.Minimized;
            if (!show)
            {
                if (_statsOverlay.Visible) _statsOverlay.Hide();
                return;
            }

            if (_capture.Running)
                _statsCalc.Add(_capture.ReadCounters());
            else
                _statsCalc.Reset();

            string na = L.T("stats.notAvailable");
            // Negative rates mark values the calculator could not measure.
            string Fps(double v) { return v < 0 ? na : v.ToString("0.#", L.Culture); }

            VideoFormat f = _capture.Running ? _capture.Delivered ?? _capture.Current : null;
            bool hasSignal = _state == VState.Running || _state == VState.NoSignal;
            string state;
            switch (_state)
            {
                case VState.Running: state = "stats.connected"; break;
                case VState.NoSignal: state = "stats.noSignal"; break;
                case VState.Disconnected: state = "stats.disconnected"; break;
                case VState.Error: state = "stats.error"; break;
                case VState.Starting: state = "stats.starting"; break;
                case VState.Idle: state = "stats.paused"; break;
                default: state = "stats.waiting"; break;
            }

            var lines = new List<string>();
            lines.Add(f != null ? f.ResolutionText : "—");
            lines.Add(L.T("stats.capture", hasSignal ? Fps(_statsCalc.CaptureFps) : na));
            lines.Add(L.T("stats.display", hasSignal ? Fps(_statsCalc.DisplayFps) : na));
            lines.Add(L.T("stats.dropped", hasSignal && _statsCalc.DroppedTotal >= 0 ? _statsCalc.DroppedTotal.ToString(L.Culture) : na));
            lines.Add(L.T("stats.format", f != null && !string.IsNullOrEmpty(f.Subtype) ? f.Subtype : na));
            lines.Add(L.T("stats.audio", AudioStatsText(na)));
            lines.Add(L.T("stats.state", L.T(state)));

            _statsOverlay.SetLines(lines.ToArray());
            if (!_statsOverlay.Visible)
            {
                UpdateOverlayPositions();
                _statsOverlay.Show();
            }
        }

        /// <summary>
        /// Off when no input is selected, unavailable without a data counter, otherwise no-data or
        /// silent after 2 s, else sample rate, channels and peak in dB. 20·log10 of the peak: 0.5
        /// gives -6.02, shown "-6"; 1 gives 0; exactly 0 shows "-∞". A 48000 Hz rate shows as "48".
        /// </summary>
        string AudioStatsText(string na)
        {
            if (EffectiveAudioId == null) return L.T("stats.audioOff");
            if (!_audio.Active || _audio.PacketsPerSecond < 0)
                return na;   // audio is on but we didn't get any data counter
            if (_audio.NoDataSeconds >= 2) return L.T("stats.audioNoData");
            if (_audio.SilentSeconds >= 2) return L.T("stats.audioSilent");
            float peak = _audio.Peak;
            string db = peak > 0
                ? (20 * Math.Log10(peak)).ToString("0", L.Culture)
                : (peak == 0f ? "-∞" : na);
            return L.T("stats.audioLevel",
                (_audio.SampleRate / 1000.0).ToString("0.#", L.Culture),
                _audio.Channels,
                db);
        }

        // ------------------------------------------------------- screenshot

        /// <summary>Saves the last delivered frame to the "Pictures/Easy Capture" folder (PNG).</summary>
        void TakeScreenshot()
        {
            // Only a running graph in the Running state has a frame worth saving.
            if (!_capture.Running || _state != VState.Running)
            {
                Flash(delegate { return L.T("shot.noVideo"); });
                return;
            }
            // The frame is taken on the UI thread; ownership passes to the worker, which disposes
            // it in finally.
            Bitmap frame = _capture.GetCurrentFrame();
            if (frame == null)
            {
                Flash(delegate { return L.T("shot.noFrame"); });
                return;
            }
            string folder = ScreenshotFolder;
            // PNG encoding takes time at high resolutions: it doesn't freeze the UI.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string file = null, err = null;
                try
                {
                    System.IO.Directory.CreateDirectory(folder);
                    // Names are per second; if that file exists, "_2", "_3" and so on are appended
                    // until a free name is found.
                    string name = "EasyCapture_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                    string path = System.IO.Path.Combine(folder, name + ".png");
                    for (int i = 2; System.IO.File.Exists(path); i++)
                        path = System.IO.Path.Combine(folder, name + "_" + i + ".png");
                    frame.Save(path, ImageFormat.Png);
                    file = System.IO.Path.GetFileName(path);
                }
                catch (Exception ex) { err = ex.Message; }
                finally { frame.Dispose(); }
                try
                {
                    // The result is posted back to the UI thread. If the form has closed
                    // meanwhile, BeginInvoke throws and the catch drops the message.
                    BeginInvoke((Action)(delegate
                    {
                        Flash(delegate { return file != null ? L.T("shot.saved", file) : L.T("shot.failed", err); });
                    }));
                }
                catch { }
            });
        }

        /// <summary>Folder where the screenshots are saved (created on demand).</summary>
        static string ScreenshotFolder
        {
            // Under the user's Pictures folder; callers create it before use.
            get { return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Easy Capture"); }
        }

        void OpenScreenshotFolder()
        {
            try
            {
                System.IO.Directory.CreateDirectory(ScreenshotFolder);
                // Shell execute opens the folder in the default file browser; failures are
                // reported as a flash with the exception text.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = ScreenshotFolder,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                string m = ex.Message;
                Flash(delegate { return L.T("folder.failed", m); });
            }
        }

        // ------------------------------------------------------- fullscreen

        /// <summary>
        /// Applies the window state according to _fullscreen/_borderless/_floating:
        /// the system border only in the normal mode.
        /// </summary>
        void ApplyChrome()
        {
            bool widget = !_fullscreen && !_borderless && !_floating;
            SuspendLayout();
            _panel.Visible = widget && _panelOpen;
            FormBorderStyle = widget ? FormBorderStyle.Sizable : FormBorderStyle.None;
            _video.BorderlessHost = (_borderless || _floating) && !_fullscreen;
            ResumeLayout();
            if (!widget && _bar.Visible) _bar.Hide();
            if (widget && IsHandleCreated) Theme.DarkTitleBar(Handle);   // the border change resets the title bar colors
            UpdateOverlayPositions();
            UpdateFloatingControls();
        }

        void ToggleBorderless()
        {
            if (_fullscreen) ToggleFullscreen();
            if (_floating) ToggleFloating();
            // Changing the border style makes the system resize the window to account for the
            // frame, so the previous bounds are reapplied when the window was normal.
            Rectangle keep = Bounds;                       // the system recomposes the size with the frame change
            bool wasNormal = WindowState == FormWindowState.Normal;
            _borderless = !_borderless;
            ApplyChrome();
            if (wasNormal) Bounds = keep;                  // we keep the same area
            if (!_borderless) Flash(delegate { return L.T("flash.normalMode"); }, 1500);
        }

        // ------------------------------------------------------- floating window

        void ToggleFloating()
        {
            if (!_floating)
            {
                if (_fullscreen) ToggleFullscreen();
                // Borderless is cleared directly rather than toggled, avoiding the flash and
                // bounds restore of ToggleBorderless.
                if (_borderless) { _borderless = false; ApplyChrome(); }   // the borders are irrelevant on the thumbnail
                _normalState = WindowState;
                // RestoreBounds is used when maximized or minimized so the remembered size is the
                // normal one, not the full screen.
                _normalBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                _normalMinSize = MinimumSize;
                _floating = true;
                if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
                MinimumSize = new Size(Theme.S(240), Theme.S(135));
                ApplyChrome();
                Bounds = FloatingBounds();
                TopMost = _settings.FloatTopMost;   // we don't touch the "normal" preference
                _floatLastWanted = Environment.TickCount;
                UpdateFloatingControls();
            }
            else
            {
                SaveFloatingBounds();
                _floating = false;
                _floatControls.Hide();
                MinimumSize = _normalMinSize.IsEmpty ? new Size(Theme.S(560), Theme.S(380)) : _normalMinSize;
                ApplyChrome();
                Bounds = _normalBounds;
                WindowState = _normalState;
                TopMost = _settings.TopMost;
                Flash(delegate { return L.T("flash.normalMode"); }, 1500);
            }
            Activate();
            _video.Focus();            // window drag is done with the mouse on the video
            UpdateBarVisibility();
            UpdateStats();
        }

        /// <summary>Position and size of the thumbnail (restored or near the bottom right corner).</summary>
        Rectangle FloatingBounds()
        {
            Screen scr = Screen.FromControl(this);
            Rectangle wa = scr.WorkingArea;
            Rectangle r;
            if (_settings.FloatX != int.MinValue && _settings.FloatW >= Theme.S(200) && _settings.FloatH >= Theme.S(100))
                r = new Rectangle(_settings.FloatX, _settings.FloatY, _settings.FloatW, _settings.FloatH);
            else
            {
                int w = Math.Max(Theme.S(320), wa.Width * 30 / 100);
                int h = (int)Math.Round(w / VideoAspect());
                r = new Rectangle(wa.Right - w - Theme.S(24), wa.Bottom - h - Theme.S(24), w, h);
            }
            var screens = new List<Rectangle>();
            foreach (Screen s in Screen.AllScreens) screens.Add(s.WorkingArea);
            return WindowPlacement.EnsureVisible(r, screens.ToArray(), wa, 80);
        }

        void SaveFloatingBounds()
        {
            // Only a normal-state floating window has meaningful thumbnail bounds to save.
            if (!_floating || WindowState != FormWindowState.Normal) return;
            Rectangle b = Bounds;
            _settings.FloatX = b.X;
            _settings.FloatY = b.Y;
            _settings.FloatW = b.Width;
            _settings.FloatH = b.Height;
            _settings.Save();
        }

        /// <summary>
        /// Entering leaves floating mode, records the current window, forces Normal state so
        /// explicit bounds apply, and covers the screen's full bounds, taskbar included; the cursor
        /// timer then starts hiding an idle pointer. Leaving shows the cursor and restores bounds
        /// before state.
        /// </summary>
        void ToggleFullscreen()
        {
            if (!_fullscreen)
            {
                if (_floating) ToggleFloating();
                _prevState = WindowState;
                _prevBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                Rectangle b = Screen.FromControl(this).Bounds;   // whole screen (taskbar included)
                _fullscreen = true;
                if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
                ApplyChrome();
                Bounds = b;
                _mouseIdleMs = 0;
                _lastMouse = Cursor.Position;
                _cursorTimer.Start();
            }
            else
            {
                _cursorTimer.Stop();
                ShowCursorAgain();
                _fullscreen = false;
                ApplyChrome();
                Bounds = _prevBounds;
                WindowState = _prevState;
            }
            Activate();
            _video.Focus();
            UpdateBarVisibility();
            UpdateStats();
        }

        /// <summary>
        /// Runs every 500 ms in fullscreen; four ticks without movement reach 2000 ms and hide the
        /// cursor, but only while this form is active and the menu is closed.
        /// </summary>
        void OnCursorTick(object sender, EventArgs e)
        {
            Point p = Cursor.Position;
            if (p != _lastMouse)
            {
                _lastMouse = p;
                _mouseIdleMs = 0;
                ShowCursorAgain();
                return;
            }
            _mouseIdleMs += _cursorTimer.Interval;
            if (_mouseIdleMs >= 2000 && !_cursorHidden && Form.ActiveForm == this && !_videoMenu.Visible)
            {
                // Cursor.Hide and Show adjust a display counter, so the _cursorHidden flag keeps
                // the calls paired.
                Cursor.Hide();
                _cursorHidden = true;
            }
        }

        void ShowCursorAgain()
        {
            if (_cursorHidden)
            {
                Cursor.Show();
                _cursorHidden = false;
            }
        }

        // ------------------------------------------------------- persistence

        /// <summary>Restores the size and position on open (moving it back if that screen no longer exists).</summary>
        void RestoreWindow()
        {
            Settings s = _settings;
            if (s.WinX == int.MinValue || s.WinW < 300 || s.WinH < 200) return;
            Rectangle r = new Rectangle(s.WinX, s.WinY, s.WinW, s.WinH);
            var screens = new List<Rectangle>();
            foreach (Screen scr in Screen.AllScreens) screens.Add(scr.WorkingArea);
            Rectangle fixedR = WindowPlacement.EnsureVisible(r, screens.ToArray(), Screen.PrimaryScreen.WorkingArea, 120);
            StartPosition = FormStartPosition.Manual;
            Bounds = fixedR;
            if (s.WinMax) WindowState = FormWindowState.Maximized;
        }

        /// <summary>
        /// Records the normal-mode window even when closing in floating or fullscreen mode, using
        /// the bounds saved on entering that mode; zero or negative sizes are not stored.
        /// </summary>
        void SaveWindow()
        {
            Rectangle normal;
            bool maximized;
            if (_floating)
            {
                SaveFloatingBounds();
                normal = _normalBounds;   // we save the normal window behind the thumbnail
                maximized = _normalState == FormWindowState.Maximized;
            }
            else if (_fullscreen)
            {
                normal = _prevBounds;
                maximized = _prevState == FormWindowState.Maximized;
            }
            else
            {
                normal = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                maximized = WindowState == FormWindowState.Maximized;
            }
            if (normal.Width <= 0 || normal.Height <= 0) return;
            _settings.WinX = normal.X;
            _settings.WinY = normal.Y;
            _settings.WinW = normal.Width;
            _settings.WinH = normal.Height;
            _settings.WinMax = maximized;
            // _settings.Save() is done later at closing
        }

        /// <summary>Don't let the computer go to sleep while the video is showing.</summary>
        bool _awake;
        /// <summary>
        /// The API is only called on a change of state. On sets the continuous, display-required
        /// and system-required flags together; off passes only the continuous flag, clearing the
        /// requirement. A failure of the call is ignored.
        /// </summary>
        void KeepAwake(bool on)
        {
            if (on == _awake) return;
            _awake = on;
            try
            {
                SetThreadExecutionState(on ? 0x80000000u | 0x00000002u | 0x00000001u : 0x80000000u);
            }
            catch { }
        }
    }
}
