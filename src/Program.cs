/*
 * Starts the Windows Forms app, keeps user settings as indented JSON with a one-time fallback to
 * an older key=value INI file, turns cumulative frame counters into rates and drop totals, and
 * picks a default capture format. Main installs error reporting, raises process priority and
 * stores the screen scale in Theme before MainForm runs. Settings.Load tries the JSON first and
 * uses the INI only when no JSON file exists; both paths end in Normalize, so callers always get
 * clamped values. StatsCalculator is fed StatsSample values in order, and FormatSelector ranks
 * VideoFormat entries by pixel count, then frame rate, then Score.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using EasyCapture.Ui;

namespace EasyCapture
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // UI-thread exceptions arrive through ThreadException and others through
            // UnhandledException; the "as Exception" cast can give null, which ShowError handles.
            Application.ThreadException += (s, e) => ShowError(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => ShowError(e.ExceptionObject as Exception);
            // Any failure here is swallowed so startup continues at normal priority.
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal; } catch { }
            // The desktop DPI becomes a scale factor: 144 DPI gives 1.5, and 96 DPI or less is
            // clamped to 1.
            try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) Theme.Dpi = Math.Max(1f, g.DpiX / 96f); } catch { }
            Application.Run(new MainForm());
        }

        static void ShowError(Exception ex)
        {
            // When there is no exception or no message, the app.unknownError text is passed as the
            // argument instead.
            MessageBox.Show(L.T("app.error", (ex != null ? ex.Message : null) ?? L.T("app.unknownError")), "Easy Capture By Alex Rowan", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // ---------------- Ajustes ----------------
    [DataContract]
    internal sealed class Settings
    {
        [DataMember] public string VideoKey = "";
        [DataMember] public string VideoName = "";
        [DataMember] public string AudioId = "";
        [DataMember] public bool AudioManual;
        [DataMember] public string OutputId = "";
        [DataMember] public bool AutoFormat = true;
        [DataMember] public int Width;
        [DataMember] public int Height;
        [DataMember] public double Fps;
        [DataMember] public int Volume = 100;
        [DataMember] public bool LowLatency = true;
        [DataMember] public bool AutoStart = true;
        [DataMember] public bool AutoReconnect = true;
        [DataMember] public bool Muted;
        [DataMember] public bool TopMost;
        [DataMember] public string Language = "auto";
        [DataMember] public bool ShowStats;
        /// <summary>
        /// Only FloatX and WinX start at int.MinValue, which marks a position that was never saved;
        /// Normalize resets FloatX to it as well.
        /// </summary>
        [DataMember] public int FloatX = int.MinValue, FloatY, FloatW, FloatH;
        [DataMember] public bool FloatTopMost = true;
        [DataMember] public int WinX = int.MinValue, WinY, WinW, WinH;
        [DataMember] public bool WinMax;
        static string JsonPath { get { return Path.Combine(Folder, "settings.json"); } }
        static string IniPath { get { return Path.Combine(Folder, "settings.ini"); } }
        /// <summary>
        /// A JSON file that exists but fails to read, parse or normalize is not retried through the
        /// INI path; it is backed up and defaults are returned.
        /// </summary>
        public static Settings Load()
        {
            try
            {
                if (File.Exists(JsonPath))
                {
                    using (FileStream fs = File.OpenRead(JsonPath))
                    {
                        Settings s = (Settings)new DataContractJsonSerializer(typeof(Settings)).ReadObject(fs);
                        if (s == null) throw new InvalidDataException();
                        s.Normalize();
                        return s;
                    }
                }
            }
            catch
            {
                // Moving the bad file aside to .bak stops the same failure on every launch; errors
                // while doing so are ignored.
                try { File.Copy(JsonPath, JsonPath + ".bak", true); File.Delete(JsonPath); } catch { }
                return new Settings();
            }
            // Reached only when settings.json does not exist.
            Settings v1 = LoadIniV1(); v1.Normalize(); return v1;
        }
        /// <summary>
        /// Serializes to memory, writes a .tmp file, then swaps it in, so the existing
        /// settings.json is replaced whole rather than half overwritten; every error is ignored.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                string tmp = JsonPath + ".tmp";
                using (MemoryStream ms = new MemoryStream())
                {
                    // The writer must be disposed, which flushes it, before ms.ToArray is read;
                    // ownsStream false leaves ms open after that.
                    using (System.Xml.XmlDictionaryWriter w = JsonReaderWriterFactory.CreateJsonWriter(ms, Encoding.UTF8, false, true, "  "))
                        new DataContractJsonSerializer(typeof(Settings)).WriteObject(w, this);
                    File.WriteAllBytes(tmp, ms.ToArray());
                }
                // File.Replace needs an existing target and File.Move needs none, hence the
                // branch.
                if (File.Exists(JsonPath)) File.Replace(tmp, JsonPath, null); else File.Move(tmp, JsonPath);
            }
            catch { }
        }
        /// <summary>
        /// DataContract deserialization skips field initializers, so these lines restore the same
        /// defaults for members missing from the JSON.
        /// </summary>
        [OnDeserializing]
        void OnDeserializing(StreamingContext c)
        {
            VideoKey = VideoName = AudioId = OutputId = "";
            AutoFormat = true;
            Volume = 100;
            LowLatency = true;
            AutoStart = true;
            AutoReconnect = true;
            Language = "auto";
            FloatTopMost = true;
            FloatX = WinX = int.MinValue;
        }
        /// <summary>
        /// Clamps loaded values. Volume 150 becomes 100, Language "EN" becomes "en" and "fr"
        /// becomes "auto", and an Fps of NaN or above 1000 becomes 0.
        /// </summary>
        void Normalize()
        {
            VideoKey = VideoKey ?? "";
            VideoName = VideoName ?? "";
            AudioId = AudioId ?? "";
            OutputId = OutputId ?? "";
            Language = (Language ?? "auto").ToLowerInvariant();
            if (Language != "es" && Language != "en") Language = "auto";
            // An impossible floating size also clears FloatX, so the saved floating position
            // counts as unset.
            if (FloatW < 0 || FloatH < 0 || FloatW > 16384 || FloatH > 16384) { FloatW = FloatH = 0; FloatX = int.MinValue; }
            if (Volume < 0) Volume = 0;
            if (Volume > 100) Volume = 100;
            // One out-of-range side resets both, so 20000×1080 becomes 0×0, which means no stored
            // size.
            if (Width < 0 || Height < 0 || Width > 16384 || Height > 16384) { Width = Height = 0; }
            if (double.IsNaN(Fps) || Fps < 0 || Fps > 1000) Fps = 0;
        }
        /// <summary>
        /// Reads lines of the form key=value, split at the first '='. Keys are trimmed and matched
        /// case-insensitively, values are kept as they are, and a later duplicate key wins.
        /// </summary>
        static Settings LoadIniV1()
        {
            Settings s = new Settings();
            try
            {
                if (!File.Exists(IniPath)) return s;
                Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string Get(string k) { string v; return d.TryGetValue(k, out v) ? (v ?? "") : ""; }
                // A missing or unparsable number gives 0.
                int GetInt(string k) { int v; int.TryParse(Get(k), NumberStyles.Integer, CultureInfo.InvariantCulture, out v); return v; }
                foreach (string line in File.ReadAllLines(IniPath, Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    // Lines with no '=' or with '=' first are ignored.
                    if (i > 0) d[line.Substring(0, i).Trim()] = line.Substring(i + 1);
                }
                s.VideoKey = Get("VideoKey"); s.VideoName = Get("VideoName"); s.AudioId = Get("AudioId");
                s.Width = GetInt("Width"); s.Height = GetInt("Height");
                double.TryParse(Get("Fps"), NumberStyles.Float, CultureInfo.InvariantCulture, out s.Fps);
                // Automatic format choice stays on only when no usable size was stored.
                s.AutoFormat = s.Width <= 0 || s.Height <= 0;
                // Window geometry is taken only when WinX is present; otherwise WinX keeps
                // int.MinValue. WinMax counts only when it is exactly "1".
                if (d.ContainsKey("WinX")) { s.WinX = GetInt("WinX"); s.WinY = GetInt("WinY"); s.WinW = GetInt("WinW"); s.WinH = GetInt("WinH"); s.WinMax = Get("WinMax") == "1"; }
            }
            catch { }
            return s;
        }
        /// <summary>
        /// Stored under the roaming application data folder in an EasyCapture subfolder.
        /// </summary>
        public static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EasyCapture");
    }

    /// <summary>
    /// Turns cumulative counters into rates. A negative input counter means unavailable, and -1 in
    /// an output means unknown.
    /// </summary>
    internal sealed class StatsCalculator
    {
        readonly double _ticksPerSecond;
        StatsSample _start, _prev;
        bool _has;
        public bool CaptureFromDevice { get; private set; }
        public double CaptureFps { get; private set; } = -1;
        public double DisplayFps { get; private set; } = -1;
        public long DroppedTotal { get; private set; } = -1;
        /// <summary>
        /// StatsSample.Ticks must be in these units; the default is Stopwatch ticks.
        /// </summary>
        public StatsCalculator(double ticksPerSecond = 0)
        {
            _ticksPerSecond = ticksPerSecond > 0 ? ticksPerSecond : Stopwatch.Frequency;
        }
        public void Reset()
        {
            _has = false;
            CaptureFps = DisplayFps = -1;
            DroppedTotal = -1;
            CaptureFromDevice = false;
        }
        public void Add(StatsSample s)
        {
            // When neither the drawn nor the delivered counter is available, all stats go back to
            // unknown.
            if (s.Drawn < 0 && s.Delivered < 0) { Reset(); return; }
            if (!_has) { _start = _prev = s; _has = true; UpdateDropped(s); return; }
            // A counter that goes backwards, for example after the stream restarts, starts a new
            // baseline instead of giving a negative rate.
            if (Decreased(s.Drawn, _prev.Drawn) || Decreased(s.Delivered, _prev.Delivered))
            { Reset(); _start = _prev = s; _has = true; UpdateDropped(s); return; }
            double dt = (s.Ticks - _prev.Ticks) / _ticksPerSecond;
            // Samples closer than 0.25 s are skipped without updating _prev, so with samples at 0,
            // 0.1 and 0.3 s, the 0.3 s sample is compared with the 0 s one.
            if (dt < 0.25) return;
            // Drawn going from 600 to 630 over 0.5 s gives 60 FPS.
            DisplayFps = Rate(s.Drawn, _prev.Drawn, dt);
            if (s.Delivered >= 0 && _prev.Delivered >= 0)
            {
                CaptureFps = Rate(s.Delivered, _prev.Delivered, dt);
                CaptureFromDevice = true;
            }
            else if (s.Drawn >= 0 && s.RendererDropped >= 0 && _prev.Drawn >= 0 && _prev.RendererDropped >= 0)
            {
                // Without a delivered count, the capture rate is estimated as frames drawn plus
                // frames the renderer dropped.
                CaptureFps = Rate(s.Drawn + s.RendererDropped, _prev.Drawn + _prev.RendererDropped, dt);
                CaptureFromDevice = false;
            }
            else CaptureFps = -1;
            UpdateDropped(s);
            _prev = s;
        }
        /// <summary>
        /// Drops are counted from _start, not _prev, so the total grows across the session. With
        /// start values of 5 capture and 2 renderer drops and current values of 8 and 7, the total
        /// is 3 + 5 = 8. Math.Max turns a -1 total into 0 before the renderer part is added.
        /// </summary>
        void UpdateDropped(StatsSample s)
        {
            long total = -1;
            if (s.CaptureDropped >= 0 && _start.CaptureDropped >= 0) total = Math.Max(0, s.CaptureDropped - _start.CaptureDropped);
            if (s.RendererDropped >= 0 && _start.RendererDropped >= 0) total = Math.Max(0, total) + Math.Max(0, s.RendererDropped - _start.RendererDropped);
            DroppedTotal = total;
        }
        static bool Decreased(long now, long before)
        {
            return now >= 0 && before >= 0 && now < before;
        }
        static double Rate(long now, long before, double dt)
        {
            if (now < 0 || before < 0) return -1;
            return (now - before) / dt;
        }
    }

    /// <summary>
    /// Interval is in 100 ns units, so 333333 gives 30.0 FPS and 166833 gives about 59.94.
    /// </summary>
    internal sealed class VideoFormat
    {
        public int Width, Height;
        public long Interval;
        public int CapsIndex;
        public string Subtype;
        public int Score;
        public double Fps { get { return 10000000.0 / Interval; } }
        /// <summary>
        /// Rounding to two decimals lets nearly equal rates share one key.
        /// </summary>
        public double FpsKey { get { return Math.Round(Fps, 2); } }
        public List<KeyValuePair<int, string>> Alternatives = new List<KeyValuePair<int, string>>();
        public string ResolutionText { get { return Width + " × " + Height; } }
        public string FpsText
        {
            get
            {
                double f = Fps, r = Math.Round(f);
                // Rates within 0.02 of a whole number show as whole, so 30.0001 shows as "30 FPS"
                // while 29.97 shows as "29.97 FPS".
                return Math.Abs(f - r) < 0.02 ? r.ToString("0") + " FPS" : f.ToString("0.##", L.Culture) + " FPS";
            }
        }
        public override string ToString() { return ResolutionText + " @ " + FpsText + " (" + Subtype + ")"; }
    }

    internal static class FormatSelector
    {
        /// <summary>
        /// Only formats up to 1080 lines are considered, unless there are none. Formats of at least
        /// 720 lines and 49.5 FPS, which admits 50 and 59.94, come first. Given 1920×1080@30 and
        /// 1280×720@60, the 720p60 format wins because only it qualifies in the first pass.
        /// </summary>
        public static VideoFormat Auto(List<VideoFormat> formats)
        {
            if (formats == null || formats.Count == 0) return null;
            List<VideoFormat> upTo1080 = formats.FindAll(delegate (VideoFormat f) { return f.Height <= 1080; });
            if (upTo1080.Count == 0) upTo1080 = new List<VideoFormat>(formats);
            VideoFormat best = null;
            foreach (VideoFormat f in upTo1080)
                if (f.Height >= 720 && f.Fps >= 49.5 && (best == null || Better(f, best, false))) best = f;
            if (best == null)
                foreach (VideoFormat f in upTo1080)
                    if (best == null || Better(f, best, false)) best = f;
            return best;
        }
        /// <summary>
        /// More pixels wins; if pixels are equal, a rate more than 0.05 FPS higher wins; otherwise
        /// the lower Score wins.
        /// </summary>
        static bool Better(VideoFormat a, VideoFormat b, bool preferFps)
        {
            long pa = (long)a.Width * a.Height, pb = (long)b.Width * b.Height;
            if (pa != pb) return pa > pb;
            if (Math.Abs(a.Fps - b.Fps) > 0.05) return a.Fps > b.Fps;
            return a.Score < b.Score;
        }
    }

    internal sealed class DeviceBusyException : LocException { public DeviceBusyException(string key) : base(key) { } }
}
