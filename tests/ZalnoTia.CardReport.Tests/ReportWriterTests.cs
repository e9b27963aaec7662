using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ZalnoTia.CardReport.Tests;

public class ReportWriterTests
{
    /// <summary>
    /// Blank lines are dropped, so the indices below count only lines with text.
    /// </summary>
    private static string[] Lines(MemoryStream stream) =>
        Encoding.UTF8.GetString(stream.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void AttemptJournalsEachCallAndItsResult()
    {
        var stream = new MemoryStream();
        var report = new ReportWriter(stream, new Redaction("", "", ""));
        (string, TimeSpan)? during = null;

        // Current holds the running step with its elapsed time, and is null outside an Attempt.
        Assert.True(report.Attempt("read", () => during = report.Current));
        Assert.False(report.Attempt("fail", () => throw new InvalidOperationException("no\r\nanswer")));
        Assert.Null(report.Current);
        report.End();

        var lines = Lines(stream);
        Assert.Equal("read", during.Value.Item1);
        Assert.Equal("> read", lines[0]);
        Assert.Matches("^< read ok, [0-9]+ ms$", lines[1]);
        // 0x80131509 is the HResult of InvalidOperationException. The message's CR and LF become
        // spaces, so "no\r\nanswer" stays on one line as "no  answer".
        Assert.Matches("^< fail failed 0x80131509 no  answer, [0-9]+ ms$", lines[3]);
        Assert.Equal(ReportWriter.EndLine, lines.Last());
        Assert.Null(ReportWriter.UnfinishedStep(lines));
    }

    [Fact]
    public void StepsThatStoppedAnEarlierRunAreSkippedAgain()
    {
        var stream = new MemoryStream();
        // Steps named here are never called. Attempt writes a "- name: skipped" line for each and
        // returns false.
        var report = new ReportWriter(stream, new Redaction("", "", ""), new[] { "hang" });
        var called = false;

        Assert.False(report.Attempt("hang", () => called = true));
        // The watchdog gives up on a call that does not return.
        report.Attempt("open", () => report.Abandon("the driver did not answer within 30 seconds"));
        // After Abandon, Attempt calls nothing and Line writes nothing.
        Assert.False(report.Attempt("after", () => called = true));
        report.Line("after");

        var lines = Lines(stream);
        Assert.False(called);
        Assert.Equal(new[]
        {
            "- hang: skipped, an earlier run stopped here",
            "> open",
            "REPORT STOPPED: the driver did not answer within 30 seconds (during: open)",
        }, lines);
        // The unfinished step is the last one opened with ">" and never answered with "<".
        Assert.Equal("open", ReportWriter.UnfinishedStep(lines));
        // A stream test or chip check appended after the report's end can be cut off the same way.
        Assert.Equal("open", ReportWriter.UnfinishedStep(new[] { ReportWriter.EndLine, "", "[stream test]" }.Concat(lines)));
        // Reading the skipped lines back lets a further run skip the same steps again.
        Assert.Equal(new[] { "hang" }, ReportWriter.SkippedSteps(lines));
    }

    [Fact]
    public void RedactionReplacesNamesAsWholeWordsInAnyCase()
    {
        var redaction = new Redaction("john", "PC-7", @"C:\Users\john");

        // Tokens are numbered in the order first met, and a repeated value gets its earlier
        // number.
        Assert.Equal("<instance-1>", redaction.Token("4031234567"));
        Assert.Equal("<instance-2>", redaction.Token("4&1A2B&0&00E0"));
        Assert.Equal("<instance-1>", redaction.Token("4031234567"));
        Assert.Equal(@"<profile>\Videos <user> <computer> <computer> johnny usb\vid_2040\<instance-1> #<instance-2>#",
            redaction.Apply(@"c:\users\JOHN\Videos john PC-7 pc-7 johnny usb\vid_2040\4031234567 #4&1a2b&0&00e0#"));

        var report = new MemoryStream();
        // Line applies the redaction before writing.
        new ReportWriter(report, redaction).Line("user john");
        Assert.Equal("user <user>", Lines(report).Single());
    }
}
