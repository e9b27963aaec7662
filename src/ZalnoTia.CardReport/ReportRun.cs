using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZalnoTia.CardReport;

// One complete run. The work runs on a thread of its own and a second thread watches it. When a step
// takes longer than a few seconds, the window is told which step it is waiting on. When it takes too
// long, the report is closed with that step named, and the working thread is left to end with the
// process.
internal sealed class ReportRun
{
    // The information page, printed in the header of a report.
    public const string WebPage = "https://www.tvcardtools.example/zalnotia/cards/";

    private const string FilePrefix = "ZalnoTia-CardReport-";

    /// <summary>
    /// Slow only changes what the window shows, while TooSlow abandons the report. The watchdog
    /// times a step only while Attempt has one open, so time spent between steps is never counted.
    /// </summary>
    private static readonly TimeSpan Slow = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan TooSlow = TimeSpan.FromSeconds(30);

    private readonly Action<RunEvent> _tell;
    private readonly Redaction _redaction = new(Environment.UserName, Environment.MachineName, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    /// <summary>
    /// Set by the window's thread and read by the working thread. It is checked only between
    /// filters, so a filter already being read is finished first.
    /// </summary>
    private volatile bool _stop;
    /// <summary>
    /// Set by the watchdog thread and read by the working thread and by the _tell filter.
    /// </summary>
    private volatile bool _timedOut;
    private CardFacts _facts = new();
    private List<DeviceRecord> _devices = [];
    private List<(FilterRecord Filter, List<Guid> Categories)> _filters = [];
    private List<string> _skip = [];

    // Once the watchdog has given up on a run, the run's thread tells nothing more.
    public ReportRun(Action<RunEvent> tell) => _tell = e => { if (!_timedOut || e.Kind == RunEvent.Kinds.TimedOut) tell(e); };

    public string? ReportPath { get; private set; }
    public bool CanTestStream => _filters.Count > 0;
    public bool CanCheckChips => _filters.Any(f => f.Filter.FriendlyName == _facts.I2cFilter);

    public List<InputChoice> InputChoices => InputChoice.For(_facts);

    public InputChoice? CurrentInput(List<InputChoice> choices) => InputChoice.Current(_facts, choices);

    public static string Version
    {
        get
        {
            // The part after '+' is dropped, so "2.1.0+4f3a" becomes "2.1.0". Without the
            // attribute the version is "0".
            var v = typeof(ReportRun).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0";
            var p = v.IndexOf('+');
            return p >= 0 ? v.Substring(0, p) : v;
        }
    }

    public void Stop() => _stop = true;

    public void StartReport() => Start(WriteReport);

    public void StartStreamTest(InputChoice? choice) => Start(report => WriteStreamTest(report, choice));

    public void StartChipCheck() => Start(WriteChipCheck);

    // The work runs on an MTA thread of its own. A second thread watches the step it is on: after
    // Slow the window is told what the run is waiting on, and after TooSlow the report is abandoned
    // with the step named.
    private void Start(Action<ReportWriter> work)
    {
        // Shared by both threads. Until Open has assigned it, the watchdog sees null and just
        // waits.
        ReportWriter? report = null;

        var thread = new Thread(() =>
        {
            try
            {
                report = Open();
                work(report);
            }
            catch (Exception error)
            {
                // The watchdog has already abandoned the report and told TimedOut, so nothing more
                // is written or told.
                if (_timedOut) return;
                // Abandon can throw IOException while closing the file. It is caught so that
                // Failed is still told.
                try { report?.Abandon($"the tool failed: {error.GetType().Name}: {error.Message}"); }
                catch (IOException) { }
                _tell(new() { Kind = RunEvent.Kinds.Failed, Text = error.Message, Path = ReportPath });
            }
        })
        { IsBackground = true };
        // The COM objects of the run are created and called on this thread. As an MTA thread it
        // needs no message loop.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();

        new Thread(() =>
        {
            string? lastShown = null;
            // The watchdog ends when the working thread ends, or once it has given up. A worker
            // that is still blocked is a background thread and ends with the process.
            while (thread.IsAlive)
            {
                Thread.Sleep(250);
                var current = report?.Current;
                if (current is null) continue;
                var (step, elapsed) = current.Value;
                if (elapsed > TooSlow)
                {
                    // This is set before the report is abandoned and before TimedOut is told.
                    // Anything the working thread tells afterwards, including the Failed from its
                    // catch, is then dropped.
                    _timedOut = true;
                    // Attempt holds the writer's lock only around its writes, never around the
                    // driver call. That lets this thread take the lock while the call blocks. If
                    // the call returns later, its closing line is dropped because the writer is
                    // closed.
                    report!.Abandon($"the driver did not answer within {((int)TooSlow.TotalSeconds).ToString(CultureInfo.InvariantCulture)} seconds");
                    _tell(new() { Kind = RunEvent.Kinds.TimedOut, Text = step, Path = ReportPath });
                    return;
                }
                // Waiting is told once per step, not every 250 ms.
                if (elapsed > Slow && lastShown != step)
                {
                    lastShown = step;
                    _tell(new() { Kind = RunEvent.Kinds.Waiting, Text = step });
                }
            }
        })
        { IsBackground = true }.Start();
    }

    // The full report: the system and driver inventory, the registered filters, each filter that can
    // be opened, and an audit of what changed while the tool ran.
    private void WriteReport(ReportWriter report)
    {
        Step("Windows and installed drivers");
        // Each report starts with fresh facts, which the inventory fills in.
        _facts = new CardFacts();

        SystemInventory.WriteHeader(report, Version, WebPage);
        // Kept for the registry comparison in a later stream test.
        var devices = _devices = SystemInventory.FindDevices(_redaction);
        SystemInventory.WriteDevices(report, devices);
        SystemInventory.WriteSoftware(report);
        SystemInventory.WritePlugIns(report);
        SystemInventory.WriteCategories(report);

        var present = devices.Where(d => d.Present).ToList();
        // There are three outcomes: devices present, a driver with no present device, or nothing
        // at all.
        var found = present.Count > 0
                  ? string.Join(", ", present.Select(d => d.Description).Distinct())
                  : devices.Count > 0 ? "A Hauppauge driver is installed, but the card is not connected or switched on"
                  : "No Hauppauge card or driver was found on this computer";
        Step(present.Count > 0 ? $"Found: {found}" : found);

        var filters = SystemInventory.FindFilters(devices);
        report.Section("filters registered");
        if (filters.Count == 0) report.Line("none     : no device interface belongs to a Hauppauge device");
        foreach (var filter in filters)
            report.Line($"device {filter.Device.Number.ToString(CultureInfo.InvariantCulture)} : {GuidNames.Name(filter.Category) ?? GuidNames.Braced(filter.Category)} \"{filter.FriendlyName}\"{(filter.HasProxy ? "" : " (no DirectShow proxy)")} {filter.SymbolicLink}");

        var drivers = SystemInventory.DriverState(devices);
        var inventory = new DeviceInventory(report, _facts);
        _filters = DeviceInventory.Openable(filters);
        var crossbar = _filters.FirstOrDefault(f => DeviceInventory.IsCrossbar(f.Categories)).Filter;
        // Read before any filter is opened, so that the audit can compare the routing after every
        // filter has been opened.
        var before = crossbar != null && !_stop ? inventory.Routing(crossbar, "routing before") : null;

        for (var i = 0; i < _filters.Count && !_stop; i++)
        {
            Step($"Reading {_filters[i].Filter.FriendlyName}");
            inventory.Describe(_filters[i].Filter, _filters[i].Categories, i + 1);
        }

        if (_stop)
        {
            report.Abandon("closed by the user");
            _tell(new() { Kind = RunEvent.Kinds.Failed, Text = "Stopped.", Path = ReportPath });
            return;
        }

        Step("Checking that nothing was changed");

        // Read again now that every device has been opened, so that anything the tool changed is shown.
        report.Section("audit");
        var driversAfter = SystemInventory.DriverState(devices);
        // Entries found only before or only after. Except treats each list as a set, so repeated
        // entries count once. At most 40 are listed.
        var changed = drivers.Except(driversAfter).Concat(driversAfter.Except(drivers)).ToList();
        report.Line($"registry : the driver's values {(changed.Count == 0 ? "are unchanged" : "CHANGED while the tool ran:")}");
        foreach (var entry in changed.Take(40)) report.Line("  " + entry);

        if (crossbar != null)
        {
            var after = inventory.Routing(crossbar, "routing after");
            // If either read failed, the routing is reported as "could not be read" rather than
            // compared.
            report.Line($"routing  : {(before is null || after is null ? "could not be read" : (before.SequenceEqual(after) ? "unchanged" : "CHANGED from " + Join(before)) + ", outputs are on inputs " + Join(after))}");
        }

        report.End();
        _tell(new() { Kind = RunEvent.Kinds.Finished, Path = ReportPath, Text = present.Count > 0 ? "" : found });
    }

    // This run starts the card, so the driver state is read before and after it.
    private void WriteStreamTest(ReportWriter report, InputChoice? choice)
    {
        Step(choice == null ? "Starting the card" : $"Starting the card on {choice.Label}");

        var before = SystemInventory.DriverState(_devices);
        // The input choices and _filters come from the facts of a report already written by this
        // object. Before any report, _filters is empty and CanTestStream is false.
        var test = new StreamTest(report, choice, InputChoices.Count > 0);
        test.Run(_filters);
        var after = SystemInventory.DriverState(_devices);

        var changed = before.Except(after).Concat(after.Except(before)).ToList();
        report.Line($"registry : the driver's values {(changed.Count == 0 ? "are unchanged after the test" : "CHANGED during the test:")}");
        foreach (var entry in changed.Take(40)) report.Line("  " + entry);

        report.Line("");
        report.Line("END OF STREAM TEST");
        // This closes the file without the END OF REPORT line. This part ends with its own line
        // instead.
        report.Dispose();
        _tell(new() { Kind = RunEvent.Kinds.Finished, Path = ReportPath, Text = test.Outcome });
    }

    // Reads the card's chips and lists what they can do.
    private void WriteChipCheck(ReportWriter report)
    {
        Step("Reading the card's chips");
        var check = new ChipCheck(report, _facts);
        check.Run(_filters);
        report.Section("capabilities");
        foreach (var line in ChipReader.Capabilities(_facts)) report.Line(line);
        report.Line("");
        report.Line("END OF CHIP CHECK");
        report.Dispose();
        _tell(new() { Kind = RunEvent.Kinds.Finished, Path = ReportPath, Text = check.Outcome });
    }

    private ReportWriter Open()
    {
        // A later run in the same session appends to the report already written.
        if (ReportPath is not null && File.Exists(ReportPath))
            return new ReportWriter(new FileStream(ReportPath, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough), _redaction, _skip);

        var folder = Folder();

        // A step that an earlier attempt left unfinished is left out of this one. Only the newest
        // report in the folder is read.
        var skip = _skip = [];
        try
        {
            // The yyyyMMdd-HHmmss stamp in each name sorts by time, so the greatest name is the
            // newest report.
            if (Directory.GetFiles(folder, $"{FilePrefix}*.txt").OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault() is { } previous)
            {
                var lines = File.ReadAllLines(previous);
                if (ReportWriter.UnfinishedStep(lines) is { } name) skip.Add(name);
                // Skipped again on a further attempt rather than tried a third time.
                skip.AddRange(ReportWriter.SkippedSteps(lines));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }

        // CreateNew throws if a report with the same second's stamp exists. That exception ends
        // the run through the Failed path in Start.
        ReportPath = Path.Combine(folder, FilePrefix + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
        var report = new ReportWriter(new FileStream(ReportPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough), _redaction, skip);
        if (skip.Count > 0) _tell(new() { Kind = RunEvent.Kinds.Detail, Text = "An earlier run stopped part way, so that part is left out this time." });
        return report;
    }

    // Beside the tool when that folder can be written and is not a temporary one, otherwise on the
    // desktop.
    private static string Folder()
    {
        var beside = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        // The trailing backslash is trimmed so that the temp folder itself matches as well as the
        // folders under it.
        var temp = Path.GetTempPath().TrimEnd('\\');
        if (beside.Length > 0 && !beside.StartsWith(temp, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Writing a file is the test of whether the folder can be written.
                var test = Path.Combine(beside, $"{FilePrefix}write-test.tmp");
                File.WriteAllText(test, "");
                File.Delete(test);
                return beside;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    private void Step(string text) => _tell(new() { Kind = RunEvent.Kinds.Step, Text = text });

    private static string Join(List<int> values) => string.Join(" ", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
}

// The only place the report is written, so that redaction and the file itself cannot be skipped.
// Writes are locked because the watchdog writes from another thread while it gives up on a call that
// does not return.
//
// What is written is flushed as it is written, so that when a driver hangs and the watchdog ends the
// run, the step that did it is already in the file.
internal sealed class ReportWriter : IDisposable
{
    public const string EndLine = "END OF REPORT";
    /// <summary>
    /// Step names are read back from these markers by UnfinishedStep.
    /// </summary>
    private const string Begin = "> ";
    private const string Finish = "< ";

    private readonly Stream _stream;
    private readonly Redaction _redaction;
    private readonly HashSet<string> _skip;
    private readonly object _gate = new();
    private readonly Stopwatch _clock = new();

    private string? _step;
    private bool _closed;

    public ReportWriter(Stream stream, Redaction redaction, IEnumerable<string>? skip = null)
    {
        _stream = stream;
        _redaction = redaction;
        _skip = new(skip ?? [], StringComparer.Ordinal);
    }

    // The steps the tool does not try because an earlier attempt stopped on them.
    public IEnumerable<string> Skipped => _skip;

    // What the run is working on and for how long, for the watchdog.
    public (string Step, TimeSpan For)? Current
    {
        // The time is measured from the Restart in Attempt.
        get { lock (_gate) return _step is null ? null : (_step, _clock.Elapsed); }
    }

    public void Line(string text = "")
    {
        lock (_gate) Write(text);
    }

    public void Section(string title)
    {
        lock (_gate)
        {
            Write("");
            Write($"[{title}]");
        }
    }

    // Everything that talks to the driver goes through here, so that when a driver blocks and the run
    // is stopped, the report shows what it was doing at the time.
    //
    // A step that stopped the last attempt is recorded and left out this time, because `> ` and no
    // matching `< ` is what ending the process while it blocks leaves behind. Naming it in the new
    // report means a driver that hangs inside a call cannot hang the next run the same way.
    //
    // A call that throws still gets its closing line, with the error.
    public bool Attempt(string step, Action call)
    {
        string result;
        bool ok;
        lock (_gate)
        {
            // After End, Abandon or Dispose, no driver call is made.
            if (_closed) return false;
            if (_skip.Contains(step))
            {
                Write($"- {step}: skipped, an earlier run stopped here");
                return false;
            }
            _step = step;
            _clock.Restart();
            // Flushed to disk so that the opening line is already in the file if the call hangs.
            Write(Begin + step, hard: true);
        }

        // The lock is not held during the call, so the watchdog can abandon the report meanwhile.
        ok = false;
        try
        {
            call();
            ok = true;
            result = "ok";
        }
        catch (Exception error)
        {
            // HResult is formatted as eight hex digits, so -2147467259 becomes "0x80004005".
            result = "failed 0x" + error.HResult.ToString("X8", CultureInfo.InvariantCulture) + " " + OneLine(error.Message);
        }

        lock (_gate)
        {
            var elapsed = _clock.ElapsedMilliseconds;
            _step = null;
            Write($"{Finish}{step} {result}, {elapsed.ToString(CultureInfo.InvariantCulture)} ms");
        }
        return ok;
    }

    // Finishes the report with its end line; after an abandon nothing more is written.
    public void End()
    {
        lock (_gate)
        {
            Write("");
            Write(EndLine, hard: true);
            Close();
        }
    }

    // Writes that the run's thread is gone for good, as the last thing in the file.
    public void Abandon(string reason)
    {
        lock (_gate)
        {
            if (_closed) return;
            Write("");
            // Names the step that was still open when the report stopped.
            Write($"REPORT STOPPED: {reason}" + (_step is null ? "" : $" (during: {_step})"), hard: true);
            Close();
        }
    }

    // Closes the file without writing the end line.
    public void Dispose()
    {
        lock (_gate) Close();
    }

    // The step a report was still working on when it was cut off, or null when it finished.
    public static string? UnfinishedStep(IEnumerable<string> lines)
    {
        string? open = null;
        foreach (var line in lines)
        {
            // An end line closes any step left open. A file holding several appended parts is read
            // as a whole.
            if (line == EndLine) open = null;
            if (line.StartsWith(Begin, StringComparison.Ordinal)) open = line.Substring(Begin.Length);
            else if (open is not null && line.StartsWith(Finish + open + " ", StringComparison.Ordinal)) open = null;
        }
        return open;
    }

    // The steps an earlier attempt skipped, so that they are skipped again.
    public static IEnumerable<string> SkippedSteps(IEnumerable<string> lines)
    {
        foreach (var line in lines)
            if (line.StartsWith("- ", StringComparison.Ordinal) && line.EndsWith(": skipped, an earlier run stopped here", StringComparison.Ordinal))
                yield return line.Substring(2, line.Length - 2 - ": skipped, an earlier run stopped here".Length);
    }

    private void Write(string text, bool hard = false)
    {
        if (_closed) return;
        // Every line is redacted here, the only place the stream is written.
        var bytes = Encoding.UTF8.GetBytes(_redaction.Apply(text) + "\r\n");
        _stream.Write(bytes, 0, bytes.Length);
        // Hard writes go to disk. Others are flushed only as far as the operating system.
        if (hard && _stream is FileStream file) file.Flush(flushToDisk: true);
        else _stream.Flush();
    }

    private void Close()
    {
        if (_closed) return;
        _closed = true;
        // Clearing the step means the watchdog has nothing left to time.
        _step = null;
        try { _stream.Dispose(); }
        catch (IOException) { }
    }

    /// <summary>
    /// Keeps a message on a single line, so the closing line stays one line that UnfinishedStep can
    /// read.
    /// </summary>
    private static string OneLine(string message) => message.Replace("\r", " ").Replace("\n", " ").Trim();
}

// Asked once the report has been written, so that a mistake here costs nothing.
internal sealed class StreamQuestion : Form
{
    private readonly List<InputChoice> _choices;
    private readonly ComboBox _inputs = new();

    public StreamQuestion(List<InputChoice> choices, InputChoice? current)
    {
        _choices = choices;
        Text = "ZalnoTia Card Report";
        Font = SystemFonts.MessageBoxFont!;
        AutoScaleDimensions = new(96, 96);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new(500, 226);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;

        Controls.Add(new Label { Bounds = new(20, 16, 460, 40), Text = "The report is saved. For the stream test, which input is your source playing on? Without a picture the card sends no stream." });

        _inputs.Bounds = new(20, 64, 460, 24);
        _inputs.DropDownStyle = ComboBoxStyle.DropDownList;
        _inputs.Items.Add(current == null ? "Leave the card on the input it is on" : $"Leave the card on the input it is on ({current.Label})");
        foreach (var choice in choices) _inputs.Items.Add(choice.Label);
        _inputs.SelectedIndex = 0;
        Controls.Add(_inputs);

        Controls.Add(new Label { Bounds = new(20, 100, 460, 58), ForeColor = SystemColors.GrayText, Text = "The card is switched to that input for the test and switched back afterwards. Not sure which one? Run the tool once for each: the test says whether a stream came." });

        var start = new Button { Text = "&Start the card", Bounds = new(244, 176, 124, 30), DialogResult = DialogResult.OK };
        var skip = new Button { Text = "S&kip the test", Bounds = new(376, 176, 104, 30), DialogResult = DialogResult.Cancel };
        Controls.Add(start);
        Controls.Add(skip);
        AcceptButton = start;
        CancelButton = skip;
        ActiveControl = _inputs;
    }

    /// <summary>
    /// Item 0 is "leave the card as it is", so each choice sits one place after its index in
    /// _choices.
    /// </summary>
    public InputChoice? Chosen => _inputs.SelectedIndex > 0 ? _choices[_inputs.SelectedIndex - 1] : null;
}
