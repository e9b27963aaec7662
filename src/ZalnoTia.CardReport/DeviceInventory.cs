/*
 * Enumerates a capture card's filters and writes a read-only report of each one through
 * ReportWriter, recording a few findings in the shared CardFacts. Openable merges duplicate
 * registrations into one record plus its list of categories. Describe then binds a fresh instance
 * by device path through Bind, hands each report section to ReportWriter.Attempt under its own
 * step label, and releases the instance at the end. Kernel-streaming properties go through
 * KsQuery, which builds only get and set-support requests and can size its buffer with a first
 * call. Crossbar and PropertySets write into CardFacts, and Routing rereads crossbar routing on a
 * separately bound instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ZalnoTia.CardReport
{
    /// <summary>
    /// The card's filters and what each reports when opened: its identity,
    /// pins, pin factories, topology, property sets, crossbar, decoder,
    /// proc amp and encoder parameters. Only reads are sent; no graph is
    /// built or run.
    ///
    /// A filter registered under several categories is kept once per
    /// device, name and path, taken from the capture, crossbar or encoder
    /// category in preference.
    /// </summary>
    internal sealed class DeviceInventory
    {
        /// <summary>
        /// These are the request type values written at offset 20 of the property header.
        /// KsSetSupport (256) also serves as the exclusive upper bound of the property ids that
        /// PropertySets probes.
        /// </summary>
        private const uint KsGet = 1, KsSetSupport = 256;

        /// <summary>
        /// Every section writes its output here, and each section is passed to Attempt with a label
        /// that starts with the filter's step prefix.
        /// </summary>
        private readonly ReportWriter _report;
        /// <summary>
        /// Shared across all the filters that are described. Crossbar replaces its two lists, and
        /// PropertySets fills I2cFilter once, so the order of the Describe calls decides which
        /// filter's values remain.
        /// </summary>
        private readonly CardFacts _facts;

        public DeviceInventory(ReportWriter report, CardFacts facts)
        {
            _report = report;
            _facts = facts;
        }

        /// <summary>
        /// Keeps only records that have a proxy, a non-empty path and a present device. It then
        /// groups them, ignoring case, by device number, friendly name and the last path segment.
        /// Example: device 3 named "X" is registered under the capture and crossbar categories with
        /// paths ending in the same segment. It becomes one tuple: the record that Preferred picks,
        /// plus both distinct categories. A path without a backslash yields an empty segment, so
        /// such paths fall under one key per device and name.
        /// </summary>
        public static List<(FilterRecord Filter, List<Guid> Categories)> Openable(List<FilterRecord> filters)
        {
            return filters
                .Where(f => f.HasProxy && f.SymbolicLink.Length > 0 && f.Device.Present)
                .GroupBy(f => f.Device.Number + "|" + f.FriendlyName + "|" + Reference(f.SymbolicLink),
                         StringComparer.OrdinalIgnoreCase)
                .Select(g => (Preferred(g), g.Select(f => f.Category).Distinct().ToList()))
                .ToList();
        }

        public static bool IsCapture(List<Guid> categories)
        {
            return categories.Contains(KsCapture);
        }
        public static bool IsCrossbar(List<Guid> categories)
        {
            return categories.Contains(KsCrossbar);
        }
        /// <summary>
        /// The multiplexer category counts as an encoder here, but Preferred does not favour it
        /// when choosing among duplicates.
        /// </summary>
        public static bool IsEncoder(List<Guid> categories)
        {
            return categories.Contains(KsEncoder) || categories.Contains(KsMultiplexer);
        }

        /// <summary>
        /// The header lines are written before the filter is opened, so they appear even when
        /// binding fails. number serves both as the section title and as the prefix of every step
        /// label.
        /// </summary>
        public void Describe(FilterRecord record, List<Guid> categories, int number)
        {
            string step = "filter " + number.ToString(CultureInfo.InvariantCulture) + " \"" +
                          record.FriendlyName + "\": ";
            _report.Section("filter " + number.ToString(CultureInfo.InvariantCulture));
            _report.Line("name     : \"" + record.FriendlyName + "\"   device " +
                         record.Device.Number.ToString(CultureInfo.InvariantCulture));
            _report.Line("classes  : " + string.Join(", ", categories.Select(
                c => GuidNames.Name(c) ?? GuidNames.Braced(c))));
            _report.Line("path     : " + record.SymbolicLink);

            IBaseFilter filter = null;
            // The throw turns a missing moniker into a failed "open" step that carries a message.
            // The filter == null test also covers an Attempt that reports success without
            // assigning the filter.
            if (!_report.Attempt(step + "open", delegate
                    {
                        filter = Bind(record) ?? throw new InvalidOperationException(
                            "no moniker with this path was found");
                    })
                || filter == null)
            {
                return;
            }
            try
            {
                _report.Attempt(step + "identity", delegate { Identity(filter); });
                _report.Attempt(step + "pins", delegate { Pins(filter, record, categories); });
                _report.Attempt(step + "pin factories", delegate { Factories(filter); });
                _report.Attempt(step + "topology", delegate { Topology(filter); });
                // Not wrapped in a single Attempt, because PropertySets wraps each of its own
                // steps so that one set can fail without hiding the others.
                PropertySets(filter, record, step);

                // Each optional interface is found by a cast on the same runtime wrapper. Its
                // section runs only when the cast succeeds, so a plain capture filter prints no
                // crossbar, decoder, proc amp or codec lines.
                IAMCrossbar crossbar = filter as IAMCrossbar;
                if (crossbar != null)
                {
                    _report.Attempt(step + "crossbar", delegate { Crossbar(crossbar); });
                }
                IAMAnalogVideoDecoder decoder = filter as IAMAnalogVideoDecoder;
                if (decoder != null)
                {
                    _report.Attempt(step + "decoder", delegate { Decoder(decoder); });
                }
                IAMVideoProcAmp procAmp = filter as IAMVideoProcAmp;
                if (procAmp != null)
                {
                    _report.Attempt(step + "proc amp", delegate { ProcAmp(procAmp); });
                }
                ICodecAPI codec = filter as ICodecAPI;
                if (codec != null)
                {
                    _report.Attempt(step + "encoder parameters", delegate { Codec(codec); });
                }
            }
            finally
            {
                // Drops every reference the wrapper holds. The crossbar, decoder, proc amp and
                // codec casts above refer to this same wrapper, so none of them may be used after
                // this point.
                Marshal.FinalReleaseComObject(filter);
            }
        }

        /// <summary>
        /// IsRoutedTo for every output of the card's crossbar, or null when this
        /// entry is not one or the call fails.
        /// </summary>
        public List<int> Routing(FilterRecord record, string step)
        {
            // Stays null when the bind fails, the filter is not a crossbar, or the pin counts call
            // fails. Otherwise it holds one entry per output. Example: two outputs, where output 0
            // is routed to input 3 and the query for output 1 fails, gives [3, -1].
            List<int> routing = null;
            _report.Attempt(step, delegate
                {
                    IBaseFilter filter = Bind(record);
                    if (filter == null)
                    {
                        return;
                    }
                    try
                    {
                        IAMCrossbar crossbar = filter as IAMCrossbar;
                        // A negative HRESULT is treated as failure here, while get_IsRoutedTo
                        // below must return exactly 0 to count.
                        if (crossbar == null || crossbar.get_PinCounts(out int outputs, out int inputs) < 0)
                        {
                            return;
                        }
                        routing = new List<int>();
                        for (int i = 0; i < outputs; i++)
                        {
                            routing.Add(crossbar.get_IsRoutedTo(i, out int to) == 0 ? to : -1);
                        }
                    }
                    finally
                    {
                        Marshal.FinalReleaseComObject(filter);
                    }
                });
            return routing;
        }

        /// <summary>
        /// A fresh instance of the filter at this device path, or null.
        /// The path is compared on every moniker of the category, so the
        /// right instance is bound.
        /// </summary>
        public static IBaseFilter Bind(FilterRecord record)
        {
            // Creates the system device enumerator, lists the monikers of record.Category, reads
            // DevicePath from each moniker's property bag and compares it to SymbolicLink,
            // ignoring case. The first match is bound to IBaseFilter, and the caller owns that
            // reference and must release it, as Describe and Routing do.
            Type type = Type.GetTypeFromCLSID(Interop.CLSID_SystemDeviceEnum, true);
            object enumObject = Activator.CreateInstance(type);
            ICreateDevEnum dev = (ICreateDevEnum)enumObject;
            try
            {
                Guid category = record.Category;
                int hr = dev.CreateClassEnumerator(ref category, out IEnumMoniker monikers, 0);
                // Any result other than 0, including a success code, is treated as "nothing to
                // enumerate".
                if (hr != 0 || monikers == null)
                {
                    return null;
                }
                try
                {
                    IMoniker[] one = new IMoniker[1];
                    // Fetches one moniker per call. Any result other than 0 ends the walk without
                    // a match.
                    while (monikers.Next(1, one, IntPtr.Zero) == 0)
                    {
                        IMoniker moniker = one[0];
                        try
                        {
                            Guid bagId = typeof(IPropertyBag).GUID;
                            moniker.BindToStorage(null, null, ref bagId, out object bag);
                            object value = null;
                            ((IPropertyBag)bag).Read("DevicePath", ref value, IntPtr.Zero);
                            Marshal.ReleaseComObject(bag);
                            // value as string gives null when the bag holds no string, so that
                            // moniker is skipped.
                            if (!string.Equals(value as string, record.SymbolicLink,
                                               StringComparison.OrdinalIgnoreCase))
                            {
                                // continue still runs the finally block below, so each skipped
                                // moniker is released.
                                continue;
                            }
                            Guid filterId = typeof(IBaseFilter).GUID;
                            moniker.BindToObject(null, null, ref filterId, out object obj);
                            // Returning also releases the moniker in the finally block. The bound
                            // filter is a separate reference that survives it.
                            return (IBaseFilter)obj;
                        }
                        finally
                        {
                            Marshal.ReleaseComObject(moniker);
                        }
                    }
                    return null;
                }
                finally
                {
                    Marshal.ReleaseComObject(monikers);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(enumObject);
            }
        }

        /// <summary>
        /// The pin factories of the filter, read through KSPROPERTY_PIN. An
        /// optional output pin still counts here, which is how this concept
        /// of a pin differs from the IPin enumeration.
        /// </summary>
        public static List<PinFactory> PinFactories(IBaseFilter filter)
        {
            // The count comes from a pin-set request with no pin, capped at 64. Each factory id
            // then gets its own per-pin requests. Each field is filled independently and keeps its
            // default when its read fails or comes back short. Example: a count of 3 gives
            // factories 0, 1 and 2.
            List<PinFactory> result = new List<PinFactory>();
            IKsControl control = filter as IKsControl;
            if (control == null)
            {
                return result;
            }
            byte[] pieces = KsQuery(control, GuidNames.PinSet, 1, KsGet, null, 4);
            // A filter without the pin set, or one whose count read fails, yields an empty list
            // rather than an error.
            if (pieces == null || pieces.Length < 4)
            {
                return result;
            }
            uint count = Math.Min(KsData.U32(pieces, 0), 64);
            for (uint pin = 0; pin < count; pin++)
            {
                PinFactory factory = new PinFactory { Id = pin };
                // Fixed-size reads pass the expected length and skip the sizing call. The length
                // check after each read rejects a short reply.
                byte[] data = KsQuery(control, GuidNames.PinSet, 2, KsGet, pin, 4);
                if (data != null && data.Length >= 4)
                {
                    factory.DataFlow = KsData.U32(data, 0);
                }
                data = KsQuery(control, GuidNames.PinSet, 7, KsGet, pin, 4);
                if (data != null && data.Length >= 4)
                {
                    factory.Communication = KsData.U32(data, 0);
                }
                data = KsQuery(control, GuidNames.PinSet, 11, KsGet, pin, 16);
                if (data != null && data.Length >= 16)
                {
                    factory.Category = KsData.GuidAt(data, 0);
                }
                // Size 0 makes KsQuery ask for the needed length first. The reply is decoded as
                // UTF-16, and the trailing NULs are trimmed.
                data = KsQuery(control, GuidNames.PinSet, 12, KsGet, pin, 0);
                if (data != null)
                {
                    factory.Name = Encoding.Unicode.GetString(data).TrimEnd('\0');
                }
                data = KsQuery(control, GuidNames.PinSet, 6, KsGet, pin, 0);
                if (data != null)
                {
                    factory.Mediums = KsData.Mediums(data);
                }
                data = KsQuery(control, GuidNames.PinSet, 3, KsGet, pin, 0);
                if (data != null)
                {
                    factory.Ranges = KsData.DataRanges(data);
                }
                // The number of instances the filter allows and the number
                // that exist now. Current above zero means another program
                // is using the hardware right now, which is read here
                // without touching it.
                data = KsQuery(control, GuidNames.PinSet, 8, KsGet, pin, 8);
                if (data != null && data.Length >= 8)
                {
                    factory.Possible = KsData.U32(data, 0);
                    factory.Current = KsData.U32(data, 4);
                }
                result.Add(factory);
            }
            return result;
        }

        /// <summary>
        /// Writes the class id, the vendor string and the list of known interfaces the filter
        /// answers. Each line is written only when its call returns 0. The vendor string is
        /// allocated by the filter and freed here with FreeCoTaskMem.
        /// </summary>
        private void Identity(IBaseFilter filter)
        {
            if (filter.GetClassID(out Guid clsid) == 0)
            {
                _report.Line("  clsid   : " + GuidNames.Braced(clsid));
            }
            if (filter.QueryVendorInfo(out IntPtr vendor) == 0 && vendor != IntPtr.Zero)
            {
                _report.Line("  vendor  : " + Marshal.PtrToStringUni(vendor));
                Marshal.FreeCoTaskMem(vendor);
            }
            // GetIUnknownForObject adds a reference, which the finally block gives back.
            IntPtr unknown = Marshal.GetIUnknownForObject(filter);
            try
            {
                _report.Line("  answers : " + string.Join(", ", Answers(unknown)));
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        /// <summary>
        /// A lazy iterator: its QueryInterface calls run only while the caller enumerates it. It
        /// must therefore be consumed in full, as string.Join does, before the caller releases the
        /// IUnknown pointer. Each successful query's reference is released at once, because only
        /// the yes or no answer is kept.
        /// </summary>
        private static IEnumerable<string> Answers(IntPtr unknown)
        {
            foreach (var known in KnownInterfaces)
            {
                Guid iid = new Guid(known.Iid);
                int hr = Marshal.QueryInterface(unknown, ref iid, out IntPtr unused);
                if (hr == 0 && unused != IntPtr.Zero)
                {
                    Marshal.Release(unused);
                    yield return known.Name;
                }
            }
        }

        /// <summary>
        /// Walks the pin enumerator one pin at a time, up to 64 pins. For each pin it prints the
        /// direction, name, id, category and answered interfaces, then that pin's media types.
        /// count is both the printed index and the cap.
        /// </summary>
        private void Pins(IBaseFilter filter, FilterRecord record, List<Guid> categories)
        {
            int hr = filter.EnumPins(out IEnumPins enumerator);
            if (hr != 0 || enumerator == null)
            {
                _report.Line("  pins    : could not be listed");
                return;
            }
            try
            {
                IPin[] one = new IPin[1];
                int count = 0;
                while (enumerator.Next(1, one, out int fetched) == 0 && fetched == 1 && count < 64)
                {
                    IPin pin = one[0];
                    try
                    {
                        // The returned info carries a counted reference to the owning filter,
                        // which is released at once because only the name and direction are used.
                        pin.QueryPinInfo(out PinInfo info);
                        if (info.pFilter != IntPtr.Zero)
                        {
                            Marshal.Release(info.pFilter);
                        }
                        string id = "";
                        // id stays empty when QueryId fails, and the string the pin allocated is
                        // freed after it is copied.
                        if (pin.QueryId(out IntPtr idPtr) == 0 && idPtr != IntPtr.Zero)
                        {
                            id = Marshal.PtrToStringUni(idPtr) ?? "";
                            Marshal.FreeCoTaskMem(idPtr);
                        }
                        IntPtr pinUnknown = Marshal.GetIUnknownForObject(pin);
                        string answers;
                        try
                        {
                            answers = string.Join(", ", Answers(pinUnknown));
                        }
                        finally
                        {
                            Marshal.Release(pinUnknown);
                        }
                        string category = PinCategory(pin);
                        _report.Line("  pin " + count.ToString(CultureInfo.InvariantCulture) +
                                     "   : " + (info.dir == PinDirection.Output ? "out" : "in ") +
                                     " \"" + info.achName + "\" id \"" + id + "\" " + category +
                                     (answers.Length > 0 ? "   answers " + answers : ""));
                        MediaTypes(pin);
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(pin);
                    }
                    count++;
                }
                if (count == 0)
                {
                    _report.Line("  pins    : none");
                }
            }
            finally
            {
                Marshal.ReleaseComObject(enumerator);
            }
        }

        /// <summary>
        /// Reads 16 bytes with IKsPropertySet.Get on AMPROPSETID_Pin, property 0, and describes
        /// them as a GUID. It returns an empty string when the pin lacks the interface, the call
        /// fails, or fewer than 16 bytes come back.
        /// </summary>
        private static string PinCategory(IPin pin)
        {
            IKsPropertySet set = pin as IKsPropertySet;
            if (set == null)
            {
                return "";
            }
            IntPtr data = Marshal.AllocHGlobal(16);
            try
            {
                Guid category = Interop.AMPROPSETID_Pin;
                int hr = set.Get(ref category, 0u,
                                 IntPtr.Zero, 0, data, 16, out uint returned);
                if (hr != 0 || returned < 16)
                {
                    return "";
                }
                byte[] value = new byte[16];
                Marshal.Copy(data, value, 0, 16);
                return GuidNames.Describe(new Guid(value));
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }

        /// <summary>
        /// Each media type the enumerator returns belongs to the caller. Its format block, its pUnk
        /// reference and the struct itself are freed for every entry, including the ones not
        /// printed. Only the first 40 are printed and the rest are counted. Example: 45 types give
        /// 40 lines and then "and 5 more".
        /// </summary>
        private void MediaTypes(IPin pin)
        {
            int hr = pin.EnumMediaTypes(out IEnumMediaTypes enumerator);
            if (hr != 0 || enumerator == null)
            {
                _report.Line("    type  : could not be listed");
                return;
            }
            try
            {
                IntPtr[] one = new IntPtr[1];
                int count = 0;
                while (enumerator.Next(1, one, out int fetched) == 0 && fetched == 1)
                {
                    IntPtr memory = one[0];
                    MediaType type = (MediaType)Marshal.PtrToStructure(memory, typeof(MediaType));
                    byte[] format = null;
                    if (type.cbFormat > 0 && type.pbFormat != IntPtr.Zero)
                    {
                        // Bounded so that a corrupt struct reporting four
                        // gigabytes does not allocate four.
                        format = new byte[Math.Min(type.cbFormat, 4096)];
                        Marshal.Copy(type.pbFormat, format, 0, format.Length);
                        // The format block is freed only after its first bytes are copied, so
                        // afterwards only the local format array is read.
                        Marshal.FreeCoTaskMem(type.pbFormat);
                    }
                    if (type.pUnk != IntPtr.Zero)
                    {
                        Marshal.Release(type.pUnk);
                    }
                    // PtrToStructure made a managed copy, so majorType, subType and formattype
                    // stay usable after the native struct is freed.
                    Marshal.FreeCoTaskMem(memory);
                    if (count < 40)
                    {
                        _report.Line("    type  : " + KsData.DescribeMediaType(
                            type.majorType, type.subType, type.formattype, format));
                    }
                    count++;
                }
                if (count == 0)
                {
                    _report.Line("    type  : none offered");
                }
                else if (count > 40)
                {
                    _report.Line("    type  : and " + (count - 40).ToString(CultureInfo.InvariantCulture) + " more");
                }
            }
            finally
            {
                Marshal.ReleaseComObject(enumerator);
            }
        }

        /// <summary>
        /// Calls PinFactories again, which repeats all of its queries. The direction shows "in "
        /// only when DataFlow equals KSPIN_DATAFLOW_IN, "out" when IsOutput holds, and "?  "
        /// otherwise, for example when the flow read failed. At most 40 ranges are printed per
        /// factory.
        /// </summary>
        private void Factories(IBaseFilter filter)
        {
            foreach (PinFactory factory in PinFactories(filter))
            {
                _report.Line("  factory " + factory.Id.ToString(CultureInfo.InvariantCulture) + " : " +
                             (factory.DataFlow == (uint)KsPin.KsPinDataFlow.KSPIN_DATAFLOW_IN ? "in " : factory.IsOutput ? "out" : "?  ") +
                             " \"" + factory.Name + "\" " + GuidNames.Describe(factory.Category) +
                             " communication " + factory.Communication.ToString(CultureInfo.InvariantCulture) +
                             ", instances " + factory.Current.ToString(CultureInfo.InvariantCulture) +
                             " of " + factory.Possible.ToString(CultureInfo.InvariantCulture) +
                             (factory.Current > 0 ? " (in use by another program)" : ""));
                _report.Line("    medium: " + (factory.Mediums.Count == 0 ? "none"
                    : string.Join(" | ", factory.Mediums.Select(KsData.Describe))));
                foreach (KsData.DataRange range in factory.Ranges.Take(40))
                {
                    _report.Line("    range : " + KsData.DescribeRange(range));
                }
            }
        }

        /// <summary>
        /// Sends three topology-set get requests with no pin, for ids 0, 1 and 2, printed as kinds,
        /// numbered nodes and wiring. Each uses the sizing call, and a null reply simply skips its
        /// line.
        /// </summary>
        private void Topology(IBaseFilter filter)
        {
            IKsControl control = filter as IKsControl;
            if (control == null)
            {
                return;
            }
            byte[] kinds = KsQuery(control, GuidNames.TopologySet, 0, KsGet, null, 0);
            if (kinds != null)
            {
                _report.Line("  kinds   : " + string.Join(", ", KsData.Guids(kinds).Select(
                    g => GuidNames.Name(g) ?? GuidNames.Braced(g))));
            }
            byte[] nodes = KsQuery(control, GuidNames.TopologySet, 1, KsGet, null, 0);
            if (nodes != null)
            {
                List<Guid> guids = KsData.Guids(nodes);
                for (int i = 0; i < guids.Count; i++)
                {
                    _report.Line("  node " + i.ToString(CultureInfo.InvariantCulture) + "  : " +
                                 GuidNames.Describe(guids[i]));
                }
            }
            byte[] connections = KsQuery(control, GuidNames.TopologySet, 2, KsGet, null, 0);
            if (connections != null)
            {
                // Each connection is written as its two ends joined by "->", where End renders a
                // FilterNode end as a filter pin.
                List<string> wires = KsData.Connections(connections)
                    .Select(c => End(c.FromNode, c.FromPin) + "->" + End(c.ToNode, c.ToPin))
                    .ToList();
                _report.Line("  wiring  : " + (wires.Count == 0 ? "none described"
                    : string.Join(", ", wires)));
            }
        }

        /// <summary>
        /// The major type of the first type a pin offers, or null.
        /// </summary>
        public static Guid? MajorType(IPin pin)
        {
            int hr = pin.EnumMediaTypes(out IEnumMediaTypes enumerator);
            if (hr != 0 || enumerator == null)
            {
                return null;
            }
            try
            {
                IntPtr[] one = new IntPtr[1];
                if (enumerator.Next(1, one, out int fetched) != 0 || fetched != 1)
                {
                    return null;
                }
                MediaType type = (MediaType)Marshal.PtrToStructure(one[0], typeof(MediaType));
                if (type.cbFormat > 0U && type.pbFormat != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(type.pbFormat);
                }
                if (type.pUnk != IntPtr.Zero)
                {
                    Marshal.Release(type.pUnk);
                }
                Marshal.FreeCoTaskMem(one[0]);
                return type.majorType;
            }
            finally
            {
                Marshal.ReleaseComObject(enumerator);
            }
        }

        /// <summary>
        /// Example: node FilterNode, pin 1 gives "pin1"; node 2, pin 0 gives "node2.0".
        /// </summary>
        private static string End(uint node, uint pin)
        {
            return node == KsData.FilterNode
                ? "pin" + pin.ToString(CultureInfo.InvariantCulture)
                : "node" + node.ToString(CultureInfo.InvariantCulture) +
                  "." + pin.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The property sets the filter implements, then every id below 256
        /// of each with its supported access. The first filter whose I2C
        /// diagnostic set can read id 2 is noted.
        /// </summary>
        private void PropertySets(IBaseFilter filter, FilterRecord record, string step)
        {
            // Needs both interfaces: IKsControl to list the sets and IKsPropertySet to probe their
            // ids. If either is missing, nothing is printed.
            IKsControl control = filter as IKsControl;
            IKsPropertySet set = filter as IKsPropertySet;
            if (control == null || set == null)
            {
                return;
            }
            // Filled inside the first attempt and read after it. If that attempt fails partway,
            // the loop below probes whatever sets were already gathered.
            List<Guid> sets = new List<Guid>();
            _report.Attempt(step + "property sets", delegate
                {
                    byte[] data = KsQuery(control, Guid.Empty, 0, KsSetSupport, null, 0);
                    if (data != null)
                    {
                        // The reply is read as consecutive 16-byte GUIDs, and a trailing partial
                        // GUID is ignored.
                        for (int i = 0; i + 16 <= data.Length; i += 16)
                        {
                            sets.Add(KsData.GuidAt(data, i));
                        }
                    }
                    _report.Line("  sets    : " + sets.Count.ToString(CultureInfo.InvariantCulture));
                });
            foreach (Guid setId in sets)
            {
                _report.Attempt(step + "set " + GuidNames.Braced(setId), delegate
                    {
                        List<string> supported = new List<string>();
                        for (uint id = 0; id < KsSetSupport; id++)
                        {
                            Guid current = setId;
                            // Access bit 1 is shown as R and bit 2 as W. Example: access 3 on id 5
                            // prints "5RW", and ids with access 0 or a failing call are left out.
                            int hr = set.QuerySupported(ref current, id, out uint access);
                            if (hr >= 0 && access != 0)
                            {
                                supported.Add(id.ToString(CultureInfo.InvariantCulture) +
                                              ((access & 1) != 0 ? "R" : "") + ((access & 2) != 0 ? "W" : ""));
                                // The null test keeps the first filter that qualifies. Later
                                // filters, even ones that also qualify, leave I2cFilter unchanged.
                                if (setId == GuidNames.I2cDiagnostic && id == 2 && (access & 1) != 0
                                    && _facts.I2cFilter == null)
                                {
                                    _facts.I2cFilter = record.FriendlyName;
                                }
                            }
                        }
                        _report.Line("  set     : " + GuidNames.Describe(setId) + " ids " +
                                     (supported.Count == 0 ? "none below 256" : string.Join(" ", supported)));
                    });
            }
        }

        /// <summary>
        /// Clears the two CardFacts lists before refilling them, so they hold only the most
        /// recently described crossbar. Outputs are capped at 32 and inputs at 64. Every listed
        /// input is tested with CanRoute against every listed output, which is up to 2048 calls.
        /// Only pins whose info call returned 0 are recorded.
        /// </summary>
        private void Crossbar(IAMCrossbar crossbar)
        {
            int hr = crossbar.get_PinCounts(out int outputs, out int inputs);
            if (hr < 0)
            {
                _report.Line("  crossbar: pin counts failed " + Hr(hr));
                return;
            }
            _report.Line("  crossbar: " + inputs.ToString(CultureInfo.InvariantCulture) + " inputs, " +
                         outputs.ToString(CultureInfo.InvariantCulture) + " outputs");
            _facts.CrossbarOutputPins.Clear();
            _facts.CrossbarInputs.Clear();
            for (int o = 0; o < outputs && o < 32; o++)
            {
                // false selects an output pin. The routing query runs even when this info call
                // fails, so the printed line still shows the route.
                hr = crossbar.get_CrossbarPinInfo(false, o, out int related, out int type);
                // The input routed to this output is kept with its type.
                bool routed = crossbar.get_IsRoutedTo(o, out int to) == 0;
                string from = routed ? to.ToString(CultureInfo.InvariantCulture) : "unknown";
                if (hr == 0)
                {
                    _facts.CrossbarOutputPins.Add(new CardFacts.CrossbarOutput
                    {
                        Index = o, Type = type, RoutedTo = routed ? to : -1
                    });
                }
                _report.Line("  output " + o.ToString(CultureInfo.InvariantCulture) + ": " +
                             (hr == 0 ? Connector(type) + ", related " +
                             related.ToString(CultureInfo.InvariantCulture) : "info failed " + Hr(hr)) +
                             ", routed to input " + from);
            }
            for (int i = 0; i < inputs && i < 64; i++)
            {
                // true selects an input pin. Outputs collects every output index for which
                // CanRoute returns exactly 0.
                hr = crossbar.get_CrossbarPinInfo(true, i, out int related, out int type);
                List<int> can = new List<int>();
                for (int o = 0; o < outputs && o < 32; o++)
                {
                    if (crossbar.CanRoute(o, i) == 0)
                    {
                        can.Add(o);
                    }
                }
                _report.Line("  input " + i.ToString(CultureInfo.InvariantCulture) + " : " +
                             (hr == 0 ? Connector(type) + ", related " +
                             related.ToString(CultureInfo.InvariantCulture) : "info failed " + Hr(hr)) +
                             ", can go to output " + (can.Count == 0 ? "none" : string.Join(" ",
                             can.Select(o => o.ToString(CultureInfo.InvariantCulture)))));
                if (hr == 0)
                {
                    _facts.CrossbarInputs.Add(new CardFacts.CrossbarInput
                    {
                        Index = i, Type = type, Outputs = can
                    });
                }
            }
        }

        /// <summary>
        /// Six independent reads. Each one prints its value, or its failing HRESULT in hex, so one
        /// failure does not hide the others.
        /// </summary>
        private void Decoder(IAMAnalogVideoDecoder decoder)
        {
            int hr = decoder.get_AvailableTVFormats(out int available);
            _report.Line("  decoder : standards offered " + (hr == 0
                ? "0x" + available.ToString("X8", CultureInfo.InvariantCulture) + " (" + Standards(available) + ")"
                : Hr(hr)));
            hr = decoder.get_TVFormat(out int now);
            _report.Line("  decoder : standard now " + (hr == 0
                ? "0x" + now.ToString("X8", CultureInfo.InvariantCulture) + " (" + Standards(now) + ")"
                : Hr(hr)));
            hr = decoder.get_NumberOfLines(out int lines);
            _report.Line("  decoder : lines " + (hr == 0 ? lines.ToString(CultureInfo.InvariantCulture) : Hr(hr)));
            hr = decoder.get_HorizontalLocked(out int locked);
            _report.Line("  decoder : locked " + (hr == 0 ? (locked != 0 ? "yes" : "no") : Hr(hr)));
            hr = decoder.get_VCRHorizontalLocking(out int vcr);
            _report.Line("  decoder : VCR locking " + (hr == 0 ? (vcr != 0 ? "on" : "off") : Hr(hr)));
            hr = decoder.get_OutputEnable(out int output);
            _report.Line("  decoder : output enabled " + (hr == 0 ? (output != 0 ? "yes" : "no") : Hr(hr)));
        }

        /// <summary>
        /// p is both the property index passed to the interface and the index into ProcAmpNames. A
        /// property whose GetRange does not return 0 is skipped without a line, and a failing Get
        /// prints "unreadable".
        /// </summary>
        private void ProcAmp(IAMVideoProcAmp procAmp)
        {
            for (int p = 0; p < ProcAmpNames.Length; p++)
            {
                int hr = procAmp.GetRange(p, out int min, out int max, out int step,
                                          out int defaultValue, out int caps);
                if (hr != 0)
                {
                    continue;
                }
                string now = procAmp.Get(p, out int value, out int flags) == 0
                    ? value.ToString(CultureInfo.InvariantCulture) + " (flags " + flags.ToString(CultureInfo.InvariantCulture) + ")"
                    : "unreadable";
                _report.Line("  procamp : " + ProcAmpNames[p] + " " + min.ToString(CultureInfo.InvariantCulture) +
                             ".." + max.ToString(CultureInfo.InvariantCulture) + " step " +
                             step.ToString(CultureInfo.InvariantCulture) + " default " +
                             defaultValue.ToString(CultureInfo.InvariantCulture) + " caps " +
                             caps.ToString(CultureInfo.InvariantCulture) + " now " + now);
            }
        }

        /// <summary>
        /// For each GUID in CodecParameters, an unsupported parameter gets a single line with the
        /// HRESULT. A supported one gets a line that adds modifiability, and then the range, listed
        /// values and default when those calls return 0, followed by the current value or its
        /// HRESULT.
        /// </summary>
        private void Codec(ICodecAPI codec)
        {
            foreach (string text in CodecParameters)
            {
                Guid parameter = new Guid(text);
                string named = GuidNames.Name(parameter) ?? GuidNames.Braced(parameter);
                int hr = codec.IsSupported(ref parameter);
                if (hr != 0)
                {
                    _report.Line("  codec   : " + named + " not supported " + Hr(hr));
                    continue;
                }
                string line = "  codec   : " + named + " supported, " +
                              (codec.IsModifiable(ref parameter) == 0 ? "modifiable" : "fixed");
                hr = codec.GetParameterRange(ref parameter, out object min, out object max, out object step);
                if (hr == 0)
                {
                    line += ", range " + Text(min) + ".." + Text(max) + " step " + Text(step);
                }
                hr = codec.GetParameterValues(ref parameter, out IntPtr values, out int count);
                if (hr == 0 && values != IntPtr.Zero)
                {
                    // The count comes from the driver, so at most 64 values
                    // are read.
                    List<object> list = new List<object>();
                    // The returned values form one contiguous native array of VARIANTs, stepped by
                    // the size of Variant. Each one is converted, then cleared, and finally the
                    // array is freed.
                    int size = Marshal.SizeOf(typeof(Variant));
                    for (int i = 0; i < count && i < 64; i++)
                    {
                        IntPtr at = IntPtr.Add(values, i * size);
                        list.Add(Marshal.GetObjectForNativeVariant(at));
                        Interop.VariantClear(at);
                    }
                    Marshal.FreeCoTaskMem(values);
                    line += ", values " + string.Join(" ", list.Select(Text));
                }
                hr = codec.GetDefaultValue(ref parameter, out object def);
                if (hr == 0)
                {
                    line += ", default " + Text(def);
                }
                hr = codec.GetValue(ref parameter, out object current);
                line += ", now " + (hr == 0 ? Text(current) : Hr(hr));
                _report.Line(line);
            }
        }

        // ---- Property access -------------------------------------------

        /// <summary>
        /// A property read through IKsControl. Only these requests are built
        /// here: KSPROPERTY_TYPE_SETSUPPORT (256) on the empty set, and
        /// KSPROPERTY_TYPE_GET (1) on the pin and topology sets. None of them
        /// asks the hardware to do anything.
        ///
        /// Callers pass 0 for size to size the buffer first; the first
        /// request then returns the required length, and a second request
        /// with a buffer of that length returns the property.
        /// </summary>
        private static byte[] KsQuery(IKsControl control, Guid set, uint id, uint ask, uint? pin, int size)
        {
            // Enforces the two request shapes named in the summary above. Any other set, id kind
            // or request type throws before anything is sent.
            if (!(ask == KsSetSupport && set == Guid.Empty) &&
                !(ask == KsGet && (set == GuidNames.PinSet || set == GuidNames.TopologySet)))
            {
                // The summary above states the rule; this keeps a later caller
                // from widening it by accident.
                throw new InvalidOperationException("The card report does not send this request.");
            }
            // The header holds the 16-byte set GUID, then the id at 16 and the request type at 20,
            // 24 bytes in all. A per-pin request adds the pin id at 24 and a reserved field,
            // making 32.
            int length = pin.HasValue ? 32 : 24;
            IntPtr property = Marshal.AllocHGlobal(length);
            IntPtr data = IntPtr.Zero;
            try
            {
                // Zeroing the whole header leaves the reserved field after the pin id at 0.
                for (int i = 0; i < length; i++)
                {
                    Marshal.WriteByte(property, i, 0);
                }
                Marshal.Copy(set.ToByteArray(), 0, property, 16);
                Marshal.WriteInt32(property, 16, (int)id);
                Marshal.WriteInt32(property, 20, (int)ask);
                if (pin.HasValue)
                {
                    Marshal.WriteInt32(property, 24, (int)pin.Value);
                }
                if (size == 0)
                {
                    // The sizing call passes no buffer. It is accepted when it returns MoreData,
                    // TooSmall or 0 with a needed length from 1 to 262144. Example: a needed
                    // length of 40 gives a 40-byte zeroed buffer for the second call.
                    int hr = control.KsProperty(property, (uint)length, IntPtr.Zero, 0, out uint needed);
                    const int MoreData = unchecked((int)0x800700EA);
                    const int TooSmall = unchecked((int)0x8007007A);
                    if (hr != MoreData && hr != TooSmall && hr != 0 || needed == 0 || needed > 262144U)
                    {
                        return null;
                    }
                    size = (int)needed;
                }
                data = Marshal.AllocHGlobal(size);
                for (int i = 0; i < size; i++)
                {
                    Marshal.WriteByte(data, i, 0);
                }
                // A negative HRESULT gives null. On success the copy is limited to the smaller of
                // the returned length and the buffer size, so callers check the length they get
                // back.
                if (control.KsProperty(property, (uint)length, data, (uint)size, out uint returned) < 0)
                {
                    return null;
                }
                byte[] result = new byte[Math.Min((int)returned, size)];
                Marshal.Copy(data, result, 0, result.Length);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(property);
                if (data != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(data);
                }
            }
        }

        // ---- Support ----------------------------------------------------

        private static FilterRecord Preferred(IEnumerable<FilterRecord> same)
        {
            // OrderBy is stable, so among records of equal rank the first one in input order wins.
            // Capture, crossbar and encoder rank 0, and every other category ranks 1.
            return same.OrderBy(f => f.Category == KsCapture || f.Category == KsCrossbar ||
                                     f.Category == KsEncoder ? 0 : 1)
                       .First();
        }

        /// <summary>
        /// Example: "a\b\c" gives "c". A path without a backslash gives an empty string.
        /// </summary>
        private static string Reference(string symbolicLink)
        {
            int at = symbolicLink.LastIndexOf('\\');
            return at < 0 ? "" : symbolicLink.Substring(at + 1);
        }

        /// <summary>
        /// Example: -1 gives "0xFFFFFFFF", because negative values print as their unsigned bit
        /// pattern.
        /// </summary>
        private static string Hr(int hr)
        {
            return "0x" + hr.ToString("X8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Example: 5 gives "5 (Int32)", and null gives "(none)".
        /// </summary>
        private static string Text(object value)
        {
            return value == null ? "(none)"
                : Convert.ToString(value, CultureInfo.InvariantCulture) + " (" + value.GetType().Name + ")";
        }

        /// <summary>
        /// Returns null for null, and for a value that cannot be converted to a 64-bit integer or
        /// does not fit in one.
        /// </summary>
        private static long? Number(object value)
        {
            try
            {
                return value == null ? (long?)null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            catch (Exception error) when (error is InvalidCastException || error is FormatException ||
                                          error is OverflowException)
            {
                return null;
            }
        }

        /// <summary>
        /// Video types 1 to 15 index the first table, and audio types start at 0x1000. Example: 2
        /// gives "Video_Composite (2)" and 4097 gives "Audio_Line (4097)". Zero, negative and other
        /// values give "unknown".
        /// </summary>
        private static string Connector(int type)
        {
            string[] video = {
                "", "Video_Tuner", "Video_Composite", "Video_SVideo", "Video_RGB", "Video_YRYBY",
                "Video_SerialDigital", "Video_ParallelDigital", "Video_SCSI", "Video_AUX", "Video_1394",
                "Video_USB", "Video_VideoDecoder", "Video_VideoEncoder", "Video_SCART", "Video_Black"
            };
            string[] audio = {
                "Audio_Tuner", "Audio_Line", "Audio_Mic", "Audio_AESDigital", "Audio_SPDIFDigital",
                "Audio_SCSI", "Audio_AUX", "Audio_1394", "Audio_USB", "Audio_AudioDecoder"
            };
            string name = type > 0 && type < video.Length ? video[type]
                : type >= 0x1000 && type - 0x1000 < audio.Length ? audio[type - 0x1000] : "unknown";
            return name + " (" + type.ToString(CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Bit i names bits[i]. Bit 3 has an empty name and is skipped, and bits above 20 are
        /// ignored. Example: 0x11 sets bits 0 and 4, giving "NTSC_M PAL_B"; no named bit gives
        /// "none".
        /// </summary>
        private static string Standards(int flags)
        {
            string[] bits = {
                "NTSC_M", "NTSC_M_J", "NTSC_433", "", "PAL_B", "PAL_D", "PAL_G", "PAL_H", "PAL_I",
                "PAL_M", "PAL_N", "PAL_60", "SECAM_B", "SECAM_D", "SECAM_G", "SECAM_H", "SECAM_K",
                "SECAM_K1", "SECAM_L", "SECAM_L1", "PAL_N_COMBO"
            };
            List<string> names = new List<string>();
            for (int i = 0; i < bits.Length; i++)
            {
                if ((flags & (1 << i)) != 0 && bits[i].Length > 0)
                {
                    names.Add(bits[i]);
                }
            }
            return names.Count == 0 ? "none" : string.Join(" ", names);
        }

        /// <summary>
        /// Compared with FilterRecord.Category by Openable, Preferred and the Is helpers.
        /// </summary>
        private static readonly Guid KsCapture = new Guid("65E8773D-8F56-11D0-A3B9-00A0C9223196");
        private static readonly Guid KsCrossbar = new Guid("A799A801-A46D-11D0-A18C-00A02401DCD4");
        private static readonly Guid KsEncoder = new Guid("19689BF6-C384-48FD-AD51-90E58C79F70B");
        private static readonly Guid KsMultiplexer = new Guid("7A5DE1D3-01A1-452C-B481-4FA2B96271E8");

        // The well-known interfaces the answer list is limited to, as the
        // published IIDs. A filter implements any number of these without
        // saying which ones; QueryInterface answers that.
        private static readonly (string Name, string Iid)[] KnownInterfaces = {
            ("IAMCrossbar", "C6E13380-30AC-11d0-A18C-00A0C9118956"),
            ("IAMAnalogVideoDecoder", "C6E13350-30AC-11d0-A18C-00A0C9118956"),
            ("IAMVideoProcAmp", "C6E13360-30AC-11d0-A18C-00A0C9118956"),
            ("IAMCameraControl", "C6E13370-30AC-11d0-A18C-00A0C9118956"),
            ("IAMVideoCompression", "C6E13343-30AC-11d0-A18C-00A0C9118956"),
            ("IAMDroppedFrames", "C6E13344-30AC-11d0-A18C-00A0C9118956"),
            ("IAMVideoControl", "6a2e0670-28e4-11d0-a18c-00a0c9118956"),
            ("IAMStreamConfig", "C6E13340-30AC-11d0-A18C-00A0C9118956"),
            ("IAMTVTuner", "211A8766-03AC-11d1-8D13-00AA00BD8339"),
            ("IAMTVAudio", "83EC1C30-23D1-11d1-99E6-00A0C9560266"),
            ("IAMExtDevice", "B5730A90-1A2C-11cf-8C23-00AA006B6814"),
            ("ICodecAPI", "901db4c7-31ce-41a2-85dc-8fa0bf41b8da"),
            ("IEncoderAPI", "70423839-6ACC-4b23-B079-21DBF08156A5"),
            ("IVideoEncoder", "02997C3B-8E1B-460e-9270-545E0DE9563E"),
            ("IKsPropertySet", "31EFAC30-515C-11d0-A9AA-00AA0061BE93"),
            ("IKsControl", "28F54685-06FD-11D2-B27A-00A0C9223196"),
            ("IKsTopologyInfo", "720D4AC0-7533-11D0-A5D6-28DB04C10000"),
            ("ISpecifyPropertyPages", "B196B28B-BAB4-101A-B69C-00AA00341D07")
        };

        // The encoder parameters asked of an encoder.
        private static readonly string[] CodecParameters = {
            "49CC4C43-CA83-4AD4-A9AF-F3696AF666DF", "703F16A9-3D48-44A1-B077-018DFF915D19",
            "EE5FB25C-C713-40D1-9D58-C0D7241E250F", "1C0608E9-370C-4710-8A58-CB6181C42423",
            "F7222374-2144-4815-B550-A37F8E12EE52", "9651EAE4-39B9-4EBF-85EF-D7F444EC7465",
            "FCBF57A3-7EA5-4B0C-9644-69B40C39C391", "9D3ECD55-89E8-490A-970A-0C9548D5A56E",
            "57CBB9B8-116F-4951-B40C-C2A035ED8F17", "95F31B26-95A4-41AA-9303-246A7FC6EEF1",
            "8D390AAC-DC5C-4200-B57F-814D04BABAB2", "DABB534A-1D99-4284-975A-D90E2239BAA1",
            "6EE40C40-A60C-41EF-8F50-37C2249E2CB3", "ACB5DE96-7B93-4C2F-8825-B0295FA93BF4",
            "EE6CAD62-D305-4248-A50E-E1B255F7CAF8", "EA85E7C3-9567-4D99-87C4-02C1C278CA7C",
            "1074DF28-7E0F-47A4-A453-CDD73870F5CE", "BEDE146D-B616-4DC7-92B2-F5D9FA9298F7",
            "921295BB-4FCA-4679-AAB8-9E2A1D753384"
        };

        /// <summary>
        /// Its length bounds the loop in ProcAmp, so the order of the names must match the property
        /// indexes.
        /// </summary>
        private static readonly string[] ProcAmpNames = {
            "Brightness", "Contrast", "Hue", "Saturation", "Sharpness", "Gamma", "ColorEnable",
            "WhiteBalance", "BacklightCompensation", "Gain"
        };

        // A VARIANT is 16 bytes on x86 and 24 on x64; this struct's size
        // follows the platform the same way.
        [StructLayout(LayoutKind.Sequential)]
        private struct Variant
        {
            public ushort vt;
            public ushort r1, r2, r3;
            public IntPtr a, b;
        }
    }
}
