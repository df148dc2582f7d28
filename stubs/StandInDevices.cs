// STAND-IN, compiled off Windows only: the capture card, its sound input and the speakers that
// the program would find through DirectShow and WASAPI. They are read from the plain text file
// named by the environment variable STANDIN_DEVICES (see stubs/devices.txt); no file means no
// devices. The file is read again at each enumeration and open, and once a second by a watcher,
// so editing it plugs and unplugs devices.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace EasyCapture.Native
{
    internal sealed class StandInFormat
    {
        public int Width, Height;
        public double MinFps, MaxFps;
        public string Subtype = "YUY2";
        public bool Refused;
    }

    internal sealed class StandInVideo
    {
        public string Name = "", Path = "", Picture;
        public bool Busy, NoSignal;
        public readonly List<StandInFormat> Formats = new List<StandInFormat>();
    }

    internal sealed class StandInInput
    {
        public string Name = "", Id = "", Hardware = "";
        public int Rate = 48000, Channels = 2;
        public string Sample = "float32";
        /// <summary>"tone", "silence" or "none" (no packets at all).</summary>
        public string Signal = "tone";
        public double ToneHz = 440, ToneLevel = 0.5;
    }

    internal sealed class StandInOutput
    {
        public string Name = "", Id = "", Wav;
        public bool Default;
    }

    internal sealed class StandInSet
    {
        public readonly List<StandInVideo> Videos = new List<StandInVideo>();
        public readonly List<StandInInput> Inputs = new List<StandInInput>();
        public readonly List<StandInOutput> Outputs = new List<StandInOutput>();
        public string Text = "";

        public StandInVideo FindVideo(string path, string name)
        {
            foreach (var v in Videos) if (!string.IsNullOrEmpty(path) ? v.Path == path : v.Name == name) return v;
            return null;
        }

        public StandInInput FindInput(string id)
        {
            foreach (var i in Inputs) if (i.Id == id) return i;
            return null;
        }

        public StandInOutput FindOutput(string id)
        {
            foreach (var o in Outputs) if (o.Id == id) return o;
            return null;
        }

        public static StandInSet Parse(string text, string folder)
        {
            var set = new StandInSet { Text = text ?? "" };
            StandInVideo video = null; StandInInput input = null; StandInOutput output = null;
            foreach (string raw in set.Text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int colon = line.IndexOf(':');
                string key = (colon > 0 ? line.Substring(0, colon) : line).Trim().ToLowerInvariant();
                string value = colon > 0 ? line.Substring(colon + 1).Trim() : "";
                string[] words = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                switch (key)
                {
                    case "video": video = new StandInVideo { Name = value }; input = null; output = null; set.Videos.Add(video); break;
                    case "input": input = new StandInInput { Name = value }; video = null; output = null; set.Inputs.Add(input); break;
                    case "output": output = new StandInOutput { Name = value }; video = null; input = null; set.Outputs.Add(output); break;
                    case "path": if (video != null) video.Path = value; break;
                    case "picture": if (video != null) video.Picture = Path.Combine(folder, value); break;
                    case "busy": if (video != null) video.Busy = true; break;
                    case "nosignal": if (video != null) video.NoSignal = true; break;
                    case "format": if (video != null && words.Length >= 2) video.Formats.Add(ParseFormat(words)); break;
                    case "id": if (input != null) input.Id = value; else if (output != null) output.Id = value; break;
                    case "hardware": if (input != null) input.Hardware = value; break;
                    case "mix":
                        if (input != null && words.Length >= 3)
                        {
                            input.Rate = int.Parse(words[0], CultureInfo.InvariantCulture);
                            input.Channels = int.Parse(words[1], CultureInfo.InvariantCulture);
                            input.Sample = words[2].ToLowerInvariant();
                        }
                        break;
                    case "signal":
                        if (input != null && words.Length >= 1)
                        {
                            input.Signal = words[0].ToLowerInvariant();
                            if (words.Length >= 2) input.ToneHz = double.Parse(words[1], CultureInfo.InvariantCulture);
                            if (words.Length >= 3) input.ToneLevel = double.Parse(words[2], CultureInfo.InvariantCulture);
                        }
                        break;
                    case "default": if (output != null) output.Default = true; break;
                    case "wav": if (output != null) output.Wav = Path.Combine(folder, value); break;
                }
            }
            return set;
        }

        // "1920x1080 60 MJPG", "1280x720 25-60 YUY2", with "refused" at the end when SetFormat refuses it.
        static StandInFormat ParseFormat(string[] words)
        {
            string[] size = words[0].ToLowerInvariant().Split('x');
            string[] rates = words[1].Split('-');
            var f = new StandInFormat
            {
                Width = int.Parse(size[0], CultureInfo.InvariantCulture),
                Height = int.Parse(size[1], CultureInfo.InvariantCulture),
                MinFps = double.Parse(rates[0], CultureInfo.InvariantCulture),
            };
            f.MaxFps = rates.Length > 1 ? double.Parse(rates[1], CultureInfo.InvariantCulture) : f.MinFps;
            for (int i = 2; i < words.Length; i++)
            {
                if (words[i].Equals("refused", StringComparison.OrdinalIgnoreCase)) f.Refused = true;
                else f.Subtype = words[i].ToUpperInvariant();
            }
            return f;
        }
    }

    /// <summary>Reads the devices file and tells the running parts and the open windows when it changes.</summary>
    internal static class StandInHub
    {
        public const int WM_DEVICECHANGE = 0x0219;
        static readonly List<Action<StandInSet>> _watchers = new List<Action<StandInSet>>();
        static string _lastText;
        static System.Threading.Timer _timer;

        public static StandInSet Load()
        {
            string path = Environment.GetEnvironmentVariable("STANDIN_DEVICES");
            string text = "", folder = "";
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var r = new StreamReader(fs))
                        text = r.ReadToEnd();
                    folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
                }
            }
            catch (IOException) { text = _lastText ?? ""; }
            StartWatching();
            return StandInSet.Parse(text, folder);
        }

        /// <summary>Called once a second with the file's devices while registered.</summary>
        public static void Watch(Action<StandInSet> onTick)
        {
            lock (_watchers) _watchers.Add(onTick);
        }

        public static void Unwatch(Action<StandInSet> onTick)
        {
            lock (_watchers) _watchers.Remove(onTick);
        }

        static void StartWatching()
        {
            lock (_watchers)
                if (_timer == null) _timer = new System.Threading.Timer(Tick, null, 1000, 1000);
        }

        static void Tick(object state)
        {
            StandInSet set = Load();
            Action<StandInSet>[] watchers;
            lock (_watchers) watchers = _watchers.ToArray();
            foreach (var w in watchers)
            {
                try { w(set); } catch { }
            }
            if (_lastText != null && _lastText != set.Text)
            {
                // Any change is announced to the program's windows as Windows does: WM_DEVICECHANGE.
                var forms = new List<Form>();
                try { foreach (Form f in Application.OpenForms) forms.Add(f); }
                catch { }
                foreach (Form f in forms)
                    if (f != null && f.IsHandleCreated) Post(f.Handle, WM_DEVICECHANGE, IntPtr.Zero, IntPtr.Zero);
            }
            _lastText = set.Text;
        }

        /// <summary>PostMessage: under Mono a window's WndProc gets messages posted through the internal XplatUI.</summary>
        public static void Post(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam)
        {
            if (hwnd == IntPtr.Zero) return;
            try
            {
                Type xplat = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI");
                foreach (MethodInfo post in xplat.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    ParameterInfo[] p = post.GetParameters();
                    if (post.Name != "PostMessage" || p.Length != 4 || p[0].ParameterType != typeof(IntPtr) || !p[1].ParameterType.IsEnum) continue;
                    post.Invoke(null, new object[] { hwnd, Enum.ToObject(p[1].ParameterType, message), wParam, lParam });
                    return;
                }
            }
            catch { }
        }
    }
}
