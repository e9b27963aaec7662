/*
 * Runs the card-report jobs through ReportRun and watches the events it passes to its callback.
 * The static constructor runs once and prepares the stub registry that every test reads. The
 * instance constructor runs before each test and clears old reports. Each test builds a Watched,
 * starts a job and blocks until an ending event, then checks the report file at Run.ReportPath.
 * The stream test and chip check start on the same ReportRun after a report, and their sections
 * are read from that same file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace ZalnoTia.CardReport.Tests;

// The jobs, through ReportRun as the window joins it, on the stand-in PC of stubs/: Mono's
// registry pointed at a copy of stubs/registry, and the cfgmgr32 stand-in built beside the tool.
public class ReportRunTests
{
    /// <summary>
    /// The card's PCI device instance key, and the parent of the Device Parameters key written
    /// below.
    /// </summary>
    private const string Card = @"SYSTEM\CurrentControlSet\Enum\PCI\VEN_14F1&DEV_8880&SUBSYS_C1080070&REV_04\4&1A2B3C4D&0&00E0";

    static ReportRunTests()
    {
        // Climbs from the test assembly's folder until a folder holding stubs/registry is found.
        var stubs = Path.GetDirectoryName(typeof(ReportRunTests).Assembly.Location);
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "registry"))) stubs = Path.GetDirectoryName(stubs);
        // A new GUID-named folder per run, so SetValue below changes only this copy and never the
        // files under stubs.
        var store = Path.Combine(Path.GetTempPath(), "ZalnoTia-registry-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(Path.Combine(stubs, "stubs", "registry"), "values.xml", SearchOption.AllDirectories))
        {
            // Keeps each values.xml at its path relative to stubs/registry, so the key layout is
            // the same under the copy; "/stubs/registry" is only used for its length.
            var copy = store + file.Substring(stubs.Length + "/stubs/registry".Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        // Set before the first Registry use below, so LocalMachine opens inside the copy.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", store);

        // A value that names the user's profile, to be redacted.
        using var parameters = Registry.LocalMachine.OpenSubKey(Card + @"\Device Parameters", true);
        parameters.SetValue("RecordingFolder", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos"));
        // Reports go beside the tool, or on the desktop where the tool sits in a temporary folder.
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
    }

    /// <summary>
    /// Deletes reports from both places a report can be written, so each run starts with none; the
    /// cut-off test depends on this to leave only the report it writes itself.
    /// </summary>
    public ReportRunTests()
    {
        foreach (var folder in new[] { Path.GetDirectoryName(typeof(ReportRun).Assembly.Location), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) })
            foreach (var report in Directory.GetFiles(folder, "ZalnoTia-CardReport-*.txt"))
                File.Delete(report);
    }

    /// <summary>
    /// Queues a run's events so the test thread can block until the run ends.
    /// </summary>
    private sealed class Watched
    {
        public readonly BlockingCollection<RunEvent> Events = new();
        public readonly List<RunEvent> Seen = new();
        public readonly ReportRun Run;
        /// <summary>
        /// Runs before the event is queued, so a test can act on the run at its very first event.
        /// </summary>
        public Action<RunEvent, ReportRun> OnEvent = (e, run) => { };

        /// <summary>
        /// The lambda reads Run only when an event arrives, after the field has been assigned.
        /// </summary>
        public Watched() => Run = new ReportRun(e => { OnEvent(e, Run); Events.Add(e); });

        // Waits for the run's last event and gives it with the report's text.
        public (RunEvent Last, string Text) Wait(Action start)
        {
            start();
            // The 60 seconds apply to each event, not to the whole run; Seen keeps every event
            // taken, across waits on the same Watched.
            while (Events.TryTake(out var e, TimeSpan.FromSeconds(60)))
            {
                Seen.Add(e);
                // Only these three kinds end a wait; every other event is stored and the loop
                // keeps waiting.
                if (e.Kind is RunEvent.Kinds.Finished or RunEvent.Kinds.Failed or RunEvent.Kinds.TimedOut)
                    return (e, File.ReadAllText(Run.ReportPath));
            }
            throw new TimeoutException("the run did not end");
        }
    }

    [Fact]
    public void ReportListsTheCardsDevicesAndFiltersAndEnds()
    {
        var watched = new Watched();
        var (last, text) = watched.Wait(watched.Run.StartReport);

        Assert.Equal(RunEvent.Kinds.Finished, last.Kind);
        Assert.Equal(watched.Run.ReportPath, last.Path);
        // The report uses CRLF line ends, and its last line ends with one, which leaves an empty
        // last entry after the split.
        var lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
        // Instance ids are lowercased and their last part is replaced with an <instance- marker.
        Assert.StartsWith(@"device 1 : pci\ven_14f1&dev_8880&subsys_c1080070&rev_04\<instance-", lines.Single(l => l.StartsWith("device 1 : pci")));
        Assert.Contains("  state   : present, started, no problem, status 0x0180200A", lines);
        Assert.Contains(@"  parent  : PCI\VEN_8086&DEV_A110&SUBSYS_00000000&REV_F1\3&11583659&0&E0 : Intel(R) 100 Series Chipset PCI Express Port #1 - A110", lines);
        Assert.Contains(@"  reg     : service\ImagePath = \SystemRoot\System32\drivers\hcw88bda.sys", lines);
        Assert.Contains(@"  reg     : device\RecordingFolder = <profile>" + Path.DirectorySeparatorChar + "Videos", lines);
        Assert.StartsWith(@"device 2 : usb\vid_2040&pid_c043\<instance-", lines.Single(l => l.StartsWith("device 2 :")));
        Assert.DoesNotContain(lines, l => l.StartsWith("device 3"));
        // This number is in the stub data and must not reach the report.
        Assert.DoesNotContain("4031234567", text);
        Assert.DoesNotContain(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), text);
        Assert.Contains(lines, l => l.StartsWith("device 1 : KSCATEGORY_TVAUDIO \"Hauppauge WinTV 885 TvAudio\" (no DirectShow proxy)"));
        Assert.Contains("> filter 3 \"Hauppauge WinTV 885 Video Capture\": open", lines);
        Assert.Contains(lines, l => l.StartsWith("< filter 3 \"Hauppauge WinTV 885 Video Capture\": open failed"));
        Assert.Contains("classes  : KSCATEGORY_CAPTURE, KSCATEGORY_VIDEO", lines);
        Assert.Contains("registry : the driver's values are unchanged", lines);
        Assert.Equal(new[] { "", "END OF REPORT", "" }, lines.Skip(lines.Length - 3));
        Assert.True(watched.Run.CanTestStream);
    }

    [Fact]
    public void StreamTestAfterTheReportSaysWhyItDidNotRun()
    {
        var watched = new Watched();
        watched.Wait(watched.Run.StartReport);
        var (last, text) = watched.Wait(() => watched.Run.StartStreamTest(null));

        Assert.Equal(RunEvent.Kinds.Finished, last.Kind);
        Assert.Equal("The stream test could not run: DirectShow's filter graph could not be created. The report says so.", last.Text);
        var test = text.Substring(text.IndexOf("[stream test]", StringComparison.Ordinal));
        Assert.Contains("source   : \"Hauppauge WinTV 885 TS Encoder\"", test);
        Assert.Contains("result   : not run - DirectShow's filter graph could not be created", test);
        Assert.EndsWith("END OF STREAM TEST\r\n", test);
    }

    [Fact]
    public void ChipCheckAfterTheReportSaysWhyItDidNotRunAndListsCapabilities()
    {
        var watched = new Watched();
        watched.Wait(watched.Run.StartReport);
        var (last, text) = watched.Wait(watched.Run.StartChipCheck);

        Assert.Equal("This card's driver has no way to ask its chips, so there is nothing to check.", last.Text);
        var check = text.Substring(text.IndexOf("[chip check]", StringComparison.Ordinal));
        Assert.Contains("result   : not run - no filter has the driver's I2C diagnostic set", check);
        Assert.Contains("[capabilities]\r\n  unknown  : the video decoder did not answer", check);
        Assert.EndsWith("END OF CHIP CHECK\r\n", check);
    }

    [Fact]
    public void StoppedReportEndsClosedByTheUser()
    {
        // Stop is called at every event, so the run is stopped at its first one.
        var watched = new Watched { OnEvent = (e, run) => run.Stop() };
        var (last, text) = watched.Wait(watched.Run.StartReport);

        Assert.Equal(RunEvent.Kinds.Failed, last.Kind);
        Assert.EndsWith("REPORT STOPPED: closed by the user\r\n", text);
        Assert.DoesNotContain("END OF REPORT", text);
    }

    [Fact]
    public void RunAfterOneCutOffInsideAStepSkipsThatStep()
    {
        var first = new Watched();
        var (_, text) = first.Wait(first.Run.StartReport);
        // What ending the process inside the open of filter 2 leaves behind.
        const string step = "filter 2 \"Hauppauge WinTV 885 TS Encoder\": open";
        File.Delete(first.Run.ReportPath);
        // The report is cut right after the step's "> " line and saved under a fixed old
        // timestamp, as if the process had died inside that open.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(first.Run.ReportPath), "ZalnoTia-CardReport-20000101-000000.txt"),
            text.Substring(0, text.IndexOf("> " + step, StringComparison.Ordinal)) + "> " + step + "\r\n");

        var second = new Watched();
        var (last, again) = second.Wait(second.Run.StartReport);

        Assert.Equal(RunEvent.Kinds.Finished, last.Kind);
        // Finding the leftover is reported as a Detail event, and the second run then skips only
        // that step.
        Assert.Contains(second.Seen, e => e.Kind == RunEvent.Kinds.Detail);
        Assert.Contains("- " + step + ": skipped, an earlier run stopped here\r\n", again);
        Assert.DoesNotContain("> " + step, again);
        Assert.Contains("> filter 3 \"Hauppauge WinTV 885 Video Capture\": open", again);
    }
}
