/*
 * Opens the card's encoder or capture filter, connects it through a Sample Grabber to a Null
 * Renderer, runs the graph for four seconds and writes the samples and bytes counted into the
 * report. Each step runs inside the report writer's Attempt. A failed step goes to NotRun, which
 * writes the reason and sets Outcome, and Run then returns; the finally block still switches a
 * changed crossbar back and releases the COM objects made so far. Pins and enumerators from Pins
 * are recorded in _wrappers as they are handed out, so the cleanup can release each once per
 * handout. Counter is filled on the grabber's streaming thread and read after the stop has been
 * attempted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZalnoTia.CardReport
{
    /// <summary>
    /// Starts the card and counts what it sends: the card's encoder filter,
    /// else its capture filter, feeds a Sample Grabber and a Null Renderer for
    /// a few seconds. Where an input is chosen, the crossbar is switched to it
    /// for the test and switched back afterwards. Where the test cannot run,
    /// the reason is written into the report and the report still stands.
    /// </summary>
    sealed class StreamTest
    {
        /// <summary>How long the graph runs, well inside the watchdog's limit.</summary>
        private static readonly TimeSpan Running = TimeSpan.FromSeconds(4);

        private readonly ReportWriter _report;
        private readonly InputChoice _choice;
        /// <summary>
        /// Whether the card offered inputs to choose from at all; it only picks the advice given
        /// when no stream came.
        /// </summary>
        private readonly bool _hasChoices;
        /// <summary>The pin enumerators and pins this run was handed, one entry each time.</summary>
        private readonly List<object> _wrappers = new List<object>();

        /// <summary>One sentence that says what this run made of the card.</summary>
        public string Outcome { get; private set; }
            = "The stream test did not finish.";

        public StreamTest(ReportWriter report, InputChoice choice, bool hasChoices)
        {
            _report = report;
            _choice = choice;
            _hasChoices = hasChoices;
        }

        /// <summary>
        /// Each openable filter with the categories it is registered under; the list order decides
        /// which filter is used when several qualify.
        /// </summary>
        public void Run(List<(FilterRecord Filter, List<Guid> Categories)> filters)
        {
            _report.Section("stream test");
            List<string> busy = SystemInventory.BusyPrograms();
            _report.Line("programs : " + (busy.Count == 0
                ? "none running that may hold the tuner"
                : string.Join(", ", busy) + " may hold the tuner"));

            // Encoder filters are tried before capture filters, so with one of each the encoder is
            // the source; FirstOrDefault gives null where neither exists.
            FilterRecord source = filters.Where(f => DeviceInventory.IsEncoder(f.Categories))
                .Concat(filters.Where(f => DeviceInventory.IsCapture(f.Categories)))
                .Select(f => f.Filter).FirstOrDefault();
            // On a list of tuples FirstOrDefault yields a default tuple when no crossbar is
            // registered, so .Filter is then null rather than an exception.
            FilterRecord crossbarRecord = filters.FirstOrDefault(f => DeviceInventory.IsCrossbar(f.Categories)).Filter;
            if (source == null)
            {
                NotRun("the card has no encoder or capture filter that can be opened");
                return;
            }
            _report.Line("source   : \"" + source.FriendlyName + "\"");
            _report.Line("input    : " + (_choice == null ? "left as it is" : _choice.Label));

            // Declared outside try so that finally can release whatever was created before a step
            // failed; each early return below still runs finally.
            IGraphBuilder graph = null;
            IBaseFilter filter = null, grabber = null, renderer = null;
            IAMCrossbar crossbar = null;
            // -1 means no previous route was read, which keeps finally from switching the crossbar
            // back.
            int routedBefore = -1;
            Counter counter = new Counter();
            try
            {
                // Create throws when a class isn't registered, and the throw makes this Attempt
                // report a failure.
                if (!_report.Attempt("stream test: create the graph", () =>
                    {
                        graph = (IGraphBuilder)Create(GraphGuids.FilterGraph);
                        grabber = (IBaseFilter)Create(GraphGuids.SampleGrabber);
                        renderer = (IBaseFilter)Create(GraphGuids.NullRenderer);
                    }))
                {
                    NotRun("DirectShow's filter graph could not be created");
                    return;
                }
                // Bind gives null when no moniker matches the record's path; the throw turns that
                // into a failed attempt with a reason in the report.
                if (!_report.Attempt("stream test: open the filter", () =>
                        filter = DeviceInventory.Bind(source) ?? throw new InvalidOperationException(
                            "no moniker with this path was found")))
                {
                    NotRun("the card's filter could not be opened");
                    return;
                }
                // Only informative: its result is not checked, so the test goes on even when
                // another program holds an output instance.
                _report.Attempt("stream test: pin factories", () =>
                {
                    foreach (PinFactory factory in DeviceInventory.PinFactories(filter).Where(f => f.IsOutput && f.Current > 0))
                        _report.Line("in use   : output \"" + factory.Name + "\" has "
                            + factory.Current.ToString(CultureInfo.InvariantCulture)
                            + " instance(s) open in another program");
                });

                // The switch is tried only when an input was chosen and the card has a crossbar.
                // The current route of the choice's output is read before Route, so finally can
                // restore it even when Route itself fails.
                if (_choice != null && crossbarRecord != null && !_report.Attempt("stream test: switch to " + _choice.Label, () =>
                    {
                        crossbar = DeviceInventory.Bind(crossbarRecord) as IAMCrossbar
                            ?? throw new InvalidOperationException("the crossbar could not be opened");
                        Check(crossbar.get_IsRoutedTo(_choice.Output, out routedBefore));
#pragma warning disable CS0618 // The test switches the input the user chose, and back.
                        Check(crossbar.Route(_choice.Output, _choice.Input));
#pragma warning restore CS0618
                    }))
                {
                    NotRun("the card could not be switched to " + _choice.Label);
                    return;
                }

                if (!_report.Attempt("stream test: build the graph", () =>
                    {
                        Check(graph.AddFilter(filter, "card"));
                        Check(graph.AddFilter(grabber, "grabber"));
                        Check(graph.AddFilter(renderer, "renderer"));
                        ISampleGrabber sampler = (ISampleGrabber)grabber;
                        // With buffering and one-shot off, the grabber passes every sample through
                        // without keeping a copy or stopping after the first; 1 as SetCallback's
                        // second argument makes it call BufferCB rather than SampleCB.
                        Check(sampler.SetBufferSamples(false));
                        Check(sampler.SetOneShot(false));
                        Check(sampler.SetCallback(counter, 1));
                        IPin output = StreamPin(filter) ?? throw new InvalidOperationException("the filter has no output pin");
                        _report.Line("pin      : \"" + Name(output) + "\"");
                        // Connect may insert intermediate filters to join the card's pin to the
                        // grabber; the grabber's output then goes to the renderer so that the
                        // graph has a sink.
                        Check(graph.Connect(output, FirstPin(grabber, PinDirection.Input)));
                        Check(graph.Connect(FirstPin(grabber, PinDirection.Output), FirstPin(renderer, PinDirection.Input)));
                    }))
                {
                    NotRun("the graph could not be built");
                    return;
                }

                IMediaControl control = (IMediaControl)graph;
                // Only a graph that started is given the four seconds to run.
                bool ran = _report.Attempt("stream test: start the graph", () => Check(control.Run()));
                if (ran)
                {
                    Thread.Sleep(Running);
                }
                // Stop is attempted whether or not Run succeeded, so a graph that partly started
                // is stopped before finally releases it.
                _report.Attempt("stream test: stop the graph", () => Check(control.Stop()));
                if (!ran)
                {
                    NotRun("the graph did not start");
                    return;
                }

                // Example: 120 buffers of 7520 bytes give "result   : 120 samples, 902400 bytes in
                // 4 seconds".
                string seconds = ((int)Running.TotalSeconds).ToString(CultureInfo.InvariantCulture);
                _report.Line("result   : " + counter.Samples.ToString(CultureInfo.InvariantCulture) + " samples, "
                    + counter.Bytes.ToString(CultureInfo.InvariantCulture) + " bytes in " + seconds + " seconds");
                string on = _choice == null ? "" : " on " + _choice.Label;
                // Any sample at all counts as a stream; with none, the advice to try each input is
                // given only where the card has inputs to choose.
                Outcome = counter.Samples > 0
                    ? "A stream came from the card" + on + ". The details are in the report."
                    : "No stream came from the card" + on + (_hasChoices
                        ? ". Please run the tool once for each input, in case your source plays on another one."
                        : ". The details are in the report.");
            }
            finally
            {
                // Pins and enumerators go first, one release for each entry, since each entry
                // stands for one time the runtime handed the object over.
                foreach (object wrapper in _wrappers)
                {
                    Marshal.ReleaseComObject(wrapper);
                }
                if (crossbar != null)
                {
                    // _choice is not null here, because crossbar is only assigned inside the
                    // switch step, which runs only with a choice.
                    if (routedBefore >= 0)
                    {
#pragma warning disable CS0618 // Switched back to the input it was on.
                        _report.Attempt("stream test: switch back to input " + routedBefore.ToString(CultureInfo.InvariantCulture),
                            () => Check(crossbar.Route(_choice.Output, routedBefore)));
#pragma warning restore CS0618
                    }
                    Marshal.FinalReleaseComObject(crossbar);
                }
                // FinalReleaseComObject drops every reference the runtime holds, which also covers
                // the casts to ISampleGrabber and IMediaControl made on these same objects.
                foreach (object com in new object[] { graph, filter, grabber, renderer })
                {
                    if (com != null)
                    {
                        Marshal.FinalReleaseComObject(com);
                    }
                }
            }
        }

        /// <summary>
        /// Outcome keeps its default sentence until NotRun or the result step sets it.
        /// </summary>
        private void NotRun(string why)
        {
            _report.Line("result   : not run - " + why);
            Outcome = "The stream test could not run: " + why + ". The report says so.";
        }

        private static object Create(Guid classId)
        {
            // GetTypeFromCLSID with true throws when the class isn't registered, so Create never
            // returns null.
            return Activator.CreateInstance(Type.GetTypeFromCLSID(classId, true));
        }

        private static void Check(int hr)
        {
            // Negative HRESULTs are failures; success codes such as S_FALSE (1) pass. The
            // exception lets the enclosing Attempt record the failure.
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }

        /// <summary>
        /// The output pin that carries the stream: the first one whose first
        /// type is a stream or an MPEG-2 transport, else the first output pin.
        /// </summary>
        private IPin StreamPin(IBaseFilter filter)
        {
            // Listed once, so the pins are enumerated a single time and both searches below use
            // the same list.
            List<IPin> outputs = Pins(filter, PinDirection.Output).ToList();
            // MajorType gives no Guid where a pin's type can't be read; such a pin is taken only
            // by the first-output fallback.
            return outputs.FirstOrDefault(p => DeviceInventory.MajorType(p) is Guid major
                                               && (major == GuidNames.Stream || major == GuidNames.Mpeg2Transport))
                ?? outputs.FirstOrDefault();
        }

        private IPin FirstPin(IBaseFilter filter, PinDirection direction)
        {
            return Pins(filter, direction).FirstOrDefault()
                ?? throw new InvalidOperationException("a filter of the graph has no " + direction + " pin");
        }

        /// <summary>
        /// An iterator: EnumPins runs at the first MoveNext rather than at the call, and
        /// FirstOrDefault stops the enumeration after the first match.
        /// </summary>
        private IEnumerable<IPin> Pins(IBaseFilter filter, PinDirection direction)
        {
            Check(filter.EnumPins(out IEnumPins pins));
            _wrappers.Add(pins);
            IPin[] one = new IPin[1];
            // Next returns S_OK (0) while it fetched a pin; the loop ends on S_FALSE or an error.
            while (pins.Next(1, one, out int fetched) == 0 && fetched == 1)
            {
                // Every fetched pin is recorded, those of the other direction too, because each
                // fetch gave the runtime a reference to release.
                _wrappers.Add(one[0]);
                // A pin whose direction can't be queried is skipped.
                if (one[0].QueryDirection(out PinDirection d) == 0 && d == direction)
                {
                    yield return one[0];
                }
            }
        }

        private static string Name(IPin pin)
        {
            // QueryPinInfo adds a reference to the owning filter in pFilter; releasing it here
            // keeps the filter's count balanced.
            pin.QueryPinInfo(out PinInfo info);
            if (info.pFilter != IntPtr.Zero)
            {
                Marshal.Release(info.pFilter);
            }
            return info.achName;
        }

        /// <summary>Counts the buffers the Sample Grabber hands on.</summary>
        private sealed class Counter : ISampleGrabberCB
        {
            /// <summary>
            /// Written on the grabber's streaming thread and read on the run's thread; Interlocked
            /// keeps the 64-bit values whole in 32-bit processes too.
            /// </summary>
            private long _samples, _bytes;

            public long Samples => Interlocked.Read(ref _samples);
            public long Bytes => Interlocked.Read(ref _bytes);

            /// <summary>
            /// Not called, because the grabber was set up to call BufferCB.
            /// </summary>
            public int SampleCB(double time, IntPtr sample) => 0;

            public int BufferCB(double time, IntPtr buffer, int length)
            {
                Interlocked.Increment(ref _samples);
                Interlocked.Add(ref _bytes, length);
                return 0;
            }
        }
    }
}
