using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZalnoTia.CardReport
{
    /// <summary>
    /// The one part of the report that asks the hardware anything: what the chips
    /// on the card's own I2C bus say when they are read. Where the check cannot
    /// run, the reason is written into the report and the report still stands.
    /// </summary>
    sealed class ChipCheck
    {
        /// <summary>
        /// Named so that only one run at a time talks to the card's I2C bus.
        /// </summary>
        private const string ClaimName = "Global\\ZalnoTia.SienaI2cPort";

        /// <summary>The start of every attempt this check writes into the report.</summary>
        private const string Prefix = "chip check: ";

        private readonly ReportWriter _report;
        private readonly CardFacts _facts;

        /// <summary>One sentence that says what this run made of the card.</summary>
        public string Outcome { get; private set; }
            = "The chip check did not finish.";

        public ChipCheck(ReportWriter report, CardFacts facts)
        {
            _report = report;
            _facts = facts;
        }

        public void Run(List<(FilterRecord Filter, List<Guid> Categories)> filters)
        {
            _report.Section("chip check");
            _report.Line("note     : I2C reads through the driver's diagnostic set,"
                + " id 2; nothing is written");

            // Any attempt from an earlier run still listed in Skipped under this prefix stops the
            // whole check. This is why every attempt made here is named with Prefix, down to each
            // single read.
            List<string> earlier = _report.Skipped.Where(s => s.StartsWith(
                Prefix, StringComparison.Ordinal)).ToList();
            if (earlier.Count > 0)
            {
                // An earlier run never came back from this check: it is not
                // asked again, and nothing is sent to the driver.
                foreach (string line in earlier)
                {
                    // The action is empty, so each earlier attempt is carried into this report
                    // while nothing reaches the driver.
                    _report.Attempt(line, () => { });
                }
                _report.Line("result   : not run - an earlier run never came back"
                    + " from this check");
                Outcome = "An earlier run stopped during this check, so it is not"
                    + " run again. Please send the report all the same.";
                return;
            }

            // I2cFilter is set by DeviceInventory.PropertySets for the first filter whose I2C
            // diagnostic set can read id 2. It is matched here by friendly name, so the first
            // filter carrying that name is the one used.
            FilterRecord tuner = filters.Select(f => f.Filter).FirstOrDefault(
                f => f.FriendlyName == _facts.I2cFilter);
            if (tuner == null)
            {
                _report.Line("result   : not run - no filter has the driver's I2C"
                    + " diagnostic set");
                Outcome = "This card's driver has no way to ask its chips,"
                    + " so there is nothing to check.";
                return;
            }

            // The bus is claimed before the filter is opened and outside the try, so the finally
            // block only ever releases a claim this run holds.
            Semaphore claim = Claim();
            if (claim == null)
            {
                _report.Line("result   : not run - another program holds the I2C bus");
                Outcome = "Another program is reading the card's chips."
                    + " Close ZalnoTia if it is open and try again.";
                return;
            }

            // Stays null unless Bind returned an object, so the finally block releases only that.
            object filter = null;
            try
            {
                _report.Line("through  : \"" + tuner.FriendlyName + "\"");
                // Bind returns null when no moniker has the path. That fails the IKsControl test
                // and ends the check the same way as a failed open.
                if (!_report.Attempt("chip check: open the filter",
                    () => filter = DeviceInventory.Bind(tuner))
                    || !(filter is IKsControl control))
                {
                    _report.Line("result   : not run - the filter could not be opened");
                    Outcome = "The card's filter could not be opened -"
                        + " is another capture program using it?";
                    return;
                }

                ChipReader chips = new ChipReader(
                    new Port(control, _report), l => _report.Line(l), _facts);
                chips.Run();
                Outcome = chips.Outcome;
            }
            finally
            {
                if (filter != null)
                {
                    // Releases the wrapper completely. control refers to the same object and must
                    // not be used past here.
                    Marshal.FinalReleaseComObject(filter);
                }
                // Released before Dispose: disposing alone would leave the count taken for as long
                // as another process keeps the same named semaphore open.
                claim.Release();
                claim.Dispose();
            }
        }

        /// <summary>
        /// The claimed semaphore, or nothing when another run holds it or it
        /// cannot be opened.
        /// </summary>
        private static Semaphore Claim()
        {
            Semaphore claim;
            try
            {
                // With an initial and maximum count of 1, this creates the semaphore free, or
                // opens the existing one with its count unchanged. WaitOne(0) then decides who
                // holds it.
                claim = new Semaphore(1, 1, ClaimName);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException
                || ex is WaitHandleCannotBeOpenedException)
            {
                // Held by an account this program has no rights to.
                return null;
            }

            // A zero timeout never waits, so a busy bus is reported at once.
            if (claim.WaitOne(0))
            {
                return claim;
            }
            claim.Dispose();
            return null;
        }

        private sealed class Port : IChipPort
        {
            private const int WriteThenReadId = 2;
            private const int KsGet = 1;

            /// <summary>
            /// The property header: the set's GUID, the property id and the flags.
            /// The I2C request follows it.
            /// </summary>
            private const int Header = 24;
            /// <summary>
            /// 24 header bytes plus 32 request bytes: 56 in all.
            /// </summary>
            private const int RequestLength = Header + 32;
            private const int ReplyLength = 32;
            /// <summary>Where the bytes read start in the reply.</summary>
            private const int ReplyData = 11;
            /// <summary>The most bytes one read may ask for.</summary>
            private const int Most = 16;

            private readonly IKsControl _control;
            private readonly ReportWriter _report;
            private bool _ended;

            public Port(IKsControl control, ReportWriter report)
            {
                _control = control;
                _report = report;
            }

            /// <summary>
            /// The bytes read, or nothing where the driver refused the request;
            /// the refusal's code is written into the report.
            /// </summary>
            public byte[] Read(byte address, byte register, int count)
            {
                // After one read fails outright, every later read returns null without asking the
                // driver.
                if (_ended || count < 1 || count > Most || !ChipReader.IsUsable(address))
                {
                    return null;
                }

                byte[] answer = null;
                int error = 0;
                string text = "0x" + address.ToString("X2", CultureInfo.InvariantCulture)
                    + " register 0x" + register.ToString("X2", CultureInfo.InvariantCulture)
                    + " x" + count.ToString(CultureInfo.InvariantCulture);

                // The name starts with Prefix, so if this read never comes back, the next run
                // skips the whole check.
                bool replied = _report.Attempt("chip check: read " + text, () =>
                {
                    IntPtr request = Marshal.AllocHGlobal(RequestLength);
                    IntPtr reply = Marshal.AllocHGlobal(ReplyLength);
                    try
                    {
                        // Both buffers start zeroed. Request bytes not written below go out as 0,
                        // and reply bytes the driver leaves alone read back as 0.
                        for (int i = 0; i < RequestLength; i++)
                        {
                            Marshal.WriteByte(request, i, 0);
                        }
                        for (int i = 0; i < ReplyLength; i++)
                        {
                            Marshal.WriteByte(reply, i, 0);
                        }

                        Marshal.Copy(GuidNames.I2cDiagnostic.ToByteArray(), 0, request, 16);
                        Marshal.WriteInt32(request, 16, WriteThenReadId);
                        Marshal.WriteInt32(request, 20, KsGet);
                        Marshal.WriteByte(request, Header, address);
                        Marshal.WriteByte(request, Header + 1, 1);
                        Marshal.WriteByte(request, Header + 2, register);
                        Marshal.WriteByte(request, Header + 10, (byte)count);

                        // Only a negative result counts as a refusal. Otherwise the bytes are
                        // taken at ReplyData, whatever length the driver says it returned.
                        error = _control.KsProperty(request, RequestLength, reply, ReplyLength,
                            out _);
                        if (error < 0)
                        {
                            // The driver refused the request itself.
                            return;
                        }

                        answer = new byte[count];
                        // Most keeps this copy inside the reply: 11 + 16 = 27 of its 32 bytes.
                        Marshal.Copy(reply + ReplyData, answer, 0, count);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(request);
                        Marshal.FreeHGlobal(reply);
                    }
                });

                // False from Attempt means the read failed outright, not that it was refused. A
                // refusal returns null but still allows later reads.
                if (!replied)
                {
                    // The read failed outright: no further reads are made.
                    _ended = true;
                    return null;
                }

                _report.Line("  " + text + " : "
                    + (answer != null
                        ? ChipReader.Hex(answer)
                        : "no answer (0x" + error.ToString("X8", CultureInfo.InvariantCulture) + ")"));
                return answer;
            }
        }
    }
}
