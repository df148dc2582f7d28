/*
 * Plays a chosen audio capture endpoint through a render endpoint in real time, using WASAPI in
 * shared mode. Start launches one background thread per session, and Run keeps calling RunSession.
 * RunSession opens both devices, copies each captured packet into the render buffer and keeps the
 * render lead within latency bounds until a stop, a restart request or an error ends it. The
 * caller's thread writes volume, mute, output and latency settings into volatile fields that the
 * audio thread reads. Output and latency changes raise a restart flag and wake the session.
 * Diagnostics flow back to the caller through public volatile fields.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using EasyCapture.Native;

namespace EasyCapture
{
    internal sealed class AudioPassthrough : IDisposable
    {
        /// <summary>
        /// Start replaces _thread and _session together and Stop clears them together. Running only
        /// reports that a thread was started and not yet stopped; Active tells whether audio is
        /// actually flowing.
        /// </summary>
        private Thread _thread;
        private Session _session;
        private volatile string _inputId;
        /// <summary>
        /// An empty _outputId means the system default render device is used. _inputId is null
        /// while stopped.
        /// </summary>
        private volatile string _outputId = "";
        private volatile bool _muted;
        private volatile bool _lowLatency = true;
        private volatile float _volume = 1f;
        /// <summary>
        /// Holds 1 when a device or latency change must reopen the session. RunSession swaps it
        /// back to 0 with Interlocked.Exchange, both when it opens and in its loop.
        /// </summary>
        private volatile int _restartRequest;
        /// <summary>
        /// Active is true only from the moment both clients have started until RunSession leaves.
        /// Status holds a localized error or waiting message and is empty while audio plays.
        /// </summary>
        public volatile bool Active;
        public volatile string Status = "";
        public volatile string OutputName = "";
        /// <summary>
        /// PacketsPerSecond and Peak stay -1 until the first one-second diagnostic window ends.
        /// Peak also stays -1 when the sample format can't be measured. SampleRate and Channels
        /// come from the capture mix format.
        /// </summary>
        public volatile int PacketsPerSecond = -1;
        public volatile float Peak = -1f;
        public volatile int SilentSeconds;
        public volatile int NoDataSeconds;
        public volatile int SampleRate;
        public volatile int Channels;

        public bool Running { get { return _thread != null; } }
        public string InputId { get { return _inputId; } }

        /// <summary>
        /// Clamps percent to 0..100 and squares the fraction to get the gain: 50 gives 0.25, 100
        /// gives 1, and 150 is clamped to 1. The audio thread picks up the new values on its next
        /// loop pass.
        /// </summary>
        public void SetVolume(int percent, bool muted)
        {
            double v = Math.Max(0, Math.Min(100, percent)) / 100.0;
            _volume = (float)(v * v);
            _muted = muted;
        }

        public bool LowLatency
        {
            get { return _lowLatency; }
            // Only a real change triggers a restart, because buffer sizes and lead limits are read
            // once, when a session opens.
            set { if (_lowLatency != value) { _lowLatency = value; Restart(); } }
        }

        /// <summary>
        /// Null and empty both select the default output. Passing the id already in use does
        /// nothing; any other id reopens the session.
        /// </summary>
        public void SetOutput(string outputId)
        {
            outputId = outputId ?? "";
            if (_outputId == outputId)
                return;
            _outputId = outputId;
            Restart();
        }

        /// <summary>
        /// The flag is set before Wake is signalled because the woken loop checks it right after
        /// WaitAny returns. Without a session the flag just stays set, and the next RunSession
        /// clears it when it opens.
        /// </summary>
        private void Restart()
        {
            Interlocked.Exchange(ref _restartRequest, 1);
            var session = _session;
            if (session != null)
                session.Wake.Set();
        }

        /// <summary>
        /// Stops any running session first, so at most one audio thread belongs to this instance. A
        /// null or empty id leaves everything stopped. Each thread gets its own Session object, so
        /// an old thread still sees its own Stop flag after a new session starts.
        /// </summary>
        public void Start(string inputId)
        {
            Stop();
            if (string.IsNullOrEmpty(inputId))
                return;
            _inputId = inputId;
            var session = new Session { InputId = inputId };
            _session = session;
            _thread = new Thread(() => Run(session))
            {
                IsBackground = true,
                Name = "Audio",
                Priority = ThreadPriority.Highest
            };
            // The thread runs in the multithreaded apartment, where it creates and uses its WASAPI
            // COM objects.
            _thread.SetApartmentState(ApartmentState.MTA);
            _thread.Start();
        }

        public void Stop()
        {
            var session = _session;
            var thread = _thread;
            // The fields are cleared before the join, so Running and InputId report the stopped
            // state at once.
            _session = null;
            _thread = null;
            _inputId = null;
            if (session != null)
            {
                session.Stop = true;
                session.Wake.Set();
            }
            // The session's event is released once its thread has ended; a thread that outlives
            // the wait may still use it, so that one is left to finalization.
            if (thread != null && thread.Join(1500))
                session.Wake.Dispose();
            // Published state is reset even when the thread has not ended within the wait.
            Active = false;
            Status = "";
            OutputName = "";
            ResetDiag();
        }

        private void ResetDiag()
        {
            PacketsPerSecond = -1;
            Peak = -1f;
            SilentSeconds = 0;
            NoDataSeconds = 0;
            SampleRate = 0;
            Channels = 0;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Reopens the session until Stop is set. When RunSession returns true, a restart was
        /// requested and the session reopens at once. A false return or an exception waits on Wake
        /// first: 1000 ms after a clean return or a first failure, 2000 ms after a second failure
        /// in a row, and then 3000 ms at most. Signalling Wake cuts the wait short.
        /// </summary>
        private void Run(Session session)
        {
            int attempt = 0;
            while (!session.Stop)
            {
                bool restart = false;
                try { restart = RunSession(session); attempt = 0; }
                catch (Exception ex)
                {
                    Active = false;
                    attempt++;
                    // The first failure shows the error text. Later failures caused by a missing
                    // or inactive input switch to a waiting message; other errors keep showing
                    // their detail.
                    Status = attempt == 1 || !(ex is DeviceGoneException) ? L.T("audio.unavailable", Short(ex)) : L.T("audio.waitingInput");
                }
                if (session.Stop)
                    break;
                if (!restart)
                    session.Wake.WaitOne(Math.Min(3000, 1000 * Math.Max(1, attempt)));
            }
            Active = false;
        }

        /// <summary>
        /// A COMException is shown as its HRESULT in eight hex digits; for example, an ErrorCode of
        /// -1 becomes 0xFFFFFFFF. Any other exception yields its message.
        /// </summary>
        private static string Short(Exception ex)
        {
            var c = ex as COMException;
            if (c != null)
                return "0x" + c.ErrorCode.ToString("X8");
            return ex.Message;
        }

        /// <summary>
        /// Returns true when the session must be reopened, either because the restart flag was set
        /// or because the default or chosen output changed. Returns false once Stop is set, and
        /// throws any failure to Run. The finally block stops and releases whatever was acquired
        /// before it runs.
        /// </summary>
        private unsafe bool RunSession(Session session)
        {
            object enumObj = null;
            IMMDevice inputDevice = null, outputDevice = null;
            IAudioClient captureClient = null, renderClient = null;
            IAudioCaptureClient capture = null;
            IAudioRenderClient render = null;
            ISimpleAudioVolume vol = null;
            IntPtr format = IntPtr.Zero;
            var gate = new AutoResetEvent(false);
            bool captureStarted = false, renderStarted = false;
            Interlocked.Exchange(ref _restartRequest, 0);
            ResetDiag();
            try
            {
                enumObj = DsUtil.CreateCom(WasapiConst.CLSID_MMDeviceEnumerator);
                var enumerator = (IMMDeviceEnumerator)enumObj;
                // A missing or inactive input throws DeviceGoneException, which Run treats as a
                // device to wait for rather than as an error to show again.
                if (enumerator.GetDevice(session.InputId, out inputDevice) < 0 || inputDevice == null)
                    throw new DeviceGoneException(L.T("audio.inputGone"));
                int state;
                inputDevice.GetState(out state);
                if (state != WasapiConst.DEVICE_STATE_ACTIVE)
                    throw new DeviceGoneException(L.T("audio.inputGone"));

                // The chosen output is used only if it exists and is active. Otherwise the default
                // multimedia render device is used, and followDefault stays true, which also
                // enables the periodic recheck further down.
                string outputId = _outputId;
                bool followDefault = true;
                if (!string.IsNullOrEmpty(outputId) && enumerator.GetDevice(outputId, out outputDevice) >= 0 && outputDevice != null)
                {
                    int s;
                    if (outputDevice.GetState(out s) >= 0 && s == WasapiConst.DEVICE_STATE_ACTIVE)
                        followDefault = false;
                }
                if (followDefault)
                {
                    DsUtil.Release(outputDevice);
                    outputDevice = null;
                    WasapiNative.Check(enumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out outputDevice));
                }
                string outputDeviceId;
                outputDevice.GetId(out outputDeviceId);
                string outputFriendly = WasapiNative.GetFriendlyName(outputDevice) ?? "";
                // When a chosen output was unavailable, the displayed name is the default device's
                // name with a missing note appended.
                OutputName = followDefault && !string.IsNullOrEmpty(outputId)
                    ? outputFriendly + " (" + L.T("audio.outputMissing") + ")"
                    : outputFriendly;

                bool low = _lowLatency;
                int captureBufMs = low ? 20 : 40;
                int renderBufMs = 100;
                int seedMs = low ? 15 : 40;
                int maxLeadMs = low ? 35 : 80;
                int dropLeadMs = low ? 60 : 150;
                int staleMs = low ? 80 : 200;

                Guid iidAudio = WasapiConst.IID_IAudioClient;
                object o;
                WasapiNative.Check(inputDevice.Activate(ref iidAudio, WasapiConst.CLSCTX_ALL, IntPtr.Zero, out o));
                captureClient = (IAudioClient)o;
                WasapiNative.Check(captureClient.GetMixFormat(out format));
                // Reads fields at their standard WAVEFORMATEX offsets: nSamplesPerSec at 4,
                // nBlockAlign at 12, nChannels at 2, wBitsPerSample at 14 and wFormatTag at 0.
                int rate = Marshal.ReadInt32(format, 4);
                int blockAlign = Marshal.ReadInt16(format, 12);
                if (rate <= 0 || blockAlign <= 0)
                    throw new Exception(L.T("audio.badFormat"));
                int channels = Marshal.ReadInt16(format, 2);
                int bits = Marshal.ReadInt16(format, 14);
                int tag = unchecked((ushort)Marshal.ReadInt16(format, 0));
                // For WAVE_FORMAT_EXTENSIBLE, when cbSize at offset 16 covers the extension, the
                // real format tag is taken from the first four bytes of the SubFormat GUID at
                // offset 24.
                if (tag == 0xFFFE && Marshal.ReadInt16(format, 16) >= 22)
                    tag = Marshal.ReadInt32(format, 24);
                // Peaks can be measured only for 32-bit float and for 16, 24 or 32-bit PCM. An
                // Unknown format still plays but reports no peak and no silent seconds.
                SampleKind kind = tag == WasapiConst.WAVE_FORMAT_IEEE_FLOAT && bits == 32 ? SampleKind.Float32
                    : tag == WasapiConst.WAVE_FORMAT_PCM && bits == 16 ? SampleKind.Int16
                    : tag == WasapiConst.WAVE_FORMAT_PCM && bits == 24 ? SampleKind.Int24
                    : tag == WasapiConst.WAVE_FORMAT_PCM && bits == 32 ? SampleKind.Int32
                    : SampleKind.Unknown;
                SampleRate = rate;
                Channels = channels;
                // Capture is event driven: the engine signals gate whenever a packet is ready.
                // Durations are given in 100 ns units, so 20 ms becomes 200000.
                WasapiNative.Check(captureClient.Initialize(
                    WasapiConst.AUDCLNT_SHAREMODE_SHARED,
                    WasapiConst.AUDCLNT_STREAMFLAGS_EVENTCALLBACK | WasapiConst.AUDCLNT_STREAMFLAGS_NOPERSIST,
                    captureBufMs * 10000L, 0, format, IntPtr.Zero));
                WasapiNative.Check(captureClient.SetEventHandle(gate.SafeWaitHandle.DangerousGetHandle()));
                Guid iidCap = WasapiConst.IID_IAudioCaptureClient;
                WasapiNative.Check(captureClient.GetService(ref iidCap, out o));
                capture = (IAudioCaptureClient)o;

                WasapiNative.Check(outputDevice.Activate(ref iidAudio, WasapiConst.CLSCTX_ALL, IntPtr.Zero, out o));
                renderClient = (IAudioClient)o;
                // The render stream is opened with the capture mix format and asks the engine to
                // convert it, because the two devices may have different native formats.
                WasapiNative.Check(renderClient.Initialize(
                    WasapiConst.AUDCLNT_SHAREMODE_SHARED,
                    WasapiConst.AUDCLNT_STREAMFLAGS_NOPERSIST
                    | WasapiConst.AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY | WasapiConst.AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM,
                    renderBufMs * 10000L, 0, format, IntPtr.Zero));
                int bufferFrames;
                // bufferFrames is the render buffer's capacity; the current padding plus any write
                // must stay within it.
                WasapiNative.Check(renderClient.GetBufferSize(out bufferFrames));
                Guid iidRen = WasapiConst.IID_IAudioRenderClient;
                WasapiNative.Check(renderClient.GetService(ref iidRen, out o));
                render = (IAudioRenderClient)o;

                Guid iidVol = WasapiConst.IID_ISimpleAudioVolume;
                // Volume control is optional. Without it, applyVolume does nothing and the volume
                // and mute settings are ignored.
                if (renderClient.GetService(ref iidVol, out o) >= 0)
                    vol = o as ISimpleAudioVolume;
                float appliedVol = -1f;
                bool appliedMute = false;
                Guid ctx = Guid.Empty;
                // Pushes volume and mute into the render session only when they differ from the
                // values last applied, so calling it on every loop pass avoids repeated COM calls.
                Action applyVolume = () =>
                {
                    if (vol == null)
                        return;
                    float v = _volume;
                    bool m = _muted;
                    if (v != appliedVol)
                    {
                        vol.SetMasterVolume(v, ref ctx);
                        appliedVol = v;
                    }
                    if (m != appliedMute || appliedVol < 0)
                    {
                        vol.SetMute(m ? 1 : 0, ref ctx);
                        appliedMute = m;
                    }
                };
                // Mute is set explicitly once, so the session starts in the requested mute state.
                if (vol != null)
                {
                    vol.SetMute(_muted ? 1 : 0, ref ctx);
                    appliedMute = _muted;
                }
                applyVolume();

                // For example, at 48000 Hz in low-latency mode: seedFrames is 720 (when
                // bufferFrames is at least 1440), maxLeadFrames is 1680, dropLeadFrames is 2880,
                // minGrabFrames is 96 and staleHns is 800000.
                int seedFrames = Math.Min(rate * seedMs / 1000, bufferFrames / 2);
                int maxLeadFrames = rate * maxLeadMs / 1000;
                int dropLeadFrames = Math.Min(rate * dropLeadMs / 1000, bufferFrames);
                int minGrabFrames = rate * 2 / 1000;
                long staleHns = staleMs * 10000L;
                // Writing seedFrames of silence before either stream starts gives the render
                // buffer a lead over the incoming capture data. Render is started before capture.
                WriteSilence(render, seedFrames);
                WasapiNative.Check(renderClient.Start());
                renderStarted = true;
                WasapiNative.Check(captureClient.Start());
                captureStarted = true;
                Active = true;
                Status = "";

                int lastRecheck = Environment.TickCount;
                int lastGrab = Environment.TickCount;
                int diagWindow = Environment.TickCount;
                int packets = 0;
                float peak = 0;
                bool sync = true;
                int staleRun = 0;
                // Wakes on either the capture event or Wake. The 200 ms timeout keeps restart
                // checks, diagnostics and device rechecks running even when no packets arrive.
                var wait = new WaitHandle[] { gate, session.Wake };
                while (!session.Stop)
                {
                    WaitHandle.WaitAny(wait, 200);
                    if (session.Stop)
                        break;
                    if (Interlocked.Exchange(ref _restartRequest, 0) == 1)
                        return true;
                    applyVolume();
                    // About once a second the counters are published. A window with 0 packets
                    // increments NoDataSeconds. A window with packets, a measurable format and a
                    // peak of exactly 0 increments SilentSeconds. Any other window resets that
                    // counter to 0.
                    if (Environment.TickCount - diagWindow >= 1000)
                    {
                        PacketsPerSecond = packets;
                        Peak = kind == SampleKind.Unknown ? -1f : peak;
                        NoDataSeconds = packets == 0 ? NoDataSeconds + 1 : 0;
                        SilentSeconds = packets > 0 && kind != SampleKind.Unknown && peak == 0 ? SilentSeconds + 1 : 0;
                        packets = 0;
                        peak = 0;
                        diagWindow = Environment.TickCount;
                    }

                    // Drains every pending packet before waiting again. Each continue below still
                    // runs the finally, so every captured buffer is released.
                    while (true)
                    {
                        int hr, packet;
                        WasapiNative.Check(capture.GetNextPacketSize(out packet));
                        if (packet == 0)
                            break;
                        IntPtr data;
                        int frames, flags;
                        long devicePosition;
                        long qpc100;
                        hr = capture.GetBuffer(out data, out frames, out flags, out devicePosition, out qpc100);
                        if (hr == WasapiConst.AUDCLNT_S_BUFFER_EMPTY)
                            break;
                        WasapiNative.Check(hr);
                        try
                        {
                            packets++;
                            // Packets flagged silent, or with no data pointer, still count as
                            // packets but don't raise the peak.
                            if ((flags & WasapiConst.AUDCLNT_BUFFERFLAGS_SILENT) == 0 && data != IntPtr.Zero && kind != SampleKind.Unknown)
                                peak = Math.Max(peak, PeakOf(data, frames * channels, kind));
                            if (sync && qpc100 > 0)
                            {
                                // Compares the stopwatch clock with the packet's capture time,
                                // both in 100 ns units, so 10000 equals 1 ms. A gap under -1 s or
                                // over 5 s means the two clocks are not comparable, and timing
                                // checks stop for this session.
                                long skewHns = Now100ns() - qpc100;
                                if (skewHns < -10000000L || skewHns > 50000000L)
                                    sync = false;
                                else if (skewHns > staleHns)
                                {
                                    // A packet captured more than staleMs ago is dropped. On the
                                    // 26th stale packet in a row the timing check is switched off,
                                    // and that packet is played.
                                    if (++staleRun > 25)
                                        sync = false;
                                    else
                                        continue;
                                }
                                else
                                    staleRun = 0;
                            }

                            int padding;
                            WasapiNative.Check(renderClient.GetCurrentPadding(out padding));
                            // When the render lead falls below a third of the seed, or the capture
                            // reports a gap, silence tops it back up to the seed. With seedFrames
                            // 720, a padding of 100 gets 620 silent frames and becomes 720.
                            if (padding < seedFrames / 3 || (flags & WasapiConst.AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY) != 0)
                            {
                                int fill = Math.Min(seedFrames - padding, bufferFrames - padding);
                                if (fill > 0)
                                {
                                    WriteSilence(render, fill);
                                    padding += fill;
                                }
                            }
                            // A packet that would push the lead past dropLeadFrames is dropped
                            // whole, so the render buffer drains back. With dropLeadFrames 2880, a
                            // padding of 2500 plus a 480-frame packet exceeds the limit and the
                            // packet is skipped.
                            if (padding + frames > dropLeadFrames)
                                continue;

                            int procStart = 0;
                            // While the lead exceeds maxLeadFrames, at most once every 250 ms the
                            // first minGrabFrames frames of a packet are skipped, trimming the
                            // lead by about 2 ms each time.
                            if (padding > maxLeadFrames && Environment.TickCount - lastGrab > 250)
                            {
                                procStart = Math.Min(minGrabFrames, frames);
                                lastGrab = Environment.TickCount;
                            }

                            // Copies only what fits in the free render space; the rest of the
                            // packet is discarded.
                            int c = Math.Min(frames - procStart, bufferFrames - padding);
                            if (c > 0)
                            {
                                IntPtr dst;
                                WasapiNative.Check(render.GetBuffer(c, out dst));
                                // A silent packet is written as a buffer released with the silent
                                // flag, which plays zeros without copying any data.
                                if ((flags & WasapiConst.AUDCLNT_BUFFERFLAGS_SILENT) != 0 || data == IntPtr.Zero)
                                {
                                    WasapiNative.Check(render.ReleaseBuffer(c, WasapiConst.AUDCLNT_BUFFERFLAGS_SILENT));
                                    continue;
                                }
                                // Both streams share blockAlign because render was opened with the
                                // capture format. Offsets and lengths use long arithmetic.
                                long bytes = (long)c * blockAlign;
                                Buffer.MemoryCopy((void*)((byte*)data + procStart * (long)blockAlign), (void*)dst, bytes, bytes);
                                WasapiNative.Check(render.ReleaseBuffer(c, 0));
                            }
                        }
                        finally
                        {
                            capture.ReleaseBuffer(frames);
                        }
                    }

                    // Every 2 s, while following the default device: a different default device,
                    // or the chosen output becoming active again, returns true so Run reopens on
                    // the right device. A session on an explicitly chosen output is not rechecked
                    // here.
                    if (Environment.TickCount - lastRecheck > 2000)
                    {
                        lastRecheck = Environment.TickCount;
                        if (followDefault)
                        {
                            IMMDevice nowDefault = null, nowOut = null;
                            try
                            {
                                int st;
                                if (enumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out nowDefault) >= 0 && nowDefault != null)
                                {
                                    string nowId;
                                    nowDefault.GetId(out nowId);
                                    if (nowId != outputDeviceId)
                                        return true;
                                }
                                if (!string.IsNullOrEmpty(_outputId)
                                    && enumerator.GetDevice(_outputId, out nowOut) >= 0 && nowOut != null
                                    && nowOut.GetState(out st) >= 0 && st == WasapiConst.DEVICE_STATE_ACTIVE)
                                    return true;
                            }
                            finally
                            {
                                DsUtil.Release(nowDefault);
                                DsUtil.Release(nowOut);
                            }
                        }
                    }
                }
                return false;
            }
            finally
            {
                // Each Stop call is guarded, so one failing call doesn't skip the releases that
                // follow. The format block came from GetMixFormat and is freed as CoTaskMem.
                Active = false;
                try { if (captureStarted) captureClient.Stop(); } catch { }
                try { if (renderStarted) renderClient.Stop(); } catch { }
                if (format != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(format);
                DsUtil.Release(vol);
                DsUtil.Release(capture);
                DsUtil.Release(render);
                DsUtil.Release(captureClient);
                DsUtil.Release(renderClient);
                DsUtil.Release(inputDevice);
                DsUtil.Release(outputDevice);
                DsUtil.Release(enumObj);
                gate.Dispose();
            }
        }

        /// <summary>
        /// Returns the largest absolute sample scaled to 0..1, clamped at 1. An Unknown format
        /// returns 0.
        /// </summary>
        private static unsafe float PeakOf(IntPtr data, int samples, SampleKind kind)
        {
            float peak = 0;
            switch (kind)
            {
                case SampleKind.Float32:
                {
                    float* p = (float*)data;
                    for (int i = 0; i < samples; i++)
                    {
                        float v = p[i] < 0 ? -p[i] : p[i];
                        if (v > peak) peak = v;
                    }
                    break;
                }
                case SampleKind.Int16:
                {
                    short* p = (short*)data;
                    int peakI = 0;
                    for (int i = 0; i < samples; i++)
                    {
                        int v = p[i] < 0 ? -p[i] : p[i];
                        if (v > peakI) peakI = v;
                    }
                    peak = peakI / 32768f;
                    break;
                }
                case SampleKind.Int24:
                {
                    byte* p = (byte*)data;
                    int peakI = 0;
                    for (int i = 0; i < samples; i++, p += 3)
                    {
                        // Casting the high byte to sbyte sign-extends the 24-bit sample: bytes 00
                        // 00 80 give -8388608, whose absolute value scales to 1.0.
                        int v = p[0] | (p[1] << 8) | ((sbyte)p[2] << 16);
                        if (v < 0) v = -v;
                        if (v > peakI) peakI = v;
                    }
                    peak = peakI / 8388608f;
                    break;
                }
                case SampleKind.Int32:
                {
                    int* p = (int*)data;
                    long peakI = 0;
                    for (int i = 0; i < samples; i++)
                    {
                        // The absolute value is taken in long, so that int.MinValue doesn't
                        // overflow; it scales to exactly 1.0.
                        long v = p[i] < 0 ? -(long)p[i] : p[i];
                        if (v > peakI) peakI = v;
                    }
                    peak = (float)(peakI / 2147483648.0);
                    break;
                }
            }
            return peak > 1f ? 1f : peak;
        }

        /// <summary>
        /// Converts Stopwatch ticks into 100 ns units, the unit of the capture timestamp it is
        /// compared with.
        /// </summary>
        private static long Now100ns()
        {
            return (long)(Stopwatch.GetTimestamp() * (10000000.0 / Stopwatch.Frequency));
        }

        /// <summary>
        /// Reserves frames in the render buffer and releases them with the silent flag. A zero or
        /// negative count, or a failed GetBuffer, writes nothing.
        /// </summary>
        private static void WriteSilence(IAudioRenderClient render, int frames)
        {
            if (frames <= 0)
                return;
            IntPtr dst;
            if (render.GetBuffer(frames, out dst) >= 0)
                render.ReleaseBuffer(frames, WasapiConst.AUDCLNT_BUFFERFLAGS_SILENT);
        }

        private enum SampleKind
        {
            Unknown,
            Float32,
            Int16,
            Int24,
            Int32
        }

        /// <summary>
        /// One Session exists per started thread. Stop ends that thread's loops, and Wake
        /// interrupts its waits for a stop or a restart.
        /// </summary>
        private sealed class Session
        {
            public volatile bool Stop;
            public string InputId;
            public readonly AutoResetEvent Wake = new AutoResetEvent(false);
        }

        /// <summary>
        /// Marks a missing or inactive input, so that Run can show a waiting message instead of
        /// repeating the error.
        /// </summary>
        private sealed class DeviceGoneException : Exception
        {
            public DeviceGoneException(string m) : base(m) { }
        }
    }
}
