using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace EasyCapture.Native
{
    // DirectShow declarations as Windows defines them: real IIDs, methods in vtable order
    // (earlier slots are declared so that the called ones sit where the COM object has them).

    internal static class DsGuids
    {
        public static readonly Guid CLSID_SystemDeviceEnum = new Guid("62BE5D10-60EB-11d0-BD3B-00A0C911CE86");
        public static readonly Guid CLSID_VideoInputDeviceCategory = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
        public static readonly Guid CLSID_FilterGraph = new Guid("e436ebb3-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid CLSID_CaptureGraphBuilder2 = new Guid("BF87B6E1-8C27-11d0-B3F0-00AA003761C5");
        public static readonly Guid CLSID_VideoMixingRenderer9 = new Guid("51b4abf3-748f-4e3b-a276-c828330e926a");
        public static readonly Guid IID_IPropertyBag = new Guid("55272A00-42CB-11CE-8135-00AA004BB851");
        public static readonly Guid IID_IBaseFilter = new Guid("56a86895-0ad4-11ce-b03a-0020af0ba770");
        public static readonly Guid IID_IAMBufferNegotiation = new Guid("56ED71A0-AF5F-11D0-B3F0-00AA003761C5");
        public static readonly Guid IID_IAMStreamConfig = new Guid("C6E13340-30AC-11d0-A18C-00A0C9118956");
        public static readonly Guid IID_IAMDroppedFrames = new Guid("C6E13344-30AC-11d0-A18C-00A0C9118956");
        public static readonly Guid PIN_CATEGORY_CAPTURE = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid PIN_CATEGORY_PREVIEW = new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid MEDIATYPE_Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        public static readonly Guid FORMAT_VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
        public static readonly Guid FORMAT_VideoInfo2 = new Guid("f72a76A0-eb0a-11d0-ace4-0000c0cc16ba");
        public static readonly Guid MEDIASUBTYPE_RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid MEDIASUBTYPE_RGB32 = new Guid("e436eb7e-524f-11ce-9f53-0020af0ba770");
    }

    internal static class DsUtil
    {
        static readonly Dictionary<Guid, Type> _local = new Dictionary<Guid, Type>();

        /// <summary>
        /// Creates the COM class. Where this program holds a class carrying that CLSID (the
        /// stand-ins compiled in off Windows), that class is made instead, since Mono cannot
        /// activate COM classes.
        /// </summary>
        public static object CreateCom(Guid clsid)
        {
            Type local;
            lock (_local)
            {
                if (_local.Count == 0)
                    foreach (Type t in typeof(DsUtil).Assembly.GetTypes())
                        if (t.IsClass && !t.IsImport && t.IsDefined(typeof(GuidAttribute), false))
                            _local[t.GUID] = t;
                _local.TryGetValue(clsid, out local);
            }
            if (local != null) return Activator.CreateInstance(local, true);
            return Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, true));
        }

        /// <summary>Releases a COM object; managed objects are left to the collector.</summary>
        public static void Release(object o)
        {
            try { if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); }
            catch { }
        }

        /// <summary>Frees an AM_MEDIA_TYPE allocated by a filter: its format block, its pUnk and itself.</summary>
        public static void FreeMediaType(IntPtr pmt)
        {
            if (pmt == IntPtr.Zero) return;
            AMMediaType mt = (AMMediaType)Marshal.PtrToStructure(pmt, typeof(AMMediaType));
            if (mt.formatSize != 0 && mt.formatPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(mt.formatPtr);
            if (mt.unkPtr != IntPtr.Zero) Marshal.Release(mt.unkPtr);
            Marshal.FreeCoTaskMem(pmt);
        }
    }

    /// <summary>AM_MEDIA_TYPE.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public int fixedSizeSamples;
        public int temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;
    }

    /// <summary>ALLOCATOR_PROPERTIES; -1 means no preference.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AllocatorProperties
    {
        public int cBuffers;
        public int cbBuffer;
        public int cbAlign;
        public int cbPrefix;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        public int left, top, right, bottom;
        public RECT(int left, int top, int right, int bottom)
        {
            this.left = left; this.top = top; this.right = right; this.bottom = bottom;
        }
    }

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICreateDevEnum
    {
        [PreserveSig] int CreateClassEnumerator([In] ref Guid type, out IEnumMoniker enumMoniker, int flags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertyBag
    {
        [PreserveSig] int Read([MarshalAs(UnmanagedType.LPWStr)] string propName, out object value, IntPtr errorLog);
    }

    /// <summary>Only handed from the device moniker to the graph.</summary>
    [ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IBaseFilter
    {
    }

    [ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IGraphBuilder
    {
        [PreserveSig] int AddFilter(IBaseFilter filter, [MarshalAs(UnmanagedType.LPWStr)] string name);
    }

    [ComImport, Guid("93E5A4E0-2D50-11d2-ABFA-00A0C9C6E38D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICaptureGraphBuilder2
    {
        [PreserveSig] int SetFiltergraph(IGraphBuilder graph);
        [PreserveSig] int GetFiltergraph(out IGraphBuilder graph);
        [PreserveSig] int SetOutputFileName([In] ref Guid type, [MarshalAs(UnmanagedType.LPWStr)] string file, out IBaseFilter mux, out IntPtr sink);
        [PreserveSig] int FindInterface([In] ref Guid category, [In] ref Guid type, IBaseFilter filter, [In] ref Guid iid,
            [MarshalAs(UnmanagedType.IUnknown)] out object result);
        [PreserveSig] int RenderStream([In] ref Guid category, [In] ref Guid type, [MarshalAs(UnmanagedType.IUnknown)] object source,
            IBaseFilter compressor, IBaseFilter renderer);
    }

    [ComImport, Guid("5a804648-4f66-4867-9c43-4f5c822cf1b8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IVMRFilterConfig9
    {
        [PreserveSig] int SetImageCompositor(IntPtr compositor);
        [PreserveSig] int SetNumberOfStreams(int streams);
        [PreserveSig] int GetNumberOfStreams(out int streams);
        [PreserveSig] int SetRenderingPrefs(int prefs);
        [PreserveSig] int GetRenderingPrefs(out int prefs);
        [PreserveSig] int SetRenderingMode(int mode);
    }

    [ComImport, Guid("8f537d09-f85e-4414-b23b-502e54c79927"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IVMRWindowlessControl9
    {
        [PreserveSig] int GetNativeVideoSize(out int width, out int height, out int arWidth, out int arHeight);
        [PreserveSig] int GetMinIdealVideoSize(out int width, out int height);
        [PreserveSig] int GetMaxIdealVideoSize(out int width, out int height);
        [PreserveSig] int SetVideoPosition(IntPtr source, [In] ref RECT dest);
        [PreserveSig] int GetVideoPosition(out RECT source, out RECT dest);
        [PreserveSig] int GetAspectRatioMode(out int mode);
        [PreserveSig] int SetAspectRatioMode(int mode);
        [PreserveSig] int SetVideoClippingWindow(IntPtr hwnd);
        [PreserveSig] int RepaintVideo(IntPtr hwnd, IntPtr hdc);
        [PreserveSig] int DisplayModeChanged();
        [PreserveSig] int GetCurrentImage(out IntPtr dib);
        [PreserveSig] int SetBorderColor(int color);
    }

    [ComImport, Guid("56a86899-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMediaFilter
    {
        [PreserveSig] int GetClassID(out Guid classId);
        [PreserveSig] int Stop();
        [PreserveSig] int Pause();
        [PreserveSig] int Run(long start);
        [PreserveSig] int GetState(int timeout, out int state);
        /// <summary>IntPtr.Zero runs the graph without a reference clock.</summary>
        [PreserveSig] int SetSyncSource(IntPtr clock);
    }

    [ComImport, Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IMediaControl
    {
        [PreserveSig] int Run();
        [PreserveSig] int Pause();
        [PreserveSig] int Stop();
    }

    /// <summary>IMediaEventEx, with the IMediaEvent slots before its own.</summary>
    [ComImport, Guid("56a868c0-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IMediaEventEx
    {
        [PreserveSig] int GetEventHandle(out IntPtr handle);
        [PreserveSig] int GetEvent(out int code, out IntPtr param1, out IntPtr param2, int timeout);
        [PreserveSig] int WaitForCompletion(int timeout, out int code);
        [PreserveSig] int CancelDefaultHandling(int code);
        [PreserveSig] int RestoreDefaultHandling(int code);
        [PreserveSig] int FreeEventParams(int code, IntPtr param1, IntPtr param2);
        [PreserveSig] int SetNotifyWindow(IntPtr hwnd, int message, IntPtr instanceData);
    }

    [ComImport, Guid("1bd0ecb0-f8e2-11ce-aac6-0020af0b99a3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IQualProp
    {
        [PreserveSig] int get_FramesDroppedInRenderer(out int frames);
        [PreserveSig] int get_FramesDrawn(out int frames);
        /// <summary>Hundredths of a frame per second.</summary>
        [PreserveSig] int get_AvgFrameRate(out int rate);
    }

    [ComImport, Guid("C6E13344-30AC-11d0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAMDroppedFrames
    {
        [PreserveSig] int GetNumDropped(out int dropped);
        [PreserveSig] int GetNumNotDropped(out int notDropped);
    }

    [ComImport, Guid("C6E13340-30AC-11d0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAMStreamConfig
    {
        [PreserveSig] int SetFormat(IntPtr pmt);
        [PreserveSig] int GetFormat(out IntPtr pmt);
        [PreserveSig] int GetNumberOfCapabilities(out int count, out int size);
        [PreserveSig] int GetStreamCaps(int index, out IntPtr pmt, IntPtr caps);
    }

    [ComImport, Guid("56ED71A0-AF5F-11D0-B3F0-00AA003761C5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAMBufferNegotiation
    {
        [PreserveSig] int SuggestAllocatorProperties([In] ref AllocatorProperties props);
    }
}
