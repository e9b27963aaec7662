/*
 * Declares the COM shapes the report uses to find capture devices, open their filters, walk pins
 * and media types, read kernel-streaming properties, read crossbar, decoder, picture and codec
 * settings, and run a small capture graph. A category enumerator yields monikers. A filter's
 * EnumPins yields pins, and a pin's EnumMediaTypes yields pointers to AM_MEDIA_TYPE blocks that
 * MediaType mirrors. Every method is PreserveSig, so each call returns its HRESULT as an int, and
 * the caller has to test it instead of catching an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ZalnoTia.CardReport
{
    // The DirectShow and kernel-streaming COM interfaces the report calls, with
    // their published IIDs. Each lists its methods in the published vtable
    // order up to the last one called; a method that changes the device is
    // marked with Interop.Writes.

    internal static class KsPin
    {
        /// <summary>
        /// These match the kernel-streaming constants: in is 1 and out is 2. This differs from
        /// PinDirection, where Input is 0.
        /// </summary>
        public enum KsPinDataFlow
        {
            KSPIN_DATAFLOW_IN = 1,
            KSPIN_DATAFLOW_OUT = 2
        }
    }

    /// <summary>
    /// The enum defaults give Input 0 and Output 1, as in PIN_DIRECTION, and it marshals as a
    /// 4-byte int inside PinInfo.
    /// </summary>
    internal enum PinDirection
    {
        Input,
        Output
    }

    /// <summary>
    /// Mirrors PIN_INFO. CharSet.Unicode makes achName an inline buffer of 128 wide characters,
    /// which is 256 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PinInfo
    {
        /// <summary>
        /// QueryPinInfo returns this filter already AddRef'd. As an IntPtr it is not wrapped, so
        /// the caller owns that reference and must release it.
        /// </summary>
        public IntPtr pFilter;
        public PinDirection dir;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string achName;
    }

    /// <summary>AM_MEDIA_TYPE.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MediaType
    {
        /// <summary>
        /// Field order and sizes must match AM_MEDIA_TYPE exactly, because the struct is read from
        /// native pointers. The two BOOL fields are therefore ints.
        /// </summary>
        public Guid majorType;
        public Guid subType;
        public int fixedSizeSamples;
        public int temporalCompression;
        public uint sampleSize;
        public Guid formattype;
        public IntPtr pUnk;
        /// <summary>
        /// cbFormat is the byte length of the block at pbFormat. That block and pUnk belong to the
        /// media type and are freed along with it.
        /// </summary>
        public uint cbFormat;
        public IntPtr pbFormat;
    }

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICreateDevEnum
    {
        /// <summary>
        /// S_FALSE (1) means the category has no devices and monikers comes back null, so a test
        /// for failure alone is not enough.
        /// </summary>
        [PreserveSig]
        int CreateClassEnumerator([In] ref Guid category, out IEnumMoniker monikers, int flags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertyBag
    {
        /// <summary>
        /// value travels as a VARIANT both ways; errorLog may be IntPtr.Zero.
        /// </summary>
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.Struct)] ref object value, IntPtr errorLog);
    }

    [ComImport, Guid("56A86895-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IBaseFilter
    {
        /// <summary>
        /// The first eight slots are IPersist and IMediaFilter, declared inline because the interop
        /// interface does not inherit them. Dropping one would shift EnumPins onto the wrong slot.
        /// </summary>
        [PreserveSig] int GetClassID(out Guid classId);
        [PreserveSig] int Stop();
        [PreserveSig] int Pause();
        [PreserveSig] int Run(long start);
        [PreserveSig] int GetState(int milliseconds, out int state);
        [PreserveSig] int SetSyncSource(IntPtr clock);
        [PreserveSig] int GetSyncSource(out IntPtr clock);
        [PreserveSig] int EnumPins(out IEnumPins pins);
        [PreserveSig] int FindPin([MarshalAs(UnmanagedType.LPWStr)] string id, out IPin pin);
        [PreserveSig] int QueryFilterInfo(IntPtr info);
        [PreserveSig] int JoinFilterGraph(IntPtr graph, [MarshalAs(UnmanagedType.LPWStr)] string name);
        [PreserveSig] int QueryVendorInfo(out IntPtr vendor);
    }

    [ComImport, Guid("56A86892-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IEnumPins
    {
        /// <summary>
        /// fetched gives the count actually filled. The result is S_FALSE when fewer than count
        /// pins remain, and each pin returned carries its own reference.
        /// </summary>
        [PreserveSig]
        int Next(int count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IPin[] pins, out int fetched);
    }

    [ComImport, Guid("56A86891-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPin
    {
        /// <summary>
        /// Media-type arguments are IntPtr so that a null pointer can be passed where DirectShow
        /// accepts one.
        /// </summary>
        [PreserveSig] int Connect(IPin receiver, IntPtr mediaType);
        [PreserveSig] int ReceiveConnection(IPin connector, IntPtr mediaType);
        [PreserveSig] int Disconnect();
        [PreserveSig] int ConnectedTo(out IPin pin);
        [PreserveSig] int ConnectionMediaType(IntPtr mediaType);
        [PreserveSig] int QueryPinInfo(out PinInfo info);
        [PreserveSig] int QueryDirection(out PinDirection direction);
        [PreserveSig] int QueryId(out IntPtr id);
        [PreserveSig] int QueryAccept(IntPtr mediaType);
        [PreserveSig] int EnumMediaTypes(out IEnumMediaTypes types);
    }

    [ComImport, Guid("89C31040-846B-11CE-97D3-00AA0055595A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IEnumMediaTypes
    {
        /// <summary>
        /// Each pointer is an AM_MEDIA_TYPE allocated with CoTaskMemAlloc. The caller frees its
        /// format block and then the pointer itself.
        /// </summary>
        [PreserveSig]
        int Next(int count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] types, out int fetched);
    }

    [ComImport, Guid("28F54685-06FD-11D2-B27A-00A0C9223196"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IKsControl
    {
        /// <summary>
        /// property points to a KSPROPERTY header (set GUID, id, flags) followed by any extra
        /// input. returned gives the bytes written to data.
        /// </summary>
        [PreserveSig]
        int KsProperty(IntPtr property, uint propertyLength, IntPtr data, uint dataLength, out uint returned);
    }

    [ComImport, Guid("31EFAC30-515C-11D0-A9AA-00AA0061BE93"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IKsPropertySet
    {
        /// <summary>
        /// Set stays first because it holds the first vtable slot. The Obsolete marker flags every
        /// call site that would change the device.
        /// </summary>
        [Obsolete(Interop.Writes), PreserveSig]
        int Set([In] ref Guid set, uint id, IntPtr instance, int instanceLength, IntPtr data, int dataLength);
        [PreserveSig]
        int Get([In] ref Guid set, uint id, IntPtr instance, int instanceLength, IntPtr data, int dataLength, out uint returned);
        /// <summary>
        /// support is a bit mask: KSPROPERTY_SUPPORT_GET is 1 and KSPROPERTY_SUPPORT_SET is 2.
        /// </summary>
        [PreserveSig]
        int QuerySupported([In] ref Guid set, uint id, out uint support);
    }

    [ComImport, Guid("C6E13380-30AC-11D0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAMCrossbar
    {
        /// <summary>
        /// Output and input pins are numbered separately, each from 0 to its count minus one.
        /// </summary>
        [PreserveSig] int get_PinCounts(out int outputs, out int inputs);
        [PreserveSig] int CanRoute(int output, int input);
        [Obsolete(Interop.Writes), PreserveSig] int Route(int output, int input);
        [PreserveSig] int get_IsRoutedTo(int output, out int input);
        /// <summary>
        /// isInput marshals as a 4-byte BOOL. related is the index of the paired pin in the same
        /// direction, and type is a PhysicalConnectorType value.
        /// </summary>
        [PreserveSig] int get_CrossbarPinInfo([MarshalAs(UnmanagedType.Bool)] bool isInput, int index, out int related, out int type);
    }

    [ComImport, Guid("C6E13350-30AC-11D0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAMAnalogVideoDecoder
    {
        /// <summary>
        /// formats is a bit mask of AnalogVideoStandard flags. get_TVFormat reports a single one of
        /// those bits.
        /// </summary>
        [PreserveSig] int get_AvailableTVFormats(out int formats);
        [Obsolete(Interop.Writes), PreserveSig] int put_TVFormat(int format);
        [PreserveSig] int get_TVFormat(out int format);
        [PreserveSig] int get_HorizontalLocked(out int locked);
        [Obsolete(Interop.Writes), PreserveSig] int put_VCRHorizontalLocking(int locking);
        [PreserveSig] int get_VCRHorizontalLocking(out int locking);
        [PreserveSig] int get_NumberOfLines(out int lines);
        [Obsolete(Interop.Writes), PreserveSig] int put_OutputEnable(int enable);
        [PreserveSig] int get_OutputEnable(out int enable);
    }

    [ComImport, Guid("C6E13360-30AC-11D0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAMVideoProcAmp
    {
        /// <summary>
        /// property is a VideoProcAmpProperty index. In caps and flags, 1 means automatic and 2
        /// means manual.
        /// </summary>
        [PreserveSig] int GetRange(int property, out int min, out int max, out int step, out int defaultValue, out int caps);
        [Obsolete(Interop.Writes), PreserveSig] int Set(int property, int value, int flags);
        [PreserveSig] int Get(int property, out int value, out int flags);
    }

    [ComImport, Guid("901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ICodecAPI
    {
        [PreserveSig] int IsSupported([In] ref Guid api);
        [PreserveSig] int IsModifiable([In] ref Guid api);
        [PreserveSig] int GetParameterRange([In] ref Guid api, out object min, out object max, out object step);
        /// <summary>
        /// values is a CoTaskMem array of count VARIANTs, which the caller clears one by one before
        /// freeing the array.
        /// </summary>
        [PreserveSig] int GetParameterValues([In] ref Guid api, out IntPtr values, out int count);
        [PreserveSig] int GetDefaultValue([In] ref Guid api, out object value);
        [PreserveSig] int GetValue([In] ref Guid api, out object value);
    }

    // The graph the stream test builds: the card's filter, a Sample Grabber
    // that counts what arrives, and a Null Renderer.

    [ComImport, Guid("56A868A9-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IGraphBuilder
    {
        /// <summary>
        /// The slots up to SetDefaultSyncSource belong to IFilterGraph. Connect is the first method
        /// of IGraphBuilder itself, so the declaration stops there.
        /// </summary>
        [PreserveSig] int AddFilter(IBaseFilter filter, [MarshalAs(UnmanagedType.LPWStr)] string name);
        [PreserveSig] int RemoveFilter(IBaseFilter filter);
        [PreserveSig] int EnumFilters(out IntPtr filters);
        [PreserveSig] int FindFilterByName([MarshalAs(UnmanagedType.LPWStr)] string name, out IBaseFilter filter);
        [PreserveSig] int ConnectDirect(IPin output, IPin input, IntPtr mediaType);
        [PreserveSig] int Reconnect(IPin pin);
        [PreserveSig] int Disconnect(IPin pin);
        [PreserveSig] int SetDefaultSyncSource();
        [PreserveSig] int Connect(IPin output, IPin input);
    }

    /// <summary>
    /// Being dual puts the four IDispatch slots before Run, as in the native vtable.
    /// </summary>
    [ComImport, Guid("56A868B1-0AD4-11CE-B03A-0020AF0BA770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IMediaControl
    {
        [PreserveSig] int Run();
        [PreserveSig] int Pause();
        [PreserveSig] int Stop();
    }

    [ComImport, Guid("6B652FFF-11FE-4FCE-92AD-0266B5D7C78F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISampleGrabber
    {
        /// <summary>
        /// With false, the graph keeps running after the first sample instead of stopping.
        /// </summary>
        [PreserveSig] int SetOneShot([MarshalAs(UnmanagedType.Bool)] bool oneShot);
        [PreserveSig] int SetMediaType(IntPtr mediaType);
        [PreserveSig] int GetConnectedMediaType(IntPtr mediaType);
        [PreserveSig] int SetBufferSamples([MarshalAs(UnmanagedType.Bool)] bool buffer);
        [PreserveSig] int GetCurrentBuffer(ref int size, IntPtr buffer);
        [PreserveSig] int GetCurrentSample(out IntPtr sample);
        /// <summary>
        /// method picks the callback: 0 calls SampleCB with an IMediaSample, and 1 calls BufferCB
        /// with a copy of the buffer.
        /// </summary>
        [PreserveSig] int SetCallback(ISampleGrabberCB callback, int method);
    }

    [ComImport, Guid("0579154A-2B53-4994-B0D0-E773148EFF85"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISampleGrabberCB
    {
        /// <summary>
        /// The grabber calls this on its streaming thread. The sample pointer is valid only during
        /// the call.
        /// </summary>
        [PreserveSig] int SampleCB(double time, IntPtr sample);
        [PreserveSig] int BufferCB(double time, IntPtr buffer, int length);
    }
}
