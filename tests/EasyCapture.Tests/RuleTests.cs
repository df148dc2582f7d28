/*
 * Unit tests for the rules inside the program's parts, one class per part. They cover rate
 * statistics, format choice and enumeration, matching audio to a card, loading settings,
 * translation tables, the custom controls, volume and peak reading, and window geometry. Most
 * tests call the types directly with handmade inputs. Private members are reached through
 * AppHarness.Field, AppHarness.Call or reflection, and device lists come from a text file set with
 * AppHarness.UseDevicesFile. Tests that change shared state, such as Settings.Folder, the language
 * preference or the Changed event, set it back or remove what they made in Dispose or finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using EasyCapture.Native;
using EasyCapture.Ui;
using Xunit;

namespace EasyCapture.Tests
{
    public class StatsCalculatorTests
    {
        /// <summary>
        /// Builds one counter sample; -1 in a counter means the counter is not available, as the
        /// tests below use it.
        /// </summary>
        static StatsSample S(long ticks, long drawn, long rdrop, long delivered, long cdrop)
        {
            return new StatsSample { Ticks = ticks, Drawn = drawn, RendererDropped = rdrop, Delivered = delivered, CaptureDropped = cdrop };
        }

        [Fact]
        public void RatesComeFromDeviceCountersOverTheWholeInterval()
        {
            // The constructor argument acts as ticks per second: 30 delivered over 500 ticks gives
            // 60.
            var c = new StatsCalculator(1000);
            c.Add(S(0, 0, 0, 0, 3));
            c.Add(S(100, 5, 0, 5, 3));        // under a quarter second: ignored
            Assert.Equal(-1, c.CaptureFps);
            c.Add(S(500, 29, 1, 30, 5));
            // Rates come from the first sample and the last accepted one: delivered 30−0 over 500
            // ticks is 60, drawn 29−0 is 58.
            Assert.Equal(60, c.CaptureFps);
            Assert.Equal(58, c.DisplayFps);
            Assert.True(c.CaptureFromDevice);
            // Dropped counts are summed since the first sample: capture 5−3 = 2 plus renderer 1−0
            // = 1.
            Assert.Equal(3, c.DroppedTotal);   // 2 capture + 1 renderer since the start
        }

        [Fact]
        public void WithoutDeliveryCountsCaptureIsEstimatedFromTheRenderer()
        {
            var c = new StatsCalculator(1000);
            c.Add(S(0, 10, 2, -1, -1));
            c.Add(S(1000, 40, 7, -1, -1));
            // Without delivery counts, capture is drawn plus renderer drops: (40−10) + (7−2) = 35
            // over 1000 ticks.
            Assert.Equal(35, c.CaptureFps);
            Assert.False(c.CaptureFromDevice);
            Assert.Equal(5, c.DroppedTotal);
        }

        [Fact]
        public void ACounterGoingBackRestartsAndNoCountersResetToUnknown()
        {
            var c = new StatsCalculator(1000);
            c.Add(S(0, 100, 0, 100, 0));
            c.Add(S(1000, 160, 0, 160, 0));
            // Drawn and delivered fall from 160 to 10, so the interval restarts at this sample and
            // the rate becomes unknown.
            c.Add(S(2000, 10, 0, 10, 0));
            Assert.Equal(-1, c.CaptureFps);
            c.Add(S(3000, 40, 0, 40, 0));
            // Counted from the restart: 40−10 = 30 over 1000 ticks.
            Assert.Equal(30, c.CaptureFps);
            // A sample with every counter unavailable turns the display rate and the drop total
            // back to unknown.
            c.Add(S(4000, -1, -1, -1, -1));
            Assert.Equal(-1, c.DisplayFps);
            Assert.Equal(-1, c.DroppedTotal);
        }
    }

    public class FormatTests
    {
        static VideoFormat F(int w, int h, double fps, int score = 0)
        {
            // Interval is in 100 ns units, 1e7 / fps rounded, so 60 FPS gives 166667.
            return new VideoFormat { Width = w, Height = h, Interval = (long)Math.Round(1e7 / fps), Score = score, Subtype = "YUY2" };
        }

        [Fact]
        public void AutoPrefersTheLargestHdFormatAtFiftyOrMoreFps()
        {
            var f1080p30 = F(1920, 1080, 30); var f720p60 = F(1280, 720, 60); var f4k = F(3840, 2160, 60);
            // 4K is above 1080 and 1080p30 is below fifty, which leaves 720p60.
            Assert.Same(f720p60, FormatSelector.Auto(new List<VideoFormat> { f4k, f1080p30, f720p60 }));
            var mjpg = F(1920, 1080, 60, 2); var yuy = F(1920, 1080, 60, 0);
            // For the same size and rate, the entry with Score 0 is chosen over Score 2.
            Assert.Same(yuy, FormatSelector.Auto(new List<VideoFormat> { mjpg, yuy }));
            // Without a fast HD format the largest wins; above 1080 only when nothing else is offered.
            Assert.Same(f1080p30, FormatSelector.Auto(new List<VideoFormat> { F(640, 480, 60), f1080p30 }));
            Assert.Same(f4k, FormatSelector.Auto(new List<VideoFormat> { f4k }));
            // An empty list gives null.
            Assert.Null(FormatSelector.Auto(new List<VideoFormat>()));
        }

        [Fact]
        public void FormatTexts()
        {
            // 30.01 gives an interval of 333222 and still shows as 30, while 333667 shows 29.97
            // with its decimals.
            Assert.Equal("30 FPS", F(1, 1, 30.01).FpsText);
            Assert.Equal("29.97 FPS", new VideoFormat { Interval = 333667 }.FpsText);
            Assert.Equal("1920 × 1080 @ 60 FPS (NV12)", new VideoFormat { Width = 1920, Height = 1080, Interval = 166667, Subtype = "NV12" }.ToString());
            // FpsKey is the rate as a number with two decimals, the same value used to tell rates
            // apart during enumeration.
            Assert.Equal(29.97, new VideoFormat { Interval = 333667 }.FpsKey);
        }

        /// <summary>A capture pin offering fixed capabilities, for VideoCapture's enumeration.</summary>
        sealed class Pin : IAMStreamConfig
        {
            /// <summary>
            /// Each tuple holds width, height, four-letter subtype, then the minimum and maximum
            /// frame interval in 100 ns units.
            /// </summary>
            public readonly List<Tuple<int, int, string, long, long>> Caps = new List<Tuple<int, int, string, long, long>>();
            /// <summary>
            /// 128 is the byte size of VIDEO_STREAM_CONFIG_CAPS, which the caller allocates and
            /// passes to GetStreamCaps.
            /// </summary>
            public int GetNumberOfCapabilities(out int count, out int size) { count = Caps.Count; size = 128; return 0; }
            public int GetStreamCaps(int index, out IntPtr pmt, IntPtr caps)
            {
                var c = Caps[index];
                // Builds an 88-byte VIDEOINFOHEADER, zeroed first because AllocCoTaskMem does not
                // clear memory. Offset 40 is AvgTimePerFrame; 52 and 56 are biWidth and biHeight
                // of the BITMAPINFOHEADER at 48.
                IntPtr vih = Marshal.AllocCoTaskMem(88);
                for (int i = 0; i < 88; i += 4) Marshal.WriteInt32(vih, i, 0);
                Marshal.WriteInt64(vih, 40, c.Item4);
                Marshal.WriteInt32(vih, 52, c.Item1);
                Marshal.WriteInt32(vih, 56, c.Item2);
                string s = c.Item3;
                // Packs the four subtype characters little-endian into the first field of the
                // subtype GUID; the remaining fields are fixed.
                Guid sub = new Guid(s[0] | s[1] << 8 | s[2] << 16 | s[3] << 24, 0, 0x10, 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71);
                var mt = new AMMediaType { majorType = DsGuids.MEDIATYPE_Video, subType = sub, formatType = DsGuids.FORMAT_VideoInfo, formatSize = 88, formatPtr = vih };
                // The media type is copied into CoTaskMem, and pmt points at that copy, as the
                // interface returns it.
                pmt = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(AMMediaType)));
                Marshal.StructureToPtr(mt, pmt, false);
                // Offsets 104 and 112 of VIDEO_STREAM_CONFIG_CAPS hold MinFrameInterval and
                // MaxFrameInterval, the span of rates the entry allows.
                Marshal.WriteInt64(caps, 104, c.Item4);
                Marshal.WriteInt64(caps, 112, c.Item5);
                return 0;
            }
            public int SetFormat(IntPtr pmt) { throw new NotImplementedException(); }
            public int GetFormat(out IntPtr pmt) { throw new NotImplementedException(); }
        }

        [Fact]
        public void EnumerationMergesSubtypesSplitsRangesAndSorts()
        {
            var pin = new Pin();
            pin.Caps.Add(Tuple.Create(1280, 720, "MJPG", 166667L, 166667L));
            pin.Caps.Add(Tuple.Create(1280, 720, "YUY2", 166667L, 400000L));   // 60 down to 25 FPS
            pin.Caps.Add(Tuple.Create(1920, 1080, "MJPG", 333333L, 333333L));
            pin.Caps.Add(Tuple.Create(1920, 1080, "YUY2", 2000000L, 2000000L)); // 5 FPS beside a normal rate
            List<VideoFormat> list = VideoCapture.EnumerateFormats(pin);
            // The YUY2 range from 166667 to 400000 splits into 60, 50, 30 and 25. The 5 FPS entry
            // at 1080 is left out because 30 FPS exists at that size. Sorting puts the larger size
            // first, then the higher rate.
            Assert.Equal(new[] { "1920x1080@30", "1280x720@60", "1280x720@50", "1280x720@30", "1280x720@25" },
                list.Select(f => f.Width + "x" + f.Height + "@" + f.FpsKey.ToString(CultureInfo.InvariantCulture)).ToArray());
            VideoFormat hd60 = list[1];
            // Where both subtypes offer 720p60, the listed entry is YUY2.
            Assert.Equal("YUY2", hd60.Subtype);
            // The alternatives' keys match the capability indices: 1 is the YUY2 entry and 0 the
            // MJPG one. The 50 FPS rate exists only in YUY2.
            Assert.Equal(new[] { 1, 0 }, hd60.Alternatives.Select(a => a.Key).ToArray());
            Assert.Equal(new[] { 1 }, list[2].Alternatives.Select(a => a.Key).ToArray());
        }

        [Fact]
        public void CascadeEndsWithTheDevicesOwnFormatWhenEveryFormatIsRefused()
        {
            // Every format of the device is marked refused, so each step of Start's attempts
            // fails.
            string file = AppHarness.UseDevicesFile("video: Cam\n  path: cam1\n  format: 1280x720 60 YUY2 refused\n  format: 640x480 30 YUY2 refused\n");
            List<VideoDevice> devs = Devices.GetVideoDevices();
            using (var cap = new VideoCapture())
            {
                cap.Start(devs[0], IntPtr.Zero, new Size(640, 360), IntPtr.Zero, 0, true, f => f.ToList());
                // After every attempt is refused, nothing is Current, but Delivered shows the
                // device still runs at 1280 wide, its first listed format.
                Assert.True(cap.UsedFallback);
                Assert.Null(cap.Current);
                Assert.Equal(1280, cap.Delivered.Width);
            }
            Devices.ReleaseVideoDevices(devs);
            File.Delete(file);
        }
    }

    public class DevicesTests
    {
        /// <summary>
        /// A video path carrying a USB vendor and product id and the instance part 7&amp;1a2b3c4d.
        /// </summary>
        const string Path1 = @"\\?\usb#vid_534d&pid_2109&mi_00#7&1a2b3c4d&0&0000#{65e8773d}\global";

        static AudioDevice A(string name, string hw = "") { return new AudioDevice { Name = name, Id = name, Hardware = hw }; }

        [Fact]
        public void MatchScoreNeedsTheUsbIdsAndPrefersTheSameInstance()
        {
            // The product id differs (2110), so the score is 0.
            Assert.Equal(0, Devices.MatchScore(Path1, @"USB\VID_534D&PID_2110&MI_02\7&1A2B3C4D&0&0002"));
            // Same vendor and product with a different instance gives 1; with the same instance it
            // gives 2. Case does not matter.
            Assert.Equal(1, Devices.MatchScore(Path1, @"USB\VID_534D&PID_2109&MI_02\7&99999999&0&0002"));
            Assert.Equal(2, Devices.MatchScore(Path1, @"USB\VID_534D&PID_2109&MI_02\7&1A2B3C4D&0&0002"));
            // A path without USB ids gives 0 whatever the other side holds.
            Assert.Equal(0, Devices.MatchScore("no usb ids", "vid_534d&pid_2109"));
            var video = new VideoDevice { Name = "Cam", Path = Path1 };
            var one = A("a", "USB\\VID_534D&PID_2109\\8&1&0&1");
            var two = A("b", "USB\\VID_534D&PID_2109\\7&1A2B3C4D&0&1");
            // two shares the video's instance, so its score of 2 beats one's 1.
            Assert.Same(two, Devices.MatchByHardware(new List<AudioDevice> { one, two }, video));
            // When both score 1, the first in the list is kept.
            Assert.Same(one, Devices.MatchByHardware(new List<AudioDevice> { one, A("c", one.Hardware) }, video));
        }

        [Fact]
        public void GuessFallsBackToKeywordsInPriorityThenToTheVideoName()
        {
            var video = new VideoDevice { Name = "Game Box #2", Path = "" };
            var mic = A("Microphone"); var hdmi = A("HDMI Audio"); var usb = A("USB Digital Audio");
            // The USB entry wins although it comes last, so keywords are tried in their own
            // priority, not in list order.
            Assert.Same(usb, Devices.GuessCaptureAudio(new List<AudioDevice> { mic, hdmi, usb }, video));
            var named = A("Line (Game Box)");
            // Line (Game Box) is found by the video name without its #2 suffix.
            Assert.Same(named, Devices.GuessCaptureAudio(new List<AudioDevice> { mic, named }, video));
            // Only a microphone gives no guess.
            Assert.Null(Devices.GuessCaptureAudio(new List<AudioDevice> { mic }, video));
        }

        [Fact]
        public void DuplicateVideoNamesAreNumbered()
        {
            string file = AppHarness.UseDevicesFile("video: Cam\n  path: p1\nvideo: Cam\n  path: p2\nvideo: Other\n");
            List<VideoDevice> devs = Devices.GetVideoDevices();
            // The second Cam gets #2, and Other, with no path line, uses its name as its Key.
            Assert.Equal(new[] { "Cam", "Cam #2", "Other" }, devs.Select(d => d.Name).ToArray());
            Assert.Equal("Other", devs[2].Key);
            Devices.ReleaseVideoDevices(devs);
            File.Delete(file);
        }
    }

    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Each test gets a fresh temp folder, because xUnit builds a new instance per test.
        /// Settings.Folder is pointed at it, and Dispose deletes it while ignoring errors.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "ecset-" + Guid.NewGuid().ToString("N"));
        public SettingsTests() { Directory.CreateDirectory(_folder); Settings.Folder = _folder; }
        public void Dispose() { try { Directory.Delete(_folder, true); } catch { } }
        string Json { get { return Path.Combine(_folder, "settings.json"); } }

        [Fact]
        public void JsonRoundTripKeepsValuesAndMissingMembersTakeDefaults()
        {
            var s = new Settings { VideoKey = "k", Volume = 42, Muted = true, Fps = 59.94, Language = "es", FloatX = 5 };
            s.Save();
            Settings r = Settings.Load();
            Assert.Equal(new object[] { "k", 42, true, 59.94, "es", 5 }, new object[] { r.VideoKey, r.Volume, r.Muted, r.Fps, r.Language, r.FloatX });
            // A file holding only Volume: every member it lacks takes its default. Switches are
            // on, WinX is int.MinValue (unset) and Language is auto.
            File.WriteAllText(Json, "{\"Volume\":7}");
            r = Settings.Load();
            Assert.Equal(7, r.Volume);
            Assert.True(r.AutoFormat && r.LowLatency && r.AutoStart && r.AutoReconnect && r.FloatTopMost);
            Assert.Equal(int.MinValue, r.WinX);
            Assert.Equal("auto", r.Language);
        }

        [Fact]
        public void LoadNormalisesOutOfRangeValues()
        {
            // Language is lower-cased and Volume 150 is clamped to 100. Fps 5000 becomes 0. Width
            // -1 leaves Height 0 as well. With FloatW 99999, FloatX ends up int.MinValue, and a
            // null VideoKey becomes an empty string.
            File.WriteAllText(Json, "{\"Language\":\"EN\",\"Volume\":150,\"Fps\":5000,\"Width\":-1,\"Height\":720,\"FloatX\":3,\"FloatW\":99999,\"VideoKey\":null}");
            Settings r = Settings.Load();
            Assert.Equal("en", r.Language);
            Assert.Equal(100, r.Volume);
            Assert.Equal(0, r.Fps);
            Assert.Equal(0, r.Height);
            Assert.Equal(int.MinValue, r.FloatX);
            Assert.Equal("", r.VideoKey);
            // An unknown language code becomes auto, and a negative volume is clamped to 0.
            File.WriteAllText(Json, "{\"Language\":\"fr\",\"Volume\":-3}");
            r = Settings.Load();
            Assert.Equal("auto", r.Language);
            Assert.Equal(0, r.Volume);
        }

        [Fact]
        public void AnUnreadableFileIsKeptAsBakAndDefaultsAreUsed()
        {
            // Invalid JSON gives default values, and the file is moved, with its content
            // unchanged, to settings.json.bak.
            File.WriteAllText(Json, "{not json");
            Settings r = Settings.Load();
            Assert.Equal(100, r.Volume);
            Assert.False(File.Exists(Json));
            Assert.Equal("{not json", File.ReadAllText(Json + ".bak"));
        }

        [Fact]
        public void IniImportSplitsOnTheFirstEqualsAndReadsTheWindowOnlyWhenPresent()
        {
            // Each line splits on its first = only, so a=b survives as the value. A line without =
            // is skipped, and a repeated Width keeps the last value, 800.
            File.WriteAllText(Path.Combine(_folder, "settings.ini"), "VideoKey=a=b\nnoequals\nFps=29.97\nWidth=640\nWidth=800\nHeight=600\n");
            Settings r = Settings.Load();
            Assert.Equal("a=b", r.VideoKey);
            Assert.Equal(800, r.Width);
            Assert.Equal(29.97, r.Fps);
            // Fps in the ini means a fixed format, so AutoFormat is false. With no window keys,
            // WinX stays int.MinValue.
            Assert.False(r.AutoFormat);
            Assert.Equal(int.MinValue, r.WinX);
            // With no format keys AutoFormat stays true, a negative WinX is kept as given, and
            // WinMax=1 reads as true.
            File.WriteAllText(Path.Combine(_folder, "settings.ini"), "WinX=-10\nWinMax=1\n");
            r = Settings.Load();
            Assert.True(r.AutoFormat);
            Assert.Equal(-10, r.WinX);
            Assert.True(r.WinMax);
        }
    }

    public class LanguageTests
    {
        /// <summary>
        /// Walks up from the test binaries until a folder holds src/EasyCapture.csproj.
        /// GetDirectoryName returns null past the root, which ends the loop with the exception.
        /// </summary>
        static string SourceRoot()
        {
            for (string d = AppDomain.CurrentDomain.BaseDirectory; d != null; d = Path.GetDirectoryName(d))
                if (File.Exists(Path.Combine(d, "src", "EasyCapture.csproj"))) return Path.Combine(d, "src");
            throw new DirectoryNotFoundException("src");
        }

        [Fact]
        public void BothTablesHoldEveryKeyTheCodeUsesWithTheSamePlaceholders()
        {
            // The three language names are seeded. The regex collects every string literal shaped
            // like word.camelWord, leaving out file names that end in .json, .ini or .dll.
            var keys = new HashSet<string> { "lang.auto", "lang.es", "lang.en" };
            foreach (string file in Directory.GetFiles(SourceRoot(), "*.cs", SearchOption.AllDirectories))
                foreach (Match m in Regex.Matches(File.ReadAllText(file), "\"([a-z]+\\.[a-z][A-Za-z]*)\""))
                    if (!Regex.IsMatch(m.Groups[1].Value, @"\.(json|ini|dll)$")) keys.Add(m.Groups[1].Value);
            // The toggle descriptions are added by hand, because the scan only finds keys written
            // as whole literals.
            foreach (string toggle in new[] { "autoQuality", "lowLatency", "autoStart", "autoReconnect" }) keys.Add("options." + toggle + "Desc");
            var es = L.Table("es"); var en = L.Table("en");
            // The keys missing from either table are listed, so a failure names them.
            Assert.Equal(new string[0], keys.Where(k => !es.ContainsKey(k) || !en.ContainsKey(k)).ToArray());
            // Both tables must hold the same key set, and each key must have the same number of
            // {n} placeholders.
            Assert.Equal(es.Keys.OrderBy(k => k), en.Keys.OrderBy(k => k));
            foreach (string k in es.Keys)
                Assert.Equal(Regex.Matches(en[k], @"\{\d\}").Count, Regex.Matches(es[k], @"\{\d\}").Count);
        }

        [Fact]
        public void LookupFallsBackAndFormattingNeverThrows()
        {
            L.SetPreference("es");
            try
            {
                Assert.Equal("Sin señal", L.T("state.noSignal"));
                // An unknown key comes back as the key itself.
                Assert.Equal("no.such", L.T("no.such"));
                Assert.Equal("Versión {0}", L.T("about.version"));
                // The text has two placeholders but gets one argument; the raw text comes back
                // instead of an exception.
                Assert.Equal("x {0} {1}", L.T("x {0} {1}", "only one"));
                // The Spanish culture uses a comma as the decimal sign and no group separator
                // here.
                Assert.Equal("1234,5", 1234.5.ToString(L.Culture));
            }
            finally { L.SetPreference("en"); }
        }

        [Fact]
        public void PreferenceIsNormalisedAndChangedFiresOnlyOnARealChange()
        {
            int fired = 0;
            Action h = () => fired++;
            L.SetPreference("en");
            L.Changed += h;
            try
            {
                // EN normalises to the current en, so it does not fire. Only the first es does,
                // giving one.
                L.SetPreference("EN");
                L.SetPreference("es");
                L.SetPreference("es");
                Assert.Equal(1, fired);
                // An unknown code resets the preference to auto, and the language in use is then
                // the one detected from Windows.
                L.SetPreference("xx");
                Assert.Equal("auto", L.Preference);
                Assert.Equal(L.DetectWindowsLanguage(), L.Current);
                Assert.Equal("es", L.DetectWindowsLanguage(new CultureInfo("es-MX")));
                // es-MX maps to es, while fr-FR, having no table, maps to en.
                Assert.Equal("en", L.DetectWindowsLanguage(new CultureInfo("fr-FR")));
            }
            finally { L.Changed -= h; L.SetPreference("en"); }
        }

        [Fact]
        public void LocExceptionFollowsTheLanguageAndShowsItsCode()
        {
            // The message is built from the current language each time it is read, and HResultCode
            // 255 shows as eight hex digits, 000000FF.
            var ex = new LocException("err.formatRejected", "1280 × 720", "60 FPS") { HResultCode = 255 };
            L.SetPreference("en");
            Assert.Equal("The device refused 1280 × 720 at 60 FPS (code 000000FF)", ex.Message);
            L.SetPreference("es");
            try { Assert.Equal("El dispositivo rechazó 1280 × 720 a 60 FPS (código 000000FF)", ex.Message); }
            finally { L.SetPreference("en"); }
        }
    }

    public class ControlTests
    {
        [Fact]
        public void ComboSelectionFollowsItsItemAndClampsOutOfRange()
        {
            var c = new DarkCombo();
            int events = 0;
            c.SelectedIndexChanged += (s, e) => events++;
            foreach (string i in new[] { "a", "b", "c" }) c.Items.Add(i);
            c.SelectedIndex = 2;
            // Inserting before the selection moves the index to 3 but keeps c selected.
            c.Items.Insert(0, "z");
            Assert.Equal("c", c.SelectedItem);
            c.Items.RemoveAt(0);
            Assert.Equal(2, c.SelectedIndex);
            // Removing the selected item clears the selection to -1.
            c.Items.Remove("c");
            Assert.Equal(-1, c.SelectedIndex);
            // Only the explicit SelectedIndex = 2 raised the event; the shifts and the removal did
            // not.
            Assert.Equal(1, events);
            // An index beyond the items leaves no selection, and setting SelectedItem finds b at
            // index 1.
            c.SelectedIndex = 7;
            Assert.Equal(-1, c.SelectedIndex);
            c.SelectedItem = "b";
            Assert.Equal(1, c.SelectedIndex);
            c.Items.Clear();
            Assert.Null(c.SelectedItem);
        }

        [Fact]
        public void ToggleChangesOnClickAndSpaceAndReportsOnlyRealChanges()
        {
            var t = new ToggleSwitch("x");
            int events = 0;
            t.CheckedChanged += (s, e) => events++;
            // Setting the value it already has raises nothing.
            t.Checked = false;
            Assert.Equal(0, events);
            AppHarness.Call(t, "OnClick", EventArgs.Empty);
            Assert.True(t.Checked);
            AppHarness.Call(t, "OnKeyDown", new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Space));
            Assert.False(t.Checked);
            t.Enabled = false;
            // A disabled switch ignores clicks, so the two events come from the click and the
            // Space key.
            AppHarness.Call(t, "OnClick", EventArgs.Empty);
            Assert.False(t.Checked);
            Assert.Equal(2, events);
        }
    }

    public class AudioRuleTests
    {
        /// <summary>
        /// PeakOf and its nested SampleKind enum are private and reached by reflection. The array
        /// is pinned so its address stays valid during the call, and the handle is freed in
        /// finally.
        /// </summary>
        static float Peak(byte[] data, string kind, int samples)
        {
            MethodInfo m = typeof(AudioPassthrough).GetMethod("PeakOf", BindingFlags.NonPublic | BindingFlags.Static);
            Type kinds = typeof(AudioPassthrough).GetNestedType("SampleKind", BindingFlags.NonPublic);
            GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { return (float)m.Invoke(null, new object[] { h.AddrOfPinnedObject(), samples, Enum.Parse(kinds, kind) }); }
            finally { h.Free(); }
        }

        [Fact]
        public void VolumeFollowsASquaredCurveClampedToTheRange()
        {
            var a = new AudioPassthrough();
            Func<float> gain = () => (float)AppHarness.Field(a, "_volume");
            // Volume 50 gives 0.5² = 0.25, the squared curve.
            a.SetVolume(50, false); Assert.Equal(0.25f, gain());
            // 150 is clamped to 100, which gives 1. Muting is stored in _muted, and the gain stays
            // 1.
            a.SetVolume(150, true); Assert.Equal(1f, gain());
            Assert.True((bool)AppHarness.Field(a, "_muted"));
            // Below 0 clamps to a gain of 0.
            a.SetVolume(-5, false); Assert.Equal(0f, gain());
        }

        [Fact]
        public void PeakReadsEverySampleKindIncludingNegativeValues()
        {
            // The peak is the largest absolute value: |-0.75| beats 0.5.
            Assert.Equal(0.75f, Peak(BitConverter.GetBytes(-0.75f).Concat(BitConverter.GetBytes(0.5f)).ToArray(), "Float32", 2));
            // -16384 / 32768 = 0.5.
            Assert.Equal(0.5f, Peak(BitConverter.GetBytes((short)-16384), "Int16", 1));
            // The three bytes are little-endian, and -4194304 / 8388608 = 0.5.
            Assert.Equal(0.5f, Peak(new byte[] { 0x00, 0x00, 0xC0 }, "Int24", 1));     // -4194304
            // int.MinValue reaches exactly 1.
            Assert.Equal(1f, Peak(BitConverter.GetBytes(int.MinValue), "Int32", 1));
            // An unknown kind gives 0 without reading samples.
            Assert.Equal(0f, Peak(new byte[4], "Unknown", 1));
        }
    }

    public class WindowPlacementTests
    {
        /// <summary>
        /// Smallest window size allowed while resizing.
        /// </summary>
        static readonly Size Min = new Size(240, 135);

        [Fact]
        public void KeepAspectMovesOnlyTheDraggedSide()
        {
            var b = new Rectangle(100, 100, 800, 300);
            // 800 / (16/9) = 450, so the height follows the width.
            Assert.Equal(new Rectangle(100, 100, 800, 450), WindowPlacement.KeepAspect(b, 2, 16.0 / 9, 0, 0, Min));      // right
            Assert.Equal(new Rectangle(100, 100, 800, 450), WindowPlacement.KeepAspect(b, 1, 16.0 / 9, 0, 0, Min));      // left: right edge stays
            Assert.Equal(new Rectangle(100, -50, 800, 450), WindowPlacement.KeepAspect(b, 4, 16.0 / 9, 0, 0, Min));      // top left
            // Dragging the bottom edge drives the width from the height: 300 × 16/9 = 533.3,
            // rounded to 533.
            Assert.Equal(new Rectangle(100, 100, 533, 300), WindowPlacement.KeepAspect(b, 6, 16.0 / 9, 0, 0, Min));      // bottom
            // Below the minimum the width is raised and the height follows the ratio of the video area.
            Assert.Equal(new Rectangle(0, 0, 240, 144), WindowPlacement.KeepAspect(new Rectangle(0, 0, 100, 10), 8, 16.0 / 9, 20, 20, Min));
        }

        [Fact]
        public void EnsureVisibleKeepsARectangleOnAScreenAndMovesALostOne()
        {
            var screens = new[] { new Rectangle(0, 0, 1920, 1080), new Rectangle(1920, 0, 1280, 1024) };
            var onSecond = new Rectangle(2000, 100, 800, 600);
            // Fully on the second screen, so it is unchanged.
            Assert.Equal(onSecond, WindowPlacement.EnsureVisible(onSecond, screens, screens[0], 120));
            // At x 3300 the rectangle misses both screens. It is moved onto the given screen and
            // pushed in from the right: 1920−800 = 1120.
            Assert.Equal(new Rectangle(1120, 100, 800, 600), WindowPlacement.EnsureVisible(new Rectangle(3300, 100, 800, 600), screens, screens[0], 120));
            // Larger than the given screen, it is shrunk to that screen's bounds.
            Assert.Equal(new Rectangle(0, 0, 1920, 1080), WindowPlacement.EnsureVisible(new Rectangle(-5000, -5000, 2500, 1400), screens, screens[0], 120));
            // A sliver of 50 pixels is not enough to grab.
            Assert.Equal(new Rectangle(1120, 0, 800, 600), WindowPlacement.EnsureVisible(new Rectangle(1870, -550, 800, 600), screens, screens[0], 120));
        }
    }
}
