/*
 * Drives the whole application end to end through MainForm. Each test builds an AppHarness from
 * concatenated text blocks that describe fake devices, opens the form, and waits for capture to
 * run. It then works the controls and checks the status text, private fields read by reflection,
 * and the settings that Settings.Load reads back from disk. Hardware changes come from choosing
 * which blocks to join, or from rewriting the harness's devices file while the app runs. Effects
 * that arrive later are polled with WaitFor and a time limit, and the registry or language changes
 * a test makes are undone in finally blocks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EasyCapture.Ui;
using Microsoft.Win32;
using Xunit;

namespace EasyCapture.Tests
{
    /// <summary>One test for each job of the program, run through MainForm as Program.Main starts it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Default hardware is the card, the audio input that goes with it, a microphone and an
        /// output, in that order. Tests that need a device to be absent join only some of these
        /// blocks.
        /// </summary>
        const string Devices = AppHarness.CardBlock + AppHarness.InputBlock + AppHarness.MicBlock + AppHarness.OutputBlock;
        /// <summary>
        /// A second card in the text format the harness reads: a name line, then indented path and
        /// format lines. ChooseVideoDevice expects its 1280x720 60 YUY2 format in the status, and
        /// the vid_0fd9 part of its path in the saved key.
        /// </summary>
        const string SecondCard = "video: HD60 S\n  path: \\\\?\\usb#vid_0fd9&pid_006d#5&2c3d&0&2#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\\global\n  format: 1280x720 60 YUY2\n";

        static DarkCombo Combo(AppHarness app, Func<OptionsPanel, DarkCombo> pick) { return pick(app.Panel); }

        /// <summary>
        /// Finds the item whose ToString equals the text exactly and sets SelectedIndex, so the
        /// app's SelectedIndexChanged handlers react as they would to a pick from the list.
        /// </summary>
        static void Choose(DarkCombo combo, string text)
        {
            AppHarness.Ui(() =>
            {
                int i = combo.Items.Cast<object>().ToList().FindIndex(o => o.ToString() == text);
                // FindIndex gives -1 when nothing matches, so the test fails here and names the
                // missing text instead of selecting item -1.
                Assert.True(i >= 0, "no item " + text);
                combo.SelectedIndex = i;
            });
        }

        [Fact]
        public void StartAndWatch_OpensTheFirstCardAndShowsItsVideo()
        {
            // Open returns the harness itself, so the using block disposes it even when an
            // assertion throws.
            using (var app = new AppHarness(Devices).Open())
            {
                app.WaitRunning();
                // The status line leads with width × height · rate · subtype of the running
                // format, and the default card runs 1920 × 1080 at 60 in MJPG.
                Assert.StartsWith("1920 × 1080 · 60 FPS · MJPG", app.Status);
                // The VideoPanel is read from the form's private _video field; ShowVideo true
                // means the panel is in its video state.
                Assert.True(AppHarness.Ui(() => ((VideoPanel)app.Field("_video")).ShowVideo));
            }
        }

        [Fact]
        public void ChooseVideoDevice_RestartsOnItAndSavesTheChoice()
        {
            // The second card is appended after the default blocks, so the first card is still the
            // one opened at start.
            using (var app = new AppHarness(Devices + SecondCard).Open())
            {
                app.WaitRunning();
                Choose(app.Panel.Video, "HD60 S");
                // The wait needs both the new format and the word receiving, so it proves that
                // frames come from the new card, not just that the text changed.
                app.WaitFor(() => app.Status.StartsWith("1280 × 720 · 60 FPS · YUY2") && app.Status.Contains("receiving"));
                // Settings.Load reads the file again, which proves the choice was written to disk:
                // the display name and a key that carries the USB id from the card's path.
                Assert.Equal("HD60 S", Settings.Load().VideoName);
                Assert.Contains("vid_0fd9", Settings.Load().VideoKey);
            }
        }

        [Fact]
        public void AudioPassthrough_PlaysTheMatchedInputAndStopsOnNoAudio()
        {
            using (var app = new AppHarness(Devices).Open())
            {
                app.WaitRunning();
                // With no manual choice, the audio combo shows an automatic entry that names the
                // input matched to the card.
                Assert.Equal("Automatic: Digital Audio Interface (USB3.0 Capture)", AppHarness.Ui(() => app.Panel.AudioInput.SelectedItem.ToString()));
                // Waits until the output length passes 48000 × 8 written, allowing up to 10
                // seconds.
                app.WaitFor(() => app.WavLength > 48000 * 8, 10000, "sound on the output");
                // A peak of 0.5 is about -6 dB (20·log10 0.5 ≈ -6.02), the level the statistics
                // test reads from the same input.
                Assert.InRange(app.RecentPeak(), 0.48, 0.52);

                Choose(app.Panel.AudioInput, "No audio");
                // Choosing No audio must stop the passthrough at once. It is saved as a manual
                // choice with "-" as the id, so the automatic match is not applied again.
                Assert.False(AppHarness.Ui(() => ((AudioPassthrough)app.Field("_audio")).Running));
                Assert.True(Settings.Load().AudioManual);
                Assert.Equal("-", Settings.Load().AudioId);
            }
        }

        [Fact]
        public void VolumeAndMute_KeepBothSlidersInStepAndApplyToTheSound()
        {
            using (var app = new AppHarness(Devices).Open())
            {
                app.WaitRunning();
                AppHarness.Ui(() => app.Bar.Volume.Value = 50);
                // Moving the bottom bar's slider must move the panel's slider to the same value.
                Assert.Equal(50, AppHarness.Ui(() => app.Panel.Volume.Value));
                // 50 % is a quarter of the amplitude on the squared curve.
                app.WaitFor(() => Math.Abs(app.RecentPeak() - 0.125) < 0.01, 5000, "quieter sound");

                // One click on the bar's mute button must reach the panel's text, the panel's
                // toggle, the sound and the saved setting.
                AppHarness.Click(app.Bar.Mute);
                Assert.Equal("Muted", AppHarness.Ui(() => app.Panel.Percent.Text));
                Assert.True(AppHarness.Ui(() => app.Panel.Mute.Active));
                // Polls for an exact zero peak, because muting silences the output instead of just
                // lowering it.
                app.WaitFor(() => app.RecentPeak() == 0, 5000, "silence");
                Assert.True(Settings.Load().Muted);
            }
        }

        [Fact]
        public void VideoFormat_ManualChoiceAndRefusedFormatFallBack()
        {
            using (var app = new AppHarness(Devices).Open())
            {
                app.WaitRunning();
                // The automatic entry names the resolution that the automatic choice picked.
                Assert.Equal("Automatic (1920 × 1080)", AppHarness.Ui(() => app.Panel.Resolution.SelectedItem.ToString()));
                // Automatic quality is switched off first, so the manual resolution and rate picks
                // below drive the format.
                AppHarness.Ui(() => app.Panel.AutoQuality.Checked = false);
                Choose(app.Panel.Resolution, "1280 × 720");
                app.WaitFor(() => app.Status.StartsWith("1280 × 720 · 60 FPS · YUY2"));
                // The rate changes on its own; the wait checks that 1280 × 720 stays.
                Choose(app.Panel.Fps, "30 FPS");
                app.WaitFor(() => app.Status.StartsWith("1280 × 720 · 30 FPS"));

                // The card refuses 4K, so the automatic format runs and a message says which.
                Choose(app.Panel.Resolution, "3840 × 2160");
                app.WaitFor(() => app.Status.Contains("did not work; using 1920 × 1080 at 60 FPS"));
                // The saved width stays 3840: the user's choice is kept even though the automatic
                // format is the one running.
                Assert.Equal(3840, Settings.Load().Width);
            }
        }

        [Fact]
        public void LowLatency_SwitchRebuildsTheGraphWithAClock()
        {
            using (var app = new AppHarness(Devices).Open())
            {
                app.WaitRunning();
                // Reaches through _capture, then its _graph, to the NoClock flag. It is wrapped in
                // a Func so that each call reads the current graph after a rebuild.
                Func<bool> noClock = () => AppHarness.Ui(() => (bool)AppHarness.Field(AppHarness.Field(app.Field("_capture"), "_graph"), "NoClock"));
                // Low latency is on by default: the status says so and the graph runs without a
                // clock.
                Assert.Contains("low latency", app.Status);
                Assert.True(noClock());
                AppHarness.Ui(() => app.Panel.LowLatency.Checked = false);
                // Unchecking rebuilds the capture, so the test waits for it to run again before
                // reading the new graph.
                app.WaitRunning();
                Assert.DoesNotContain("low latency", app.Status);
                Assert.False(noClock());
                // The audio passthrough follows the same switch.
                Assert.False(((AudioPassthrough)app.Field("_audio")).LowLatency);
                Assert.False(Settings.Load().LowLatency);
            }
        }

        [Fact]
        public void WindowModes_FullscreenBorderlessAndFloatingLeaveOneByOneWithEsc()
        {
            using (var app = new AppHarness(Devices).Open())
            {
                app.WaitRunning();
                // The normal bounds are kept so they can be compared after floating mode is left.
                Rectangle normal = AppHarness.Ui(() => app.Form.Bounds);
                app.Key(Keys.F11);
                // F11 makes the form cover exactly the screen it is on, with no border.
                Assert.Equal(AppHarness.Ui(() => Screen.FromControl(app.Form).Bounds), AppHarness.Ui(() => app.Form.Bounds));
                Assert.Equal(FormBorderStyle.None, AppHarness.Ui(() => app.Form.FormBorderStyle));
                app.Key(Keys.Escape);
                Assert.Equal(FormBorderStyle.Sizable, AppHarness.Ui(() => app.Form.FormBorderStyle));

                // F9 turns on borderless mode, tracked in _borderless, and Esc turns it off again.
                app.Key(Keys.F9);
                Assert.True((bool)app.Field("_borderless"));
                Assert.Equal(FormBorderStyle.None, AppHarness.Ui(() => app.Form.FormBorderStyle));
                app.Key(Keys.Escape);
                Assert.False((bool)app.Field("_borderless"));

                // Floating mode is entered through the context menu item.
                AppHarness.Ui(() => app.MenuItem("_cmFloating").PerformClick());
                Rectangle f = AppHarness.Ui(() => app.Form.Bounds);
                // The floating window keeps roughly the video's 16:9 shape (16/9 ≈ 1.78) and stays
                // on top.
                Assert.InRange((double)f.Width / f.Height, 1.74, 1.81);
                Assert.True(AppHarness.Ui(() => app.Form.TopMost));
                app.Key(Keys.Escape);
                Assert.False((bool)app.Field("_floating"));
                // Esc leaves floating mode and restores the normal size, while the floating width
                // is saved for the next time.
                Assert.Equal(normal.Size, AppHarness.Ui(() => app.Form.Bounds.Size));
                Assert.Equal(f.Width, Settings.Load().FloatW);
            }
        }

        [Fact]
        public void Screenshot_SavesTheCurrentFrameAsPng()
        {
            using (var app = new AppHarness(Devices).Open())
            {
                app.WaitRunning();
                app.Key(Keys.F12);
                // Screenshots go to Pictures/Easy Capture under the harness's folder.
                string folder = Path.Combine(app.Folder, "Pictures", "Easy Capture");
                // Waits for exactly one matching PNG and for the status that names it, since
                // saving finishes after the key press.
                app.WaitFor(() => Directory.Exists(folder) && Directory.GetFiles(folder, "EasyCapture_*.png").Length == 1
                    && app.Status.StartsWith("Screenshot saved: EasyCapture_"), 10000, "screenshot");
                using (var png = new Bitmap(Directory.GetFiles(folder)[0]))
                {
                    Assert.Equal(new Size(1920, 1080), png.Size);
                    // Corner samples check the colour bars: white at the far left and blue near
                    // the right edge.
                    Assert.Equal(Color.White.ToArgb(), png.GetPixel(10, 10).ToArgb());   // the first colour bar
                    Assert.Equal(Color.Blue.ToArgb(), png.GetPixel(1600, 10).ToArgb());
                    // The moving marker sits in the lower part of the picture, so the frame is upright.
                    Func<int, bool> likeTop = y => Enumerable.Range(0, 1920).All(x => png.GetPixel(x, y) == png.GetPixel(x, 10));
                    Assert.True(likeTop(200));
                    Assert.False(likeTop(870));
                }
                // The open-folder button is clicked to check it runs without harm; the folder must
                // still exist afterwards.
                AppHarness.Click(app.Panel.OpenFolder);
                Assert.True(Directory.Exists(folder));
            }
        }

        [Fact]
        public void StatisticsOverlay_ShowsResolutionRatesFormatAudioAndState()
        {
            using (var app = new AppHarness(Devices).Open())
            {
                app.WaitRunning();
                AppHarness.Ui(() => app.Panel.ShowStats.Checked = true);
                var overlay = (StatsOverlay)app.Field("_statsOverlay");
                Func<string[]> lines = () => (string[])AppHarness.Field(overlay, "_lines");
                app.WaitFor(() => lines().Length == 7 && lines()[1] != "Capture: n/a FPS", 6000, "stats");
                string[] l = AppHarness.Ui(lines);
                Assert.True(AppHarness.Ui(() => overlay.Visible));
                Assert.Equal("1920 × 1080", l[0]);
                Assert.InRange(double.Parse(l[1].Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture), 50, 65);
                Assert.Equal("Format: MJPG", l[4]);
                // -6 dB matches the 0.5 peak of the test input.
                Assert.StartsWith("Audio: 48 kHz · 2 ch · -6 dB", l[5]);
                Assert.Equal("State: connected", l[6]);
            }
        }

        [Fact]
        public void Language_SwitchesEveryTextAtOnce()
        {
            using (var app = new AppHarness(Devices).Open())
            {
                app.WaitRunning();
                try
                {
                    // The finally block below switches back to English even if an assert fails, so
                    // later tests see English texts.
                    Choose(app.Panel.Language, "Spanish");
                    Assert.Equal("Pantalla completa", AppHarness.Ui(() => app.MenuItem("_cmFullscreen").Text));
                    Assert.Equal("Silenciar", AppHarness.Ui(() => ((ToolTip)app.Field("_tips")).GetToolTip(app.Bar.Mute)));
                    // Section headers are translated as well; Vídeo is the Spanish header.
                    Assert.Contains(AppHarness.Ui(() => app.Panel.Controls.OfType<SectionHeader>().Select(h => h.Text).ToList()), t => t == "Vídeo");
                    // The status text is rebuilt in the new language too.
                    app.WaitFor(() => app.Status.Contains("recibiendo"));
                    Assert.Equal("es", Settings.Load().Language);
                }
                finally
                {
                    // English is chosen by its Spanish name, because the combo's items are
                    // translated while Spanish is active.
                    Choose(app.Panel.Language, "Inglés");
                }
                Assert.Equal("Fullscreen", AppHarness.Ui(() => app.MenuItem("_cmFullscreen").Text));
            }
        }

        [Fact]
        public void Settings_OldIniIsImportedAndTheWindowRestoredThenSavedAsJson()
        {
            // An old key=value ini with a fixed format and a window rectangle. The harness's setup
            // callback writes it into the folder before the app opens.
            string ini = "VideoKey=" + AppHarness.Card + "\nWidth=1280\nHeight=720\nFps=30\nWinX=40\nWinY=30\nWinW=900\nWinH=600\n";
            using (var app = new AppHarness(Devices, folder => File.WriteAllText(Path.Combine(folder, "settings.ini"), ini)).Open())
            {
                app.WaitFor(() => app.Status.StartsWith("1280 × 720 · 30 FPS"));
                // The window opens at exactly the rectangle from the ini.
                Assert.Equal(new Rectangle(40, 30, 900, 600), AppHarness.Ui(() => app.Form.Bounds));
                // Closing the form saves. AutoFormat is false because the ini gave an explicit
                // format, and the new file is settings.json.
                AppHarness.Ui(() => app.Form.Close());
                Settings saved = Settings.Load();
                Assert.False(saved.AutoFormat);
                Assert.Equal(1280, saved.Width);
                Assert.Equal(900, saved.WinW);
                Assert.True(File.Exists(Path.Combine(Settings.Folder, "settings.json")));
            }
        }

        [Fact]
        public void LosingTheCard_DisconnectsAndReconnectsOrWaitsForAClick()
        {
            using (var app = new AppHarness(Devices).Open())
            {
                app.WaitRunning();
                // Rewriting the devices file without the card block removes the card while the app
                // runs. Writing it back lets automatic reconnect restore capture.
                File.WriteAllText(app.DevicesFile, AppHarness.InputBlock + AppHarness.OutputBlock);
                app.WaitFor(() => app.State == "Disconnected" && app.Status == "Disconnected", 8000, "Disconnected");
                File.WriteAllText(app.DevicesFile, Devices);
                app.WaitRunning();

                // With automatic reconnect off, the card's return is not enough. After 4.5 s the
                // state is still Disconnected, and only a click on the video panel resumes.
                AppHarness.Ui(() => app.Panel.AutoReconnect.Checked = false);
                File.WriteAllText(app.DevicesFile, AppHarness.InputBlock + AppHarness.OutputBlock);
                app.WaitFor(() => app.State == "Disconnected", 8000, "Disconnected");
                Assert.Equal("The capture card was disconnected. Click to resume.", AppHarness.Ui(() => (string)AppHarness.Field(app.Field("_video"), "_detail")));
                File.WriteAllText(app.DevicesFile, Devices);
                System.Threading.Thread.Sleep(4500);
                Assert.Equal("Disconnected", app.State);
                AppHarness.Click((Control)app.Field("_video"));
                app.WaitRunning();
            }
        }

        [Fact]
        public void AudioHints_NoMatchingInputAndMicrophoneBlocked()
        {
            // The per-user microphone consent key of Windows. Value is set to Deny before Open so
            // the app starts with the microphone blocked, and the finally deletes the key tree
            // without throwing if it is gone.
            const string key = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";
            // No input block is joined, so the card has no matching audio input and the not-found
            // hint is expected.
            using (var app = new AppHarness(AppHarness.CardBlock + AppHarness.MicBlock + AppHarness.OutputBlock))
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("Value", "Deny");
                try
                {
                    app.Open();
                    app.WaitFor(() => app.State == "Running" && app.Status.Contains("audio input was not found"), 10000, "not found hint");
                    // The privacy hint is not shown for a missing input; it appears only once the
                    // blocked microphone is chosen.
                    Assert.False((bool)AppHarness.Field(app.Panel, "_privacyShown"));
                    Choose(app.Panel.AudioInput, "Microphone (Realtek)");
                    app.WaitFor(() => (bool)AppHarness.Field(app.Panel, "_privacyShown"), 5000, "privacy hint");
                    Assert.Equal("Windows blocks the microphone for desktop apps", AppHarness.Ui(() => ((Control)AppHarness.Field(app.Panel, "_hint")).Text));
                }
                finally { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
            }
        }

        [Fact]
        public void About_OpensAModalDialogWithTheVersion()
        {
            using (var app = new AppHarness(Devices).Open())
            {
                // The click is started with UiAsync and then polled for, so the test keeps going
                // while the click is still showing the dialog.
                AppHarness.UiAsync(() => app.MenuItem("_cmAbout").PerformClick());
                app.WaitFor(() => Application.OpenForms.OfType<AboutDialog>().Any(f => f.Visible), 5000, "about dialog");
                AppHarness.Ui(() =>
                {
                    AboutDialog d = Application.OpenForms.OfType<AboutDialog>().First();
                    Assert.Equal("About", d.Text);
                    Assert.Equal("3.0.2", AppHarness.Field(d, "_version"));
                    ((Button)d.AcceptButton).PerformClick();
                });
                app.WaitFor(() => !Application.OpenForms.OfType<AboutDialog>().Any(), 5000, "dialog closed");
            }
        }
    }
}
