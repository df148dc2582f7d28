/*
 * Drives a DirectShow capture device into a windowless VMR9 renderer and reports formats, events,
 * counters and frames. Start opens the device's source filter in a new filter graph, reads its
 * stream capabilities into a merged and sorted format list, and asks the caller's rank function
 * for an order. It then tries the capability indices of the ranked formats one after another,
 * rebuilding the graph after each failure, and ends with an attempt that keeps the device's
 * default format. The running graph's COM interfaces live in fields that the public members read
 * and that Stop releases; each public member checks them for null, so it can be called when
 * nothing runs.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using EasyCapture.Native;

namespace EasyCapture
{
    // DirectShow capture: stream format negotiation, the fallback cascade and the
    // windowless (VMR9) rendering surface.
    sealed class VideoCapture : IDisposable
    {
        /// <summary>
        /// Owns every filter; OpenSource replaces it on each attempt and Stop releases it after
        /// everything that lives inside it.
        /// </summary>
        IGraphBuilder _graph;
        ICaptureGraphBuilder2 _builder;
        IBaseFilter _source;
        IBaseFilter _vmr;
        IVMRWindowlessControl9 _windowless;
        IMediaControl _control;
        IMediaEventEx _events;
        IQualProp _qual;
        IAMDroppedFrames _dropped;

        /// <summary>
        /// EnumerateFormats uses this as the minimum buffer it allocates and as the threshold for
        /// reading the frame interval range at offsets 104 and 112; a driver that reports a smaller
        /// size gives no range.
        /// </summary>
        const int CapsSize = 128;     // sizeof(VIDEO_STREAM_CONFIG_CAPS), 64-bit layout
        /// <summary>
        /// Counts the attempt that keeps the device's default format, so at most five explicit
        /// format attempts are made.
        /// </summary>
        const int MaxAttempts = 6;

        // DirectShow event codes
        const int EcComplete = 1;
        const int EcUserAbort = 2;
        const int EcErrorAbort = 3;
        /// <summary>
        /// ProcessEvents treats this code as removal only when its second parameter is zero, which
        /// distinguishes removal from the device becoming available again.
        /// </summary>
        const int EcDeviceLost = 31;

        /// <summary>
        /// The format the successful attempt requested; null when the attempt that keeps the
        /// default format was the one that ran.
        /// </summary>
        public VideoFormat Current { get; private set; }
        /// <summary>
        /// Read back from the pin after the graph runs, so it can differ from Current and is filled
        /// even when Current is null.
        /// </summary>
        public VideoFormat Delivered { get; private set; }
        /// <summary>
        /// True when any attempt after the first one succeeded; with an empty ranked list the
        /// default-format attempt is the first, so this stays false.
        /// </summary>
        public bool UsedFallback { get; private set; }
        public bool Running { get; private set; }
        public bool LowLatency { get; private set; }

        /// <summary>
        /// rank receives the enumerated formats and returns the order to try them in; it is not
        /// called when the device lists no usable format.
        /// </summary>
        public void Start(VideoDevice device, IntPtr videoWindow, Size windowSize,
            IntPtr notifyWindow, int notifyMessage, bool lowLatency,
            Func<List<VideoFormat>, List<VideoFormat>> rank)
        {
            Stop();
            LowLatency = lowLatency;
            UsedFallback = false;
            // Cleared before OpenSource so that if opening fails, Formats does not still hold the
            // previous device's list.
            Formats = new List<VideoFormat>();
            Current = null;
            Delivered = null;

            // A DeviceBusyException from here leaves Start directly, before any format is tried.
            OpenSource(device);

            // The device's formats are enumerated once; the alternatives of the
            // ranked formats fill the first attempts, and a last attempt runs the
            // device with its own default format.
            IAMStreamConfig enumerated = FindStreamConfig();
            try
            {
                // The config interface is released in the finally even when enumeration throws, so
                // no reference outlives this block.
                Formats = enumerated != null ? EnumerateFormats(enumerated)
                                             : new List<VideoFormat>();
            }
            finally { FinalRelease(enumerated); }

            // Pairs a format with one capability index. Example: A with indices 3 and 7 and B with
            // 2, 4, 5 gives A/3, A/7, B/2, B/4, B/5, then the default-format entry; a sixth ranked
            // index would be dropped by the break.
            var cascade = new List<KeyValuePair<VideoFormat, int>>();
            var ranked = (Formats.Count > 0 && rank != null) ? rank(Formats) : new List<VideoFormat>();
            foreach (VideoFormat f in ranked)
            {
                foreach (KeyValuePair<int, string> alt in f.Alternatives)
                {
                    if (cascade.Count >= MaxAttempts - 1) break;   // leave the blind slot
                    cascade.Add(new KeyValuePair<VideoFormat, int>(f, alt.Key));
                }
            }
            // A null format with index -1 makes BuildAndRun skip ApplyFormat and connect whatever
            // the pin currently offers.
            cascade.Add(new KeyValuePair<VideoFormat, int>(null, -1));   // blind attempt

            Exception last = null;
            for (int i = 0; i < cascade.Count; i++)
            {
                try
                {
                    // The first attempt reuses the graph opened above; each catch below calls
                    // Stop, so every later attempt has to open the device again.
                    if (i > 0) OpenSource(device);   // fresh graph per attempt
                    VideoFormat f = cascade[i].Key;
                    BuildAndRun(f, cascade[i].Value, videoWindow, windowSize, notifyWindow, notifyMessage);
                    Current = f;
                    UsedFallback = i > 0;
                    ReadDeliveredFormat();
                    // Looked up only after the graph runs, because the counters are probed with
                    // GetNumNotDropped.
                    _dropped = FindDroppedFrames();
                    Running = true;
                    return;
                }
                catch (DeviceBusyException) { Stop(); throw; }
                catch (Exception ex) { last = ex; Stop(); }
            }
            // Reports the failure of the final attempt, the one with the default format.
            throw last ?? new LocException("err.start");
        }

        /// <summary>
        /// Creates the graph and the capture graph builder, attaches the builder to the graph, and
        /// binds the device moniker to its filter.
        /// </summary>
        void OpenSource(VideoDevice device)
        {
            // Releases the previous attempt's graph before fresh objects replace the fields.
            Stop();
            _graph = (IGraphBuilder)DsUtil.CreateCom(DsGuids.CLSID_FilterGraph);
            _builder = (ICaptureGraphBuilder2)DsUtil.CreateCom(DsGuids.CLSID_CaptureGraphBuilder2);
            Check(_builder.SetFiltergraph(_graph), "err.prepare");

            object obj;
            try
            {
                Guid iid = DsGuids.IID_IBaseFilter;
                // Any failure to bind the moniker is reported as a busy device, whatever the
                // underlying exception.
                device.Moniker.BindToObject(null, null, ref iid, out obj);
            }
            catch { Stop(); throw new DeviceBusyException("err.busy"); }
            _source = (IBaseFilter)obj;
            // A failed AddFilter also counts as a busy device, so Start gives up without trying
            // other formats.
            if (_graph.AddFilter(_source, "Capturadora") < 0)
            {
                Stop();
                throw new DeviceBusyException("err.cannotOpen");
            }
        }

        /// <summary>
        /// The format is set on the unconnected pin first, then buffer sizes are suggested, then
        /// the renderer is added and connected, and only then is the graph started.
        /// </summary>
        void BuildAndRun(VideoFormat f, int capsIndex, IntPtr videoWindow, Size windowSize,
            IntPtr notifyWindow, int notifyMessage)
        {
            if (f != null)
            {
                IAMStreamConfig config = FindStreamConfig();
                try
                {
                    if (config == null) throw new LocException("err.noFormatControl");
                    ApplyFormat(config, capsIndex, f);
                }
                finally { FinalRelease(config); }
            }
            if (LowLatency) SuggestFewBuffers();   // before RenderStream negotiates the pipeline

            _vmr = (IBaseFilter)DsUtil.CreateCom(DsGuids.CLSID_VideoMixingRenderer9);
            Check(_graph.AddFilter(_vmr, "Video"), "err.renderer");
            // Windowless mode has to be chosen before any VMR pin connects, which is why this
            // comes before RenderStream.
            Check(((IVMRFilterConfig9)_vmr).SetRenderingMode(2 /* WINDOWLESS */), "err.renderer");
            _windowless = (IVMRWindowlessControl9)_vmr;
            _windowless.SetVideoClippingWindow(videoWindow);
            // Letterboxing keeps the source aspect ratio; the bars are filled with border colour
            // 0, which is black.
            _windowless.SetAspectRatioMode(1 /* LETTER_BOX */);
            _windowless.SetBorderColor(0);

            Guid cat = DsGuids.PIN_CATEGORY_CAPTURE;
            Guid type = DsGuids.MEDIATYPE_Video;
            // The null intermediate filter lets the builder insert whatever converter or decoder
            // it needs; if the capture pin cannot be rendered, the preview pin is tried.
            int hr = _builder.RenderStream(ref cat, ref type, _source, null, _vmr);
            if (hr < 0)
            {
                cat = DsGuids.PIN_CATEGORY_PREVIEW;
                hr = _builder.RenderStream(ref cat, ref type, _source, null, _vmr);
            }
            if (hr < 0)
            {
                // A failed connection names the requested resolution and rate when a format was
                // set, and otherwise reports a plain connection error.
                LocException ex = f != null
                    ? new LocException("err.formatRejected", f.ResolutionText, f.FpsText)
                    : new LocException("err.connect");
                ex.HResultCode = hr;
                throw ex;
            }
            // Latency mode only: a graph without a reference clock renders each frame
            // as soon as it arrives instead of scheduling it.
            if (LowLatency) ((IMediaFilter)_graph).SetSyncSource(IntPtr.Zero);

            // May be null if the renderer lacks IQualProp; FramesDrawn, MeasuredFps and
            // ReadCounters then report their fallback values.
            _qual = _vmr as IQualProp;
            _events = (IMediaEventEx)_graph;
            // The graph posts notifyMessage to notifyWindow when events are queued; the host is
            // expected to call ProcessEvents then.
            _events.SetNotifyWindow(notifyWindow, notifyMessage, IntPtr.Zero);
            _control = (IMediaControl)_graph;
            // Sets the destination rectangle before Run, so the first frame is drawn at the
            // window's size.
            SetVideoSize(windowSize);
            Check(_control.Run(), "err.start");
        }

        // Asks the capture (or else preview) pin for few buffers: fewer frames queued
        // between device and output means lower latency. Best effort.
        void SuggestFewBuffers()
        {
            Guid type = DsGuids.MEDIATYPE_Video;
            Guid iid = DsGuids.IID_IAMBufferNegotiation;
            foreach (Guid cat in new[] { DsGuids.PIN_CATEGORY_CAPTURE, DsGuids.PIN_CATEGORY_PREVIEW })
            {
                Guid c = cat;
                object comObj = null;
                try
                {
                    if (_builder.FindInterface(ref c, ref type, _source, ref iid, out comObj) >= 0)
                    {
                        var neg = comObj as IAMBufferNegotiation;
                        if (neg != null)
                        {
                            AllocatorProperties props = new AllocatorProperties
                            {
                                cBuffers = 3,
                                cbBuffer = -1,   // no preference
                                cbAlign = -1,
                                cbPrefix = -1
                            };
                            neg.SuggestAllocatorProperties(ref props);
                            // The finally still releases comObj before this return, and the
                            // preview pin is not tried once the capture pin has taken the
                            // suggestion.
                            return;
                        }
                    }
                }
                catch { }
                finally { FinalRelease(comObj); }
            }
        }

        // What the graph actually negotiated, for the on-screen format display.
        void ReadDeliveredFormat()
        {
            Delivered = null;
            IAMStreamConfig config = null;
            IntPtr pmt = IntPtr.Zero;
            try
            {
                config = FindStreamConfig();
                if (config == null || config.GetFormat(out pmt) < 0 || pmt == IntPtr.Zero) return;
                AMMediaType mt;
                Delivered = ParseMediaType(pmt, out mt);
                // CapsIndex -1 keeps this entry from being mistaken for an index that ApplyFormat
                // could use.
                if (Delivered != null) Delivered.CapsIndex = -1;   // not enumerable - just its numbers
            }
            catch { }
            finally
            {
                DsUtil.FreeMediaType(pmt);
                FinalRelease(config);
            }
        }

        /// <summary>
        /// Stops the graph and detaches the notify window before releasing anything, so no further
        /// messages arrive for a graph being torn down.
        /// </summary>
        public void Stop()
        {
            Running = false;
            try { if (_control != null) _control.Stop(); } catch { }
            try { if (_events != null) _events.SetNotifyWindow(IntPtr.Zero, 0, IntPtr.Zero); }
            catch { }
            // These four are casts of _graph or _vmr and share their runtime callable wrappers, so
            // they are only cleared here; releasing the owners below frees them.
            _control = null;
            _events = null;
            _qual = null;
            _windowless = null;
            FinalRelease(_dropped); _dropped = null;
            FinalRelease(_vmr); _vmr = null;
            FinalRelease(_source); _source = null;
            FinalRelease(_builder); _builder = null;
            FinalRelease(_graph); _graph = null;
        }

        public void Dispose() { Stop(); }

        /// <summary>
        /// The merged, sorted list from the latest Start; empty when the device offers no parseable
        /// capability.
        /// </summary>
        public List<VideoFormat> Formats { get; private set; } = new List<VideoFormat>();

        // Drains the graph's event queue. Returns true when the device was removed;
        // error is set on completion, user abort or error abort.
        public bool ProcessEvents(out bool error)
        {
            bool lost = false;
            error = false;
            if (_events == null) return false;
            try
            {
                while (_events != null && _events.GetEvent(out int evCode, out IntPtr p1, out IntPtr p2, 0) == 0)
                {
                    _events.FreeEventParams(evCode, p1, p2);
                    if (evCode == EcDeviceLost && p2 == IntPtr.Zero) lost = true;
                    if (evCode == EcErrorAbort || evCode == EcUserAbort
                        || evCode == EcComplete)
                        error = true;
                }
            }
            catch { }
            return lost;
        }

        public void SetVideoSize(Size size)
        {
            if (_windowless == null) return;
            // Clamping to 1 keeps the rectangle non-empty when the window is minimised to zero
            // size; the zero source pointer keeps the whole video frame.
            RECT r = new RECT(0, 0, Math.Max(1, size.Width), Math.Max(1, size.Height));
            try { _windowless.SetVideoPosition(IntPtr.Zero, ref r); } catch { }
        }

        /// <summary>
        /// In windowless mode the renderer draws only when asked, so the host passes its window and
        /// device context here when it paints.
        /// </summary>
        public void Repaint(IntPtr hwnd, IntPtr hdc)
        {
            try { if (_windowless != null) _windowless.RepaintVideo(hwnd, hdc); } catch { }
        }

        // The VMR resets its surface when the desktop depth changes; without this
        // call a colour-depth switch leaves the video region undrawn.
        public void DisplayModeChanged()
        {
            try { if (_windowless != null) _windowless.DisplayModeChanged(); } catch { }
        }

        // Total frames the renderer has drawn, or -1.
        public int FramesDrawn
        {
            get
            {
                if (_qual == null) return -1;
                try
                {
                    int v;
                    return _qual.get_FramesDrawn(out v) >= 0 ? v : -1;
                }
                catch { return -1; }
            }
        }

        // One sample of the renderer's and the capture source's own counters,
        // unfiltered; -1 where a counter is not available.
        public StatsSample ReadCounters()
        {
            StatsSample s = new StatsSample
            {
                Ticks = Stopwatch.GetTimestamp(),
                Drawn = -1,
                RendererDropped = -1,
                Delivered = -1,
                CaptureDropped = -1
            };
            // When nothing runs, all counters stay at -1 and only Ticks is filled.
            if (!Running) return s;
            try
            {
                if (_qual != null)
                {
                    int v;
                    if (_qual.get_FramesDrawn(out v) >= 0) s.Drawn = v;
                    if (_qual.get_FramesDroppedInRenderer(out v) >= 0) s.RendererDropped = v;
                }
                if (_dropped != null)
                {
                    int v;
                    if (_dropped.GetNumNotDropped(out v) >= 0) s.Delivered = v;
                    if (_dropped.GetNumDropped(out v) >= 0) s.CaptureDropped = v;
                }
            }
            catch { }
            return s;
        }

        // The capture source's own frame counters, obtained from the capture/preview
        // pin's stream. A failed or unsupported interface just leaves the source
        // without these two figures.
        IAMDroppedFrames FindDroppedFrames()
        {
            if (_builder == null || _source == null) return null;
            Guid type = DsGuids.MEDIATYPE_Video;
            Guid iid = DsGuids.IID_IAMDroppedFrames;
            foreach (Guid cat in new[] { DsGuids.PIN_CATEGORY_CAPTURE, DsGuids.PIN_CATEGORY_PREVIEW })
            {
                Guid c = cat;
                try
                {
                    object o;
                    if (_builder.FindInterface(ref c, ref type, _source, ref iid, out o) >= 0)
                    {
                        var drops = o as IAMDroppedFrames;
                        if (drops != null)
                        {
                            int probe;
                            if (drops.GetNumNotDropped(out probe) >= 0) return drops;
                            FinalRelease(o);
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        // Average rate reported by the renderer, in frames per second.
        public double MeasuredFps
        {
            get
            {
                if (_qual == null) return 0;
                try
                {
                    int v;
                    return _qual.get_AvgFrameRate(out v) >= 0 ? v / 100.0 : 0;
                }
                catch { return 0; }
            }
        }

        // A 24 bpp copy of the image the renderer currently shows. Null before the
        // first frame and for depths other than 24 or 32 bits.
        public Bitmap GetCurrentFrame()
        {
            if (_windowless == null) return null;
            IntPtr dib = IntPtr.Zero;
            try
            {
                if (_windowless.GetCurrentImage(out dib) < 0 || dib == IntPtr.Zero) return null;
                int cbSize = Marshal.ReadInt32(dib, 0);
                int width = Marshal.ReadInt32(dib, 4);
                int height = Marshal.ReadInt32(dib, 8);
                int bitCount = Marshal.ReadInt16(dib, 14);
                int compression = Marshal.ReadInt32(dib, 16);
                if (width <= 0 || height == 0 || bitCount != 32 && bitCount != 24) return null;
                bool bottomUp = height > 0;
                height = Math.Abs(height);
                // DIB rows are padded to 4 bytes: width 641 at 24 bits gives (15384+31)/32*4 =
                // 1924 bytes instead of 1923.
                int srcStride = (width * bitCount + 31) / 32 * 4;
                // Compression 3 is BI_BITFIELDS, where three 4-byte colour masks sit between the
                // header and the pixels.
                int offset = cbSize + (compression == 3 ? 12 : 0);   // skip colour masks
                Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                var dst = bmp.LockBits(new Rectangle(0, 0, width, height),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                try
                {
                    unsafe
                    {
                        byte* src = (byte*)dib.ToPointer() + offset;
                        int bytesPerPixel = bitCount / 8;
                        for (int y = 0; y < height; y++)
                        {
                            // A positive height marks a bottom-up DIB, so output row y is read
                            // from source row height-1-y.
                            byte* row = src + (long)(bottomUp ? height - 1 - y : y) * srcStride;
                            byte* d = (byte*)dst.Scan0.ToPointer() + (long)y * dst.Stride;
                            for (int x = 0; x < width; x++)
                            {
                                // Both layouts store blue, green, red in that order, so the first
                                // three bytes are copied as they are and the fourth byte of a
                                // 32-bit pixel is dropped.
                                d[0] = row[0]; d[1] = row[1]; d[2] = row[2];
                                row += bytesPerPixel; d += 3;
                            }
                        }
                    }
                }
                finally { bmp.UnlockBits(dst); }
                return bmp;
            }
            catch { return null; }
            finally
            {
                if (dib != IntPtr.Zero) Marshal.FreeCoTaskMem(dib);
            }
        }

        // The capture (or else preview) pin's format configuration interface.
        IAMStreamConfig FindStreamConfig()
        {
            if (_builder == null || _source == null) return null;
            Guid type = DsGuids.MEDIATYPE_Video;
            Guid iid = DsGuids.IID_IAMStreamConfig;
            foreach (Guid cat in new[] { DsGuids.PIN_CATEGORY_CAPTURE, DsGuids.PIN_CATEGORY_PREVIEW })
            {
                Guid c = cat;
                object o;
                if (_builder.FindInterface(ref c, ref type, _source, ref iid, out o) >= 0)
                {
                    IAMStreamConfig cfg = o as IAMStreamConfig;
                    if (cfg != null) return cfg;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads width, height, frame interval and subtype from a video media type; returns null
        /// for other major types, other format blocks, blocks too short to hold a bitmap header, or
        /// non-positive sizes.
        /// </summary>
        static VideoFormat ParseMediaType(IntPtr pmt, out AMMediaType mt)
        {
            mt = (AMMediaType)Marshal.PtrToStructure(pmt, typeof(AMMediaType));
            if (mt.majorType != DsGuids.MEDIATYPE_Video || mt.formatPtr == IntPtr.Zero) return null;
            int headerOffset;
            // The bitmap header follows 48 bytes of VIDEOINFOHEADER fields or 72 bytes of
            // VIDEOINFOHEADER2 fields; each minimum size adds its 40-byte header.
            if (mt.formatType == DsGuids.FORMAT_VideoInfo && mt.formatSize >= 88) headerOffset = 48;
            else if (mt.formatType == DsGuids.FORMAT_VideoInfo2 && mt.formatSize >= 112) headerOffset = 72;
            else return null;

            int width = Marshal.ReadInt32(mt.formatPtr, headerOffset + 4);   // biWidth
            // The absolute value is used because a negative height only marks a top-down layout.
            int height = Math.Abs(Marshal.ReadInt32(mt.formatPtr, headerOffset + 8));   // biHeight
            // AvgTimePerFrame is at offset 40 in both layouts, in 100-ns units; when it is
            // missing, 333333 (about 30 fps) is assumed.
            long avg = Marshal.ReadInt64(mt.formatPtr, 40);   // AvgTimePerFrame
            if (width <= 0 || height <= 0) return null;
            string sub = SubtypeName(mt.subType, out int score);
            return new VideoFormat
            {
                Width = width,
                Height = height,
                Interval = avg > 0 ? avg : 333333,
                Subtype = sub,
                Score = score
            };
        }

        /// <summary>
        /// Turns each capability into one entry per frame interval from FrameIntervals, merges
        /// entries with the same resolution and rate, drops low rates where a normal one exists,
        /// and sorts largest first.
        /// </summary>
        internal static List<VideoFormat> EnumerateFormats(IAMStreamConfig config)
        {
            var list = new List<VideoFormat>();
            if (config.GetNumberOfCapabilities(out int count, out int capsSize) < 0) return list;
            IntPtr caps = Marshal.AllocCoTaskMem(Math.Max(capsSize, CapsSize));
            try
            {
                for (int i = 0; i < count; i++)
                {
                    IntPtr pmt = IntPtr.Zero;
                    try
                    {
                        // A failing or unparseable index is skipped, and the per-index catch keeps
                        // one bad capability from losing the rest.
                        if (config.GetStreamCaps(i, out pmt, caps) < 0 || pmt == IntPtr.Zero) continue;
                        AMMediaType mt;
                        var f = ParseMediaType(pmt, out mt);
                        if (f == null) continue;
                        long avg = Marshal.ReadInt64(mt.formatPtr, 40);
                        // With a short caps structure both bounds are 0, and FrameIntervals then
                        // uses the current interval alone.
                        long minI = capsSize >= CapsSize ? Marshal.ReadInt64(caps, 104) : 0;
                        long maxI = capsSize >= CapsSize ? Marshal.ReadInt64(caps, 112) : 0;
                        foreach (var interval in FrameIntervals(minI, maxI, avg))
                        {
                            list.Add(new VideoFormat
                            {
                                Width = f.Width,
                                Height = f.Height,
                                Interval = interval,
                                CapsIndex = i,
                                Subtype = f.Subtype,
                                Score = f.Score
                            });
                        }
                    }
                    catch { }
                    finally { DsUtil.FreeMediaType(pmt); }
                }
            }
            finally { Marshal.FreeCoTaskMem(caps); }

            // Collapse the same resolution/fps offered under several formats into
            // one entry, keeping the alternatives in native format order.
            var merged = new Dictionary<string, VideoFormat>();
            var order = new List<string>();
            var byFormat = new Dictionary<string, List<VideoFormat>>();
            foreach (var f in list)
            {
                // Invariant formatting keeps the key independent of the user's decimal separator.
                string key = f.Width + "x" + f.Height + "@" + f.FpsKey.ToString(System.Globalization.CultureInfo.InvariantCulture);
                VideoFormat existing;
                if (!merged.TryGetValue(key, out existing))
                {
                    merged[key] = f;
                    order.Add(key);
                    byFormat[key] = new List<VideoFormat>();
                }
                else if (f.Score < existing.Score)
                {
                    merged[key] = f;   // the preferred subtype
                }
                byFormat[key].Add(f);
            }
            var result = new List<VideoFormat>();
            foreach (string key in order)
            {
                VideoFormat pick = merged[key];
                List<VideoFormat> variants = byFormat[key];
                variants.Sort((x, y) => x.Score != y.Score ? x.Score.CompareTo(y.Score)
                                                           : x.CapsIndex.CompareTo(y.CapsIndex));
                foreach (VideoFormat v in variants)
                {
                    // One capability expands into several intervals, so the same index can appear
                    // several times among the variants; Exists keeps it once in the alternatives.
                    if (!pick.Alternatives.Exists(p => p.Key == v.CapsIndex))
                        pick.Alternatives.Add(new KeyValuePair<int, string>(v.CapsIndex, v.Subtype));
                }
                result.Add(pick);
            }
            // Rates below 9.5 fps are dropped for a resolution that also offers a
            // normal rate.
            result.RemoveAll(f => f.Fps < 9.5 && result.Exists(o =>
                o.Width == f.Width && o.Height == f.Height && o.Fps >= 9.5));

            // Larger pixel area first, then the wider one when areas tie, then the higher rate;
            // 1920x1080 comes before 1280x720, and 30 fps before 15 for the same size.
            result.Sort((a, b) =>
            {
                int c = (b.Width * b.Height).CompareTo(a.Width * a.Height);
                if (c != 0) return c;
                c = b.Width.CompareTo(a.Width);
                if (c != 0) return c;
                return b.Fps.CompareTo(a.Fps);
            });
            return result;
        }

        // The range's endpoints, the current interval and the common steps inside
        // the range, each rate once.
        static List<long> FrameIntervals(long minI, long maxI, long avg)
        {
            var list = new List<long>();
            // Without a reported minimum, the range collapses toward the current interval; if that
            // is also 0, the capability yields no entries.
            long lo = minI > 0 ? minI : avg;
            long hi = maxI >= lo ? maxI : Math.Max(lo, avg);
            if (lo <= 0) return list;
            Add(lo);
            Add(avg);
            Add(hi);
            foreach (long r in new long[] { 166667, 200000, 333333, 400000 }) Add(r);
            return list;

            void Add(long iv)
            {
                if (iv <= 0) return;
                // Values up to 100 units outside the range are clamped onto its ends; others are
                // skipped, as are rates outside 1 to 500 fps and rates within 0.05 fps of one
                // already listed.
                if (iv < lo - 100 || iv > hi + 100) return;
                iv = Math.Min(Math.Max(iv, lo), hi);
                double fps = 1e7 / iv;
                if (fps < 1 || fps > 500) return;
                foreach (long e in list) if (Math.Abs(1e7 / e - fps) < 0.05) return;
                list.Add(iv);
            }
        }

        // Subtype name and rank: native YUV first, then RGB, MJPEG, other formats,
        // and compressed streams last.
        static string SubtypeName(Guid sub, out int score)
        {
            if (sub == DsGuids.MEDIASUBTYPE_RGB24) { score = 1; return "RGB24"; }
            if (sub == DsGuids.MEDIASUBTYPE_RGB32) { score = 1; return "RGB32"; }
            byte[] g = sub.ToByteArray();
            string fourcc = "";
            for (int i = 0; i < 4; i++) fourcc += g[i] >= 32 && g[i] < 127 ? ((char)g[i]).ToString() : "?";
            // Only the comparison is upper-cased; the returned name keeps the bytes' original
            // case.
            string code = fourcc.ToUpperInvariant();
            if (code == "YUY2" || code == "NV12" || code == "YV12" || code == "UYVY"
                || code == "YUYV" || code == "IYUV" || code == "I420") score = 0;
            else if (code == "MJPG") score = 2;
            else if (code == "H264" || code == "HEVC" || code == "H265") score = 5;
            else score = 3;
            return fourcc;
        }

        /// <summary>
        /// Throws when the capability cannot be read or the pin rejects the patched type.
        /// </summary>
        static void ApplyFormat(IAMStreamConfig config, int capsIndex, VideoFormat f)
        {
            // Takes the capability's media type, patches its frame interval and sets it.
            IntPtr caps = Marshal.AllocCoTaskMem(1024);
            IntPtr pmt = IntPtr.Zero;
            try
            {
                if (config.GetStreamCaps(capsIndex, out pmt, caps) < 0 || pmt == IntPtr.Zero)
                    throw new LocException("err.readFormat");
                AMMediaType mt = (AMMediaType)Marshal.PtrToStructure(pmt, typeof(AMMediaType));
                // mt is a copy of the structure, but formatPtr still points into the block pmt
                // refers to, so SetFormat(pmt) sees the new interval; offset 40 suits both header
                // layouts.
                Marshal.WriteInt64(mt.formatPtr, 40, f.Interval);   // AvgTimePerFrame
                int hr = config.SetFormat(pmt);
                if (hr < 0)
                {
                    LocException ex = new LocException("err.formatRejected", f.ResolutionText, f.FpsText);
                    ex.HResultCode = hr;
                    throw ex;
                }
            }
            finally
            {
                DsUtil.FreeMediaType(pmt);
                Marshal.FreeCoTaskMem(caps);
            }
        }

        /// <summary>
        /// Any negative HRESULT is a failure and becomes a LocException carrying the key and the
        /// code.
        /// </summary>
        static void Check(int hr, string key)
        {
            if (hr < 0)
            {
                LocException ex = new LocException(key);
                ex.HResultCode = hr;
                throw ex;
            }
        }

        /// <summary>
        /// Drops every reference held by the runtime callable wrapper at once, so any other field
        /// cast from the same object is unusable afterwards; null and non-COM objects are ignored,
        /// and errors are swallowed.
        /// </summary>
        static void FinalRelease(object o)
        {
            try { if (o != null && Marshal.IsComObject(o)) Marshal.FinalReleaseComObject(o); }
            catch { }
        }
    }
}
