/*
 * Drives ChipReader against a fake I2C bus that answers only the reads a test has set up and
 * records every read it is asked. The tests check the lines the reader writes, the facts it fills
 * in and what the static Capabilities makes of those facts. They cover a full ADV7842 with its
 * maps, maps at addresses that must not be read, another chip's ID, a decoder that never answers,
 * and maps that are not given.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ZalnoTia.CardReport.Tests;

public class ChipReaderTests
{
    // A card's I2C bus: what each chip answers at each register, and every read asked of it.
    private sealed class Bus : IChipPort
    {
        /// <summary>
        /// Keyed by address and register; a read of any pair not set here answers null, as a chip
        /// that did not answer.
        /// </summary>
        public readonly Dictionary<(byte, byte), byte[]> Answers = new();
        public readonly List<(byte Address, byte Register)> Asked = new();

        public byte[] Read(byte address, byte register, int count)
        {
            Asked.Add((address, register));
            // Take(count) trims a longer answer to the length asked; a shorter one is returned as
            // it is.
            return Answers.TryGetValue((address, register), out var bytes) ? bytes.Take(count).ToArray() : null;
        }
    }

    private static (ChipReader Reader, List<string> Lines, CardFacts Facts) Reader(Bus bus)
    {
        var lines = new List<string>();
        var facts = new CardFacts();
        // lines.Add is the reader's line sink, so the test sees each report line in the order it
        // was written.
        return (new ChipReader(bus, lines.Add, facts), lines, facts);
    }

    /// <summary>
    /// Builds the 14 bytes read from 0xF1 to 0xFE: index i holds register 0xF1 + i, and each
    /// register not set stays 0, which the reader takes as no address.
    /// </summary>
    private static byte[] Maps(byte sdp, byte second, byte hdmi, byte vdp)
    {
        var maps = new byte[14];
        maps[0] = sdp;      // 0xF1
        maps[1] = second;   // 0xF2
        maps[4] = 0x7C;     // 0xF5, InfoFrame
        maps[10] = hdmi;    // 0xFB
        maps[13] = vdp;     // 0xFE
        return maps;
    }

    [Fact]
    public void Adv7842WithItsMapsSdpHdmiAndCs8416()
    {
        var bus = new Bus();
        // The ID at 0x40, register 0xEA, must read 20 12 for the reader to go on to the maps.
        bus.Answers[(0x40, 0xEA)] = new byte[] { 0x20, 0x12 };
        // Map registers hold the address with the low bit set; 0x21 takes 0x20 from the CS8416 search.
        bus.Answers[(0x40, 0xF1)] = Maps(0x91, 0x21, 0x68, 0x48);
        bus.Answers[(0x40, 0x0C)] = new byte[] { 0x02 };
        bus.Answers[(0x90, 0x5A)] = new byte[] { 0x01 };
        bus.Answers[(0x90, 0x52)] = new byte[] { 0x0C };
        bus.Answers[(0x90, 0x01)] = new byte[] { 0x80 };
        bus.Answers[(0x90, 0x4C)] = new byte[] { 10, 20, 30 };
        bus.Answers[(0x40, 0x65)] = new byte[] { 0x08 };
        bus.Answers[(0x40, 0x6A)] = new byte[] { 0x01 };
        bus.Answers[(0x68, 0x04)] = new byte[] { 0xA0 };
        bus.Answers[(0x68, 0x18)] = new byte[] { 0x01 };
        bus.Answers[(0x68, 0x36)] = new byte[] { 1, 2, 3, 4, 5 };
        bus.Answers[(0x22, 0x7F)] = new byte[] { 0x2B };
        var (reader, lines, facts) = Reader(bus);

        reader.Run();

        Assert.Equal("20 12", facts.ChipId);
        // The addresses are the map values with the low bit cleared: 0x91 gives the SDP 0x90,
        // while 0x48 and 0x68 stay as they are.
        Assert.Equal(new int?[] { 0x90, 0x48, 0x68, 0x22 }, new[] { facts.SdpAddress, facts.VdpAddress, facts.HdmiAddress, facts.OpticalAddress });
        Assert.True(facts.VdpPoweredDown);
        Assert.Contains("maps     : SDP 0x90, VDP 0x48, HDMI 0x68, InfoFrame 0x7C", lines);
        Assert.Contains("sdp      : 0x5A = 01, an analogue picture is detected", lines);
        Assert.Contains("sdp      : 0x52 = 0C, standard 12, 625 lines", lines);
        Assert.Contains("sdp      : 0x01 = 80, pedestal bits none set", lines);
        Assert.Contains("sdp      : 0x4C-0x4E = 0A 14 1E, black lines a field: top 10, bottom 20, bottom with subtitles 30", lines);
        Assert.Contains("hdmi     : IO 0x65 = 08, 0x6A = 01, TMDS clock present, HDMI mode yes", lines);
        Assert.Contains("hdmi     : map 0x04 = A0, 0x18 = 01, channel status 0x36-0x3A = 01 02 03 04 05", lines);
        Assert.Contains("optical  : CS8416 at 0x22, ID 0x7F = 2B", lines);
        Assert.DoesNotContain(bus.Asked, a => a.Address == 0x20);
        Assert.StartsWith("The card's video chip is an ADV7842", reader.Outcome);

        // Capabilities works from the facts alone, one line for each capability with the address
        // and state the run found.
        Assert.Equal(new[]
        {
            "  possible : closed captions, VITC, widescreen signalling - VBI processor at 0x48, powered down",
            "  possible : letterbox detection, black level, line standard - SDP at 0x90",
            "  possible : HDMI audio format - HDMI receiver at 0x68",
            "  possible : optical audio format, disc subcode - CS8416 at 0x22",
        }, ChipReader.Capabilities(facts));
    }

    [Fact]
    public void MapsAtUnusableAddressesAreNeverAsked()
    {
        var bus = new Bus();
        bus.Answers[(0x40, 0xEA)] = new byte[] { 0x20, 0x12 };
        // The SDP at 0x06 and the HDMI receiver at the IO map's own address.
        bus.Answers[(0x40, 0xF1)] = Maps(0x07, 0x00, 0x41, 0x00);
        var (reader, lines, facts) = Reader(bus);

        reader.Run();

        // 0x07 and 0x41 clear to 0x06 and 0x40; neither is to be read, and the IO map at 0x40 is
        // not read at the HDMI register 0x04 either.
        Assert.All(bus.Asked, a => Assert.True(ChipReader.IsUsable(a.Address)));
        Assert.DoesNotContain((0x40, 0x04), bus.Asked.Select(a => ((int)a.Address, (int)a.Register)));
        Assert.Null(facts.SdpAnswers);
        Assert.Null(facts.HdmiAnswers);
        // No answer is set anywhere from 0x20 to 0x2E, so the optical search finds nothing.
        Assert.Contains("optical  : no CS8416 answered at 0x20-0x2E", lines);
        Assert.Equal(new[]
        {
            "  no       : closed captions, VITC, widescreen signalling - VBI processor has no address",
            "  no       : letterbox detection, black level, line standard - SDP did not answer",
            "  no       : HDMI audio format - HDMI receiver did not answer",
            "  no       : optical audio format, disc subcode - no CS8416 found",
        }, ChipReader.Capabilities(facts));
    }

    [Fact]
    public void AnotherChipIsNotAskedFurther()
    {
        var bus = new Bus();
        bus.Answers[(0x40, 0xEA)] = new byte[] { 0x12, 0x34 };
        var (reader, lines, facts) = Reader(bus);

        reader.Run();

        // The ID read is the only read: a chip that is not an ADV7842 is not asked for its maps.
        Assert.Single(bus.Asked);
        Assert.Equal("decoder  : ID 12 34, not an ADV7842 (20 12) - nothing more asked", lines.Single());
        Assert.Contains("its ID is 12 34", reader.Outcome);
        Assert.StartsWith("  no       : closed captions", ChipReader.Capabilities(facts).First());
        Assert.EndsWith("(ID 12 34)", ChipReader.Capabilities(facts).First());
    }

    [Fact]
    public void NoAnswerEndsTheCheck()
    {
        var bus = new Bus();
        var (reader, lines, facts) = Reader(bus);

        reader.Run();

        // With nothing answering, the decoder line is the only line, and Capabilities gives a
        // single unknown line in place of the four.
        Assert.Equal(new[] { "decoder  : nothing answered at 0x40" }, lines);
        Assert.Null(facts.ChipId);
        Assert.Equal(new[] { "  unknown  : the video decoder did not answer" }, ChipReader.Capabilities(facts));
    }

    [Fact]
    public void MapsThatDoNotAnswerEndTheCheck()
    {
        var bus = new Bus();
        bus.Answers[(0x40, 0xEA)] = new byte[] { 0x20, 0x12 };
        var (reader, lines, _) = Reader(bus);

        reader.Run();

        Assert.Equal("maps     : the decoder did not say where its register maps are", lines.Last());
        // Just the ID read and the map read; nothing is asked once the maps fail.
        Assert.Equal(2, bus.Asked.Count);
    }
}
