// STAND-IN, compiled off Windows only: DirectShow's device enumerator, filter graph, capture
// graph builder, the capture card's source filter and the VMR-9 renderer, each carrying the real
// CLSID so that DsUtil.CreateCom makes it. The card delivers colour bars (or its picture file)
// with a moving marker at the chosen format's rate; members the program never calls throw.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows.Forms;

namespace EasyCapture.Native
{
    internal static class StandInHr
    {
        public const int S_OK = 0, S_FALSE = 1;
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_NOINTERFACE = unchecked((int)0x80004002);
        public const int E_ABORT = unchecked((int)0x80004004);
        public const int E_NOTFOUND = unchecked((int)0x80070490);
        public const int VFW_E_INVALIDMEDIATYPE = unchecked((int)0x80040200);
        public const int VFW_E_NOT_IN_GRAPH = unchecked((int)0x8004025F);
        public const int VFW_E_CANNOT_CONNECT = unchecked((int)0x80040217);
        public const int ERROR_SHARING_VIOLATION = unchecked((int)0x80070020);
    }

    [Guid("62BE5D10-60EB-11d0-BD3B-00A0C911CE86")]
    internal sealed class StandInDeviceEnum : ICreateDevEnum
    {
        public int CreateClassEnumerator(ref Guid type, out IEnumMoniker enumMoniker, int flags)
        {
            enumMoniker = null;
            if (type != DsGuids.CLSID_VideoInputDeviceCategory) return StandInHr.S_FALSE;
            var list = new List<IMoniker>();
            foreach (var v in StandInHub.Load().Videos) list.Add(new StandInMoniker(v.Name, v.Path));
            // An empty category gives S_FALSE and no enumerator, as on Windows.
            if (list.Count == 0) return StandInHr.S_FALSE;
            enumMoniker = new StandInEnumMoniker(list);
            return StandInHr.S_OK;
        }
    }

    internal sealed class StandInEnumMoniker : IEnumMoniker
    {
        readonly List<IMoniker> _items;
        int _next;
        public StandInEnumMoniker(List<IMoniker> items) { _items = items; }

        public int Next(int celt, IMoniker[] rgelt, IntPtr pceltFetched)
        {
            int n = 0;
            while (n < celt && _next < _items.Count) rgelt[n++] = _items[_next++];
            if (pceltFetched != IntPtr.Zero) Marshal.WriteInt32(pceltFetched, n);
            return n == celt ? StandInHr.S_OK : StandInHr.S_FALSE;
        }
        public int Skip(int celt) { _next += celt; return _next <= _items.Count ? StandInHr.S_OK : StandInHr.S_FALSE; }
        public void Reset() { _next = 0; }
        /// <summary>
        /// Cloning throws in this stub, whereas a real moniker enumerator returns a copy that
        /// starts at the same position in the list.
        /// </summary>
        public void Clone(out IEnumMoniker ppenum) { throw new NotImplementedException(); }
    }

    /// <summary>One video device: its property bag and its source filter.</summary>
    internal sealed class StandInMoniker : IMoniker
    {
        readonly string _name, _path;
        public StandInMoniker(string name, string path) { _name = name; _path = path; }

        public void BindToStorage(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riid, out object ppvObj)
        {
            // The requested interface is ignored here, and a property bag is always returned. A
            // real device moniker hands back the interface named by riid or fails when it has
            // none.
            ppvObj = new StandInPropertyBag(_name, _path);
        }

        /// <summary>
        /// The requested interface is ignored here as well, and the card's source filter is always
        /// returned. The real moniker gives the interface asked for, or fails if the object lacks
        /// it.
        /// </summary>
        public void BindToObject(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riidResult, out object ppvResult)
        {
            // The file is read again, so a card unplugged since the enumeration cannot be opened.
            StandInVideo v = StandInHub.Load().FindVideo(_path, _name);
            if (v == null) throw new COMException("device gone", StandInHr.E_NOTFOUND);
            if (v.Busy) throw new COMException("device busy", StandInHr.ERROR_SHARING_VIOLATION);
            ppvResult = new StandInSource(v);
        }

        public void GetClassID(out Guid pClassID) { throw new NotImplementedException(); }
        public int IsDirty() { throw new NotImplementedException(); }
        public void Load(IStream pStm) { throw new NotImplementedException(); }
        public void Save(IStream pStm, bool fClearDirty) { throw new NotImplementedException(); }
        public void GetSizeMax(out long pcbSize) { throw new NotImplementedException(); }
        public void Reduce(IBindCtx pbc, int dwReduceHowFar, ref IMoniker ppmkToLeft, out IMoniker ppmkReduced) { throw new NotImplementedException(); }
        public void ComposeWith(IMoniker pmkRight, bool fOnlyIfNotGeneric, out IMoniker ppmkComposite) { throw new NotImplementedException(); }
        public void Enum(bool fForward, out IEnumMoniker ppenumMoniker) { throw new NotImplementedException(); }
        public int IsEqual(IMoniker pmkOtherMoniker) { throw new NotImplementedException(); }
        public void Hash(out int pdwHash) { throw new NotImplementedException(); }
        public int IsRunning(IBindCtx pbc, IMoniker pmkToLeft, IMoniker pmkNewlyRunning) { throw new NotImplementedException(); }
        public void GetTimeOfLastChange(IBindCtx pbc, IMoniker pmkToLeft, out System.Runtime.InteropServices.ComTypes.FILETIME pFileTime) { throw new NotImplementedException(); }
        public void Inverse(out IMoniker ppmk) { throw new NotImplementedException(); }
        public void CommonPrefixWith(IMoniker pmkOther, out IMoniker ppmkPrefix) { throw new NotImplementedException(); }
        public void RelativePathTo(IMoniker pmkOther, out IMoniker ppmkRelPath) { throw new NotImplementedException(); }
        public void GetDisplayName(IBindCtx pbc, IMoniker pmkToLeft, out string ppszDisplayName) { throw new NotImplementedException(); }
        public void ParseDisplayName(IBindCtx pbc, IMoniker pmkToLeft, string pszDisplayName, out int pchEaten, out IMoniker ppmkOut) { throw new NotImplementedException(); }
        public int IsSystemMoniker(out int pdwMksys) { throw new NotImplementedException(); }
    }

    internal sealed class StandInPropertyBag : IPropertyBag
    {
        readonly string _name, _path;
        public StandInPropertyBag(string name, string path) { _name = name; _path = path; }

        public int Read(string propName, out object value, IntPtr errorLog)
        {
            // Only the friendly name and the device path can be read from this bag. Any other
            // property name fails, while a real device's bag can hold further entries.
            value = propName == "FriendlyName" ? _name : propName == "DevicePath" && !string.IsNullOrEmpty(_path) ? _path : null;
            return value != null ? StandInHr.S_OK : StandInHr.E_FAIL;
        }
    }

    /// <summary>The card's capture pin: its formats, its counters and the frames it delivers.</summary>
    internal sealed class StandInSource : IBaseFilter, IAMStreamConfig, IAMBufferNegotiation, IAMDroppedFrames
    {
        const int VideoInfoSize = 88, CapsSize = 128;
        public readonly StandInVideo Device;
        public StandInRenderer Renderer;
        int _format;
        long _interval;
        int _delivered, _dropped;
        Thread _thread;
        volatile bool _run;
        Bitmap _base;

        public StandInSource(StandInVideo device)
        {
            Device = device;
            _interval = device.Formats.Count > 0 ? Interval(device.Formats[0].MaxFps) : 333333;
        }

        public StandInFormat Format { get { return Device.Formats.Count > 0 ? Device.Formats[_format] : null; } }
        public Size FrameSize { get { var f = Format; return f != null ? new Size(f.Width, f.Height) : new Size(640, 480); } }

        static long Interval(double fps) { return (long)Math.Round(10000000.0 / fps); }

        public int GetNumberOfCapabilities(out int count, out int size)
        {
            count = Device.Formats.Count;
            size = CapsSize;
            return StandInHr.S_OK;
        }

        public int GetStreamCaps(int index, out IntPtr pmt, IntPtr caps)
        {
            pmt = IntPtr.Zero;
            if (index < 0 || index >= Device.Formats.Count) return StandInHr.S_FALSE;
            StandInFormat f = Device.Formats[index];
            pmt = MediaType(f, Interval(f.MaxFps));
            if (caps != IntPtr.Zero)
            {
                // Apart from the format GUID and the two frame intervals, every field of the
                // capabilities block stays zero. The real structure also carries the driver's
                // cropping sizes, output sizes and granularities.
                for (int i = 0; i < CapsSize; i += 4) Marshal.WriteInt32(caps, i, 0);
                Marshal.StructureToPtr(DsGuids.FORMAT_VideoInfo, caps, false);
                Marshal.WriteInt64(caps, 104, Interval(f.MaxFps));   // MinFrameInterval
                Marshal.WriteInt64(caps, 112, Interval(f.MinFps));   // MaxFrameInterval
            }
            return StandInHr.S_OK;
        }

        public int GetFormat(out IntPtr pmt)
        {
            pmt = Format != null ? MediaType(Format, _interval) : IntPtr.Zero;
            return pmt != IntPtr.Zero ? StandInHr.S_OK : StandInHr.E_FAIL;
        }

        public int SetFormat(IntPtr pmt)
        {
            var mt = (AMMediaType)Marshal.PtrToStructure(pmt, typeof(AMMediaType));
            if (mt.majorType != DsGuids.MEDIATYPE_Video || mt.formatType != DsGuids.FORMAT_VideoInfo || mt.formatPtr == IntPtr.Zero)
                return StandInHr.VFW_E_INVALIDMEDIATYPE;
            long interval = Marshal.ReadInt64(mt.formatPtr, 40);
            int w = Marshal.ReadInt32(mt.formatPtr, 52), h = Math.Abs(Marshal.ReadInt32(mt.formatPtr, 56));
            for (int i = 0; i < Device.Formats.Count; i++)
            {
                StandInFormat f = Device.Formats[i];
                if (f.Width != w || f.Height != h || SubtypeGuid(f.Subtype) != mt.subType) continue;
                if (interval < Interval(f.MaxFps) - 100 || interval > Interval(f.MinFps) + 100) continue;
                // A format marked as refused is declined as a driver does with a mode it cannot run.
                if (f.Refused) return StandInHr.VFW_E_INVALIDMEDIATYPE;
                _format = i;
                _interval = interval;
                return StandInHr.S_OK;
            }
            return StandInHr.VFW_E_INVALIDMEDIATYPE;
        }

        /// <summary>
        /// The suggested allocator properties are ignored and success is reported. A real capture
        /// pin takes the suggestion into account when it builds its allocator.
        /// </summary>
        public int SuggestAllocatorProperties(ref AllocatorProperties props) { return StandInHr.S_OK; }

        public int GetNumDropped(out int dropped) { dropped = _dropped; return StandInHr.S_OK; }
        public int GetNumNotDropped(out int notDropped) { notDropped = _delivered; return StandInHr.S_OK; }

        static IntPtr MediaType(StandInFormat f, long interval)
        {
            int bits = f.Subtype == "RGB24" ? 24 : f.Subtype == "RGB32" ? 32 : f.Subtype == "MJPG" ? 24 : 16;
            IntPtr vih = Marshal.AllocCoTaskMem(VideoInfoSize);
            for (int i = 0; i < VideoInfoSize; i += 4) Marshal.WriteInt32(vih, i, 0);
            Marshal.WriteInt64(vih, 40, interval);                 // AvgTimePerFrame
            Marshal.WriteInt32(vih, 48, 40);                       // biSize
            Marshal.WriteInt32(vih, 52, f.Width);
            Marshal.WriteInt32(vih, 56, f.Height);
            Marshal.WriteInt16(vih, 60, 1);                        // biPlanes
            Marshal.WriteInt16(vih, 62, (short)bits);
            Marshal.WriteInt32(vih, 68, f.Width * f.Height * bits / 8);
            var mt = new AMMediaType
            {
                majorType = DsGuids.MEDIATYPE_Video,
                subType = SubtypeGuid(f.Subtype),
                fixedSizeSamples = 1,
                sampleSize = f.Width * f.Height * bits / 8,
                formatType = DsGuids.FORMAT_VideoInfo,
                formatSize = VideoInfoSize,
                formatPtr = vih,
            };
            IntPtr pmt = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(AMMediaType)));
            Marshal.StructureToPtr(mt, pmt, false);
            return pmt;
        }

        /// <summary>RGB24/RGB32 have their own GUIDs; any other subtype is its FOURCC in the media subtype base GUID.</summary>
        static Guid SubtypeGuid(string subtype)
        {
            if (subtype == "RGB24") return DsGuids.MEDIASUBTYPE_RGB24;
            if (subtype == "RGB32") return DsGuids.MEDIASUBTYPE_RGB32;
            string s = (subtype + "    ").Substring(0, 4);
            int fourcc = s[0] | (s[1] << 8) | (s[2] << 16) | (s[3] << 24);
            return new Guid(fourcc, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
        }

        /// <summary>The picture of the current format: the device's picture scaled to it, or colour bars.</summary>
        public Bitmap BaseImage
        {
            get
            {
                Size s = FrameSize;
                if (_base != null && _base.Size == s) return _base;
                var bmp = new Bitmap(s.Width, s.Height, PixelFormat.Format32bppRgb);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    Image pic = null;
                    try { if (!string.IsNullOrEmpty(Device.Picture)) pic = Image.FromFile(Device.Picture); } catch { }
                    if (pic != null) using (pic) g.DrawImage(pic, 0, 0, s.Width, s.Height);
                    else
                    {
                        Color[] bars = { Color.White, Color.Yellow, Color.Cyan, Color.Lime, Color.Magenta, Color.Red, Color.Blue, Color.Black };
                        for (int i = 0; i < bars.Length; i++)
                            using (var b = new SolidBrush(bars[i]))
                                g.FillRectangle(b, s.Width * i / bars.Length, 0, s.Width / bars.Length + 1, s.Height);
                    }
                }
                _base = bmp;
                return bmp;
            }
        }

        /// <summary>Draws frame number n into r: the picture and a marker that moves from frame to frame.</summary>
        public void DrawFrame(Graphics g, Bitmap scaled, Rectangle r, long n)
        {
            g.DrawImage(scaled, r, new Rectangle(Point.Empty, scaled.Size), GraphicsUnit.Pixel);
            Size s = FrameSize;
            float scale = (float)r.Width / s.Width;
            float box = Math.Max(4, s.Height / 8f) * scale;
            float x = r.X + (n * 7 % Math.Max(1, s.Width)) * scale;
            using (var b = new SolidBrush(Color.FromArgb(230, 240, 240, 240)))
                g.FillRectangle(b, Math.Min(x, r.Right - box), r.Y + r.Height * 0.75f, box, box);
        }

        public void StartDelivery()
        {
            StopDelivery();
            _run = true;
            _thread = new Thread(Deliver) { IsBackground = true, Name = "StandIn video" };
            _thread.Start();
        }

        public void StopDelivery()
        {
            _run = false;
            Thread t = _thread;
            _thread = null;
            if (t != null && t != Thread.CurrentThread) t.Join(1000);
        }

        void Deliver()
        {
            var clock = Stopwatch.StartNew();
            long n = 0;
            double periodMs = _interval / 10000.0;
            while (_run)
            {
                double due = (n + 1) * periodMs;
                int wait = (int)(due - clock.Elapsed.TotalMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
                if (!_run) break;
                n++;
                // A card with no signal runs but delivers nothing; the file is read each second.
                if (Device.NoSignal) continue;
                // Frames whose time has passed by more than one period are lost, as a card drops them.
                long behind = (long)((clock.Elapsed.TotalMilliseconds - due) / periodMs);
                if (behind > 0) { _dropped += (int)behind; n += behind; }
                _delivered++;
                StandInRenderer r = Renderer;
                if (r != null) r.Receive(this, n);
            }
        }

        /// <summary>The file's current state for this card: its signal comes and goes with it.</summary>
        public void Refresh(StandInVideo now)
        {
            if (now != null) Device.NoSignal = now.NoSignal;
        }
    }

    [Guid("e436ebb3-524f-11ce-9f53-0020af0ba770")]
    internal sealed class StandInGraph : IGraphBuilder, IMediaFilter, IMediaControl, IMediaEventEx
    {
        const int EC_DEVICE_LOST = 31;
        readonly List<object> _filters = new List<object>();
        readonly Queue<int[]> _events = new Queue<int[]>();
        IntPtr _notifyWindow;
        int _notifyMessage;
        bool _running;
        public bool NoClock;

        public int AddFilter(IBaseFilter filter, string name)
        {
            if (filter == null) return StandInHr.E_FAIL;
            _filters.Add(filter);
            return StandInHr.S_OK;
        }

        public bool Contains(object filter) { return _filters.Contains(filter); }

        int IMediaControl.Run()
        {
            StandInSet set = StandInHub.Load();
            foreach (object f in _filters)
            {
                var src = f as StandInSource;
                if (src == null) continue;
                if (set.FindVideo(src.Device.Path, src.Device.Name) == null) return StandInHr.E_NOTFOUND;
                if (src.Renderer == null) return StandInHr.VFW_E_CANNOT_CONNECT;
            }
            foreach (object f in _filters) (f as StandInSource)?.StartDelivery();
            if (!_running) StandInHub.Watch(OnTick);
            _running = true;
            return StandInHr.S_OK;
        }

        /// <summary>
        /// Pausing throws in this stub. The real filter graph moves every filter into the paused
        /// state.
        /// </summary>
        int IMediaControl.Pause() { throw new NotImplementedException(); }

        int IMediaControl.Stop()
        {
            foreach (object f in _filters) (f as StandInSource)?.StopDelivery();
            if (_running) StandInHub.Unwatch(OnTick);
            _running = false;
            return StandInHr.S_OK;
        }

        void OnTick(StandInSet set)
        {
            foreach (object f in _filters)
            {
                var src = f as StandInSource;
                if (src == null) continue;
                StandInVideo now = set.FindVideo(src.Device.Path, src.Device.Name);
                src.Refresh(now);
                if (now != null) continue;
                // The card left: the graph stops delivering and tells its window, as DirectShow does.
                src.StopDelivery();
                lock (_events) _events.Enqueue(new[] { EC_DEVICE_LOST, 0, 0 });
                StandInHub.Unwatch(OnTick);
                _running = false;
                StandInHub.Post(_notifyWindow, _notifyMessage, IntPtr.Zero, IntPtr.Zero);
                return;
            }
        }

        /// <summary>
        /// The timeout is ignored, and an empty queue returns E_ABORT at once. The real event
        /// interface waits up to the timeout for an event before giving E_ABORT.
        /// </summary>
        public int GetEvent(out int code, out IntPtr param1, out IntPtr param2, int timeout)
        {
            lock (_events)
            {
                if (_events.Count == 0) { code = 0; param1 = param2 = IntPtr.Zero; return StandInHr.E_ABORT; }
                int[] e = _events.Dequeue();
                code = e[0]; param1 = (IntPtr)e[1]; param2 = (IntPtr)e[2];
                return StandInHr.S_OK;
            }
        }

        /// <summary>
        /// Nothing is freed here, because the queued parameters are plain integers. Real events can
        /// carry parameters that this call must release.
        /// </summary>
        public int FreeEventParams(int code, IntPtr param1, IntPtr param2) { return StandInHr.S_OK; }

        public int SetNotifyWindow(IntPtr hwnd, int message, IntPtr instanceData)
        {
            _notifyWindow = hwnd;
            _notifyMessage = message;
            return StandInHr.S_OK;
        }

        /// <summary>
        /// Only whether a clock was passed is recorded. Delivery timing in this stub always uses
        /// its own stopwatch, whereas the real graph hands the given reference clock to its
        /// filters, and a null clock lets it run unclocked.
        /// </summary>
        public int SetSyncSource(IntPtr clock) { NoClock = clock == IntPtr.Zero; return StandInHr.S_OK; }

        /// <summary>
        /// Members from here on throw in this stub. The real graph returns an event handle, waits
        /// for completion, keeps or restores default event handling, and reports its class ID and
        /// state.
        /// </summary>
        public int GetEventHandle(out IntPtr handle) { throw new NotImplementedException(); }
        public int WaitForCompletion(int timeout, out int code) { throw new NotImplementedException(); }
        public int CancelDefaultHandling(int code) { throw new NotImplementedException(); }
        public int RestoreDefaultHandling(int code) { throw new NotImplementedException(); }
        public int GetClassID(out Guid classId) { throw new NotImplementedException(); }
        int IMediaFilter.Stop() { throw new NotImplementedException(); }
        int IMediaFilter.Pause() { throw new NotImplementedException(); }
        int IMediaFilter.Run(long start) { throw new NotImplementedException(); }
        public int GetState(int timeout, out int state) { throw new NotImplementedException(); }
    }

    [Guid("BF87B6E1-8C27-11d0-B3F0-00AA003761C5")]
    internal sealed class StandInGraphBuilder : ICaptureGraphBuilder2
    {
        StandInGraph _graph;

        public int SetFiltergraph(IGraphBuilder graph)
        {
            _graph = graph as StandInGraph;
            return _graph != null ? StandInHr.S_OK : StandInHr.E_FAIL;
        }

        public int FindInterface(ref Guid category, ref Guid type, IBaseFilter filter, ref Guid iid, out object result)
        {
            result = null;
            var src = filter as StandInSource;
            // The card has a capture pin only; its stream interfaces are the source itself.
            if (src == null || category != DsGuids.PIN_CATEGORY_CAPTURE) return StandInHr.E_FAIL;
            if (iid == DsGuids.IID_IAMStreamConfig || iid == DsGuids.IID_IAMBufferNegotiation || iid == DsGuids.IID_IAMDroppedFrames)
            {
                result = src;
                return StandInHr.S_OK;
            }
            return StandInHr.E_NOINTERFACE;
        }

        public int RenderStream(ref Guid category, ref Guid type, object source, IBaseFilter compressor, IBaseFilter renderer)
        {
            var src = source as StandInSource;
            var ren = renderer as StandInRenderer;
            if (src == null || ren == null || category != DsGuids.PIN_CATEGORY_CAPTURE) return StandInHr.VFW_E_CANNOT_CONNECT;
            if (_graph == null || !_graph.Contains(src) || !_graph.Contains(ren)) return StandInHr.VFW_E_NOT_IN_GRAPH;
            src.Renderer = ren;
            return StandInHr.S_OK;
        }

        /// <summary>
        /// Both calls throw here. The real capture graph builder returns its graph and can create a
        /// file writer and multiplexer for an output file.
        /// </summary>
        public int GetFiltergraph(out IGraphBuilder graph) { throw new NotImplementedException(); }
        public int SetOutputFileName(ref Guid type, string file, out IBaseFilter mux, out IntPtr sink) { throw new NotImplementedException(); }
    }

    /// <summary>The windowless VMR-9: draws the last frame letterboxed into the clipping window.</summary>
    [Guid("51b4abf3-748f-4e3b-a276-c828330e926a")]
    internal sealed class StandInRenderer : IBaseFilter, IVMRFilterConfig9, IVMRWindowlessControl9, IQualProp
    {
        readonly object _lock = new object();
        readonly Queue<long> _recent = new Queue<long>();
        IntPtr _window;
        Rectangle _position;
        Color _border = Color.Black;
        StandInSource _source;
        long _frame = -1;
        int _drawn;
        bool _repaintQueued;
        Bitmap _scaled;

        /// <summary>
        /// Only the single mode value shown is accepted here. The real VMR-9 also accepts its other
        /// rendering modes.
        /// </summary>
        public int SetRenderingMode(int mode) { return mode == 2 ? StandInHr.S_OK : StandInHr.E_FAIL; }
        public int SetVideoClippingWindow(IntPtr hwnd) { _window = hwnd; return StandInHr.S_OK; }
        /// <summary>
        /// The aspect-ratio mode is ignored. The picture is always letterboxed by Letterbox, while
        /// the real windowless VMR-9 can also be set to stretch the picture over the whole
        /// rectangle.
        /// </summary>
        public int SetAspectRatioMode(int mode) { return StandInHr.S_OK; }
        public int SetBorderColor(int color) { _border = ColorTranslator.FromWin32(color); return StandInHr.S_OK; }
        /// <summary>
        /// The call is a no-op that reports success. The real renderer reacts to the display
        /// change.
        /// </summary>
        public int DisplayModeChanged() { return StandInHr.S_OK; }

        /// <summary>
        /// The source rectangle is ignored, and the whole frame is always drawn. The real renderer
        /// shows only the part of the video that the source rectangle names.
        /// </summary>
        public int SetVideoPosition(IntPtr source, ref RECT dest)
        {
            lock (_lock) _position = Rectangle.FromLTRB(dest.left, dest.top, dest.right, dest.bottom);
            return StandInHr.S_OK;
        }

        /// <summary>A frame from the source: counted as drawn, and the window asked to show it.</summary>
        public void Receive(StandInSource source, long n)
        {
            bool queue;
            lock (_lock)
            {
                _source = source;
                _frame = n;
                _drawn++;
                long now = Stopwatch.GetTimestamp();
                _recent.Enqueue(now);
                while (_recent.Count > 0 && now - _recent.Peek() > Stopwatch.Frequency) _recent.Dequeue();
                queue = !_repaintQueued;
                _repaintQueued = true;
            }
            if (!queue) return;
            Control c = Control.FromHandle(_window);
            try { if (c != null && c.IsHandleCreated) c.BeginInvoke((Action)c.Invalidate); else lock (_lock) _repaintQueued = false; }
            catch { lock (_lock) _repaintQueued = false; }
        }

        /// <summary>
        /// The hwnd argument is ignored, and drawing goes only to the device context that is passed
        /// in.
        /// </summary>
        public int RepaintVideo(IntPtr hwnd, IntPtr hdc)
        {
            lock (_lock)
            {
                _repaintQueued = false;
                using (Graphics g = Graphics.FromHdc(hdc))
                {
                    using (var b = new SolidBrush(_border)) g.FillRectangle(b, _position);
                    if (_source == null || _frame < 0) return StandInHr.S_OK;
                    Rectangle r = Letterbox(_position, _source.FrameSize);
                    if (r.Width <= 0 || r.Height <= 0) return StandInHr.S_OK;
                    if (_scaled == null || _scaled.Size != r.Size)
                    {
                        _scaled?.Dispose();
                        _scaled = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppRgb);
                        using (Graphics sg = Graphics.FromImage(_scaled)) sg.DrawImage(_source.BaseImage, 0, 0, r.Width, r.Height);
                    }
                    _source.DrawFrame(g, _scaled, r, _frame);
                }
            }
            return StandInHr.S_OK;
        }

        static Rectangle Letterbox(Rectangle area, Size video)
        {
            if (video.Width <= 0 || video.Height <= 0) return area;
            double scale = Math.Min((double)area.Width / video.Width, (double)area.Height / video.Height);
            int w = (int)(video.Width * scale), h = (int)(video.Height * scale);
            return new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
        }

        /// <summary>The frame shown, as a packed 32-bit bottom-up DIB in CoTaskMem.</summary>
        public int GetCurrentImage(out IntPtr dib)
        {
            dib = IntPtr.Zero;
            StandInSource src;
            long n;
            lock (_lock) { src = _source; n = _frame; }
            if (src == null || n < 0) return StandInHr.E_FAIL;
            Size s = src.FrameSize;
            using (var bmp = new Bitmap(s.Width, s.Height, PixelFormat.Format32bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bmp)) src.DrawFrame(g, src.BaseImage, new Rectangle(Point.Empty, s), n);
                BitmapData data = bmp.LockBits(new Rectangle(Point.Empty, s), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                try
                {
                    int stride = s.Width * 4;
                    dib = Marshal.AllocCoTaskMem(40 + stride * s.Height);
                    Marshal.WriteInt32(dib, 0, 40);
                    Marshal.WriteInt32(dib, 4, s.Width);
                    Marshal.WriteInt32(dib, 8, s.Height);     // positive: bottom-up
                    Marshal.WriteInt16(dib, 12, 1);
                    Marshal.WriteInt16(dib, 14, 32);
                    Marshal.WriteInt32(dib, 16, 0);           // BI_RGB
                    Marshal.WriteInt32(dib, 20, stride * s.Height);
                    for (int i = 24; i < 40; i += 4) Marshal.WriteInt32(dib, i, 0);
                    var row = new byte[stride];
                    for (int y = 0; y < s.Height; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, stride);
                        Marshal.Copy(row, 0, dib + 40 + (s.Height - 1 - y) * stride, stride);
                    }
                }
                finally { bmp.UnlockBits(data); }
            }
            return StandInHr.S_OK;
        }

        public int get_FramesDrawn(out int frames) { frames = _drawn; return StandInHr.S_OK; }
        // Every frame that reaches the stand-in renderer is drawn; it never drops one.
        public int get_FramesDroppedInRenderer(out int frames) { frames = 0; return StandInHr.S_OK; }
        public int get_AvgFrameRate(out int rate)
        {
            lock (_lock)
            {
                long[] t = _recent.ToArray();
                rate = t.Length < 2 ? 0 : (int)Math.Round((t.Length - 1) * 100.0 * Stopwatch.Frequency / (t[t.Length - 1] - t[0]));
            }
            return StandInHr.S_OK;
        }

        /// <summary>
        /// Every member from here on throws in this stub. The real VMR-9 supports compositors,
        /// several streams, rendering preferences, the native and ideal video sizes, the current
        /// position and the aspect-ratio mode.
        /// </summary>
        public int SetImageCompositor(IntPtr compositor) { throw new NotImplementedException(); }
        public int SetNumberOfStreams(int streams) { throw new NotImplementedException(); }
        public int GetNumberOfStreams(out int streams) { throw new NotImplementedException(); }
        public int SetRenderingPrefs(int prefs) { throw new NotImplementedException(); }
        public int GetRenderingPrefs(out int prefs) { throw new NotImplementedException(); }
        public int GetNativeVideoSize(out int width, out int height, out int arWidth, out int arHeight) { throw new NotImplementedException(); }
        public int GetMinIdealVideoSize(out int width, out int height) { throw new NotImplementedException(); }
        public int GetMaxIdealVideoSize(out int width, out int height) { throw new NotImplementedException(); }
        public int GetVideoPosition(out RECT source, out RECT dest) { throw new NotImplementedException(); }
        public int GetAspectRatioMode(out int mode) { throw new NotImplementedException(); }
    }
}
