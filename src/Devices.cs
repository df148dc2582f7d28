/*
 * Enumerates DirectShow video input devices and WASAPI audio endpoints into simple lists, and
 * guesses which audio input belongs to a video device. Video entries keep their COM moniker, which
 * the caller gives back through ReleaseVideoDevices. Audio entries keep only the endpoint id, the
 * name and, for inputs, the hardware strings. Enumeration errors are swallowed and yield whatever
 * was collected so far.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using EasyCapture.Native;

namespace EasyCapture
{
    internal sealed class VideoDevice
    {
        public string Name;
        public string Path;
        public IMoniker Moniker;
        /// <summary>
        /// Key is the device path, falling back to the display name when the path is empty.
        /// </summary>
        public string Key { get { return string.IsNullOrEmpty(Path) ? Name : Path; } }
        public override string ToString() { return Name; }
    }

    internal sealed class AudioDevice
    {
        public string Name;
        public string Id;
        public string Hardware = "";
        public override string ToString() { return Name; }
    }

    internal static class Devices
    {
        public static List<VideoDevice> GetVideoDevices()
        {
            var list = new List<VideoDevice>();
            object devEnumObj = null;
            IEnumMoniker emCat = null;
            try
            {
                devEnumObj = DsUtil.CreateCom(DsGuids.CLSID_SystemDeviceEnum);
                var devEnum = (ICreateDevEnum)devEnumObj;
                Guid catGuid = DsGuids.CLSID_VideoInputDeviceCategory;
                // Any result other than 0, including the nonzero success returned for an empty
                // category, yields an empty list.
                if (devEnum.CreateClassEnumerator(ref catGuid, out emCat, 0) != 0 || emCat == null)
                    return list;
                var mk = new IMoniker[1];
                // Monikers added to the list are not released here; ReleaseVideoDevices releases
                // them.
                while (emCat.Next(1, mk, IntPtr.Zero) == 0)
                {
                    var m = mk[0];
                    string name = ReadProp(m, "FriendlyName");
                    string path = ReadProp(m, "DevicePath");
                    if (string.IsNullOrEmpty(name))
                        name = L.T("device.video");
                    list.Add(new VideoDevice { Name = name, Path = path ?? "", Moniker = m });
                }
            }
            catch { }
            finally
            {
                DsUtil.Release(emCat);
                DsUtil.Release(devEnumObj);
            }
            // Repeated names get a numbered suffix in enumeration order, so two devices named Cam
            // become Cam and Cam #2. GuessCaptureAudio strips this suffix again.
            var count = new Dictionary<string, int>();
            foreach (var d in list)
            {
                int n;
                count.TryGetValue(d.Name, out n);
                count[d.Name] = n + 1;
                if (n > 0)
                    d.Name = d.Name + " #" + (n + 1);
            }
            return list;
        }

        public static void ReleaseVideoDevices(List<VideoDevice> list)
        {
            if (list == null)
                return;
            foreach (var d in list)
            {
                DsUtil.Release(d.Moniker);
                d.Moniker = null;
            }
        }

        /// <summary>
        /// Reads one string property from the moniker's property bag. Any failure, or a value that
        /// isn't a string, returns null.
        /// </summary>
        private static string ReadProp(IMoniker m, string prop)
        {
            object o = null;
            try
            {
                Guid g = DsGuids.IID_IPropertyBag;
                m.BindToStorage(null, null, ref g, out o);
                var bag = o as IPropertyBag;
                if (bag == null)
                    return null;
                object v;
                if (bag.Read(prop, out v, IntPtr.Zero) == 0)
                    return v as string;
            }
            catch { }
            finally
            {
                DsUtil.Release(o);
            }
            return null;
        }

        public static List<AudioDevice> GetAudioInputs()
        {
            return GetEndpoints(EDataFlow.eCapture);
        }

        public static List<AudioDevice> GetAudioOutputs()
        {
            return GetEndpoints(EDataFlow.eRender);
        }

        /// <summary>
        /// Lists only active endpoints. An endpoint without an id is skipped, and each device
        /// object is released after its fields have been copied.
        /// </summary>
        private static List<AudioDevice> GetEndpoints(EDataFlow flow)
        {
            var list = new List<AudioDevice>();
            object enumObj = null;
            IMMDeviceCollection col = null;
            try
            {
                enumObj = DsUtil.CreateCom(WasapiConst.CLSID_MMDeviceEnumerator);
                var enumerator = (IMMDeviceEnumerator)enumObj;
                if (enumerator.EnumAudioEndpoints(flow, WasapiConst.DEVICE_STATE_ACTIVE, out col) < 0 || col == null)
                    return list;
                int count;
                col.GetCount(out count);
                for (int i = 0; i < count; i++)
                {
                    IMMDevice dev = null;
                    try
                    {
                        if (col.Item(i, out dev) < 0 || dev == null)
                            continue;
                        string id;
                        dev.GetId(out id);
                        string friendly = WasapiNative.GetFriendlyName(dev)
                            ?? (flow == EDataFlow.eCapture ? L.T("device.input") : L.T("device.output"));
                        if (!string.IsNullOrEmpty(id))
                            list.Add(new AudioDevice
                            {
                                Name = friendly,
                                Id = id,
                                Hardware = flow == EDataFlow.eCapture ? WasapiNative.GetAllStrings(dev) : ""
                            });
                    }
                    finally
                    {
                        DsUtil.Release(dev);
                    }
                }
            }
            catch { }
            finally
            {
                DsUtil.Release(col);
                DsUtil.Release(enumObj);
            }
            return list;
        }

        /// <summary>
        /// Returns the input with the highest MatchScore; on a tie the earlier input wins. Returns
        /// null when every input scores 0.
        /// </summary>
        public static AudioDevice MatchByHardware(List<AudioDevice> inputs, VideoDevice video)
        {
            if (video == null || inputs == null)
                return null;
            AudioDevice best = null;
            int bestScore = 0;
            foreach (var cand in inputs)
            {
                int s = MatchScore(video.Path, cand.Hardware);
                if (s > bestScore)
                {
                    best = cand;
                    bestScore = s;
                }
            }
            return best;
        }

        /// <summary>
        /// Scores 0 when the video path has no USB vid/pid pair or the audio hardware strings lack
        /// it, 1 when the pair matches, and 2 when the instance segment matches as well. A path
        /// containing #6&amp;2a3b&amp;0&amp;0000# captures 6&amp;2a3b&amp;0, which is then searched
        /// for with a trailing &amp;.
        /// </summary>
        public static int MatchScore(string videoPath, string audioHardware)
        {
            if (string.IsNullOrEmpty(videoPath) || string.IsNullOrEmpty(audioHardware))
                return 0;
            var vidpid = Regex.Match(videoPath, @"vid_([0-9a-f]{4})&pid_([0-9a-f]{4})", RegexOptions.IgnoreCase);
            if (!vidpid.Success)
                return 0;
            string pair = "vid_" + vidpid.Groups[1].Value + "&pid_" + vidpid.Groups[2].Value;
            string hw = audioHardware.ToLowerInvariant();
            if (hw.IndexOf(pair.ToLowerInvariant(), StringComparison.Ordinal) < 0)
                return 0;
            var instance = Regex.Match(videoPath, @"#([0-9a-f]+&[0-9a-f]+&[0-9a-f]+)&[0-9a-f]+#", RegexOptions.IgnoreCase);
            if (instance.Success && hw.IndexOf(instance.Groups[1].Value.ToLowerInvariant() + "&", StringComparison.Ordinal) >= 0)
                return 2;
            return 1;
        }

        /// <summary>
        /// Tries a hardware match first, then the name keywords, then the video device's own name,
        /// and returns null when nothing matches.
        /// </summary>
        public static AudioDevice GuessCaptureAudio(List<AudioDevice> inputs, VideoDevice video)
        {
            AudioDevice hit = MatchByHardware(inputs, video);
            if (hit != null)
                return hit;
            string[] keywords = { "digital audio interface", "usb digital audio", "hdmi", "capture",
                "captura", "cam link", "usb3", "ezcap", "elgato", "avermedia", "usb video" };
            // The keyword order takes priority over the device order: the first keyword that
            // matches any input wins.
            foreach (var k in keywords)
                foreach (var d in inputs)
                    if (d.Name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                        return d;
            if (video != null)
            {
                string vname = video.Name;
                // Removes the numbered suffix that GetVideoDevices adds to duplicate names, so Cam
                // #2 is searched for as Cam.
                int suffix = vname.IndexOf(" #", StringComparison.Ordinal);
                if (suffix > 0)
                    vname = vname.Substring(0, suffix);
                foreach (var d in inputs)
                    if (d.Name.IndexOf(vname, StringComparison.OrdinalIgnoreCase) >= 0)
                        return d;
            }
            return null;
        }
    }
}
