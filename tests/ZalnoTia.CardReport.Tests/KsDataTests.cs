/*
 * Builds kernel-streaming property data by hand, little-endian and at the offsets of the Windows
 * structures, and checks how KsData parses it into data ranges, mediums, connections and GUID
 * lists. It also checks how KsData describes a video range and the VIDEOINFOHEADER2, WAVEFORMATEX
 * and unknown format blocks.
 */
using System;
using System.Linq;
using Xunit;

namespace ZalnoTia.CardReport.Tests;

public class KsDataTests
{
    private static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid Yuy2 = new("32595559-0000-0010-8000-00AA00389B71");
    private static readonly Guid VideoInfo = new("05589F80-C356-11CE-BF01-00AA0055595A");
    private static readonly Guid VideoInfo2 = new("F72A76A0-EB0A-11D0-ACE4-0000C0CC16BA");
    private static readonly Guid WaveFormatEx = new("05589F81-C356-11CE-BF01-00AA0055595A");

    private static void Put(byte[] data, int at, long value, int size = 4)
    {
        // Writes the low size bytes of value, least significant first, as Windows lays out
        // integers.
        for (int i = 0; i < size; i++) data[at + i] = (byte)(value >> (8 * i));
    }

    private static void Put(byte[] data, int at, Guid value) => Array.Copy(value.ToByteArray(), 0, data, at, 16);

    // A KSMULTIPLE_ITEM header with its count.
    private static byte[] Multiple(int count, int length)
    {
        var data = new byte[8 + length];
        // The header's size counts the header itself, so it is the whole buffer: 8 plus the items.
        Put(data, 0, data.Length);
        Put(data, 4, count);
        return data;
    }

    [Fact]
    public void DataRangesArePaddedToEightBytesAndStopAtABadSize()
    {
        var data = Multiple(3, 72 + 64 + 64);
        Put(data, 8, 68);                  // four bytes of parameters, padded to 72
        Put(data, 8 + 8, 1234);
        Put(data, 8 + 16, Video);
        Put(data, 8 + 32, Yuy2);
        Put(data, 8 + 48, VideoInfo);
        data[8 + 64] = 0xAB;
        // The next range starts at 8 + 72 = 80 because the size 68 was padded to 72.
        Put(data, 80, 64);
        Put(data, 80 + 16, WaveFormatEx);
        Put(data, 144, 32);                // too small for a KSDATARANGE

        var ranges = KsData.DataRanges(data);

        // Two ranges although the count says three: the 32 at offset 144 is smaller than the 64
        // bytes of a KSDATARANGE, so parsing stops there.
        Assert.Equal(2, ranges.Count);
        Assert.Equal((Video, Yuy2, VideoInfo, 1234u), (ranges[0].Major, ranges[0].Sub, ranges[0].Specifier, ranges[0].SampleSize));
        // The first range's bytes past its 64-byte header, up to its size of 68, are its Extra.
        Assert.Equal(new byte[] { 0xAB, 0, 0, 0 }, ranges[0].Extra);
        Assert.Equal(WaveFormatEx, ranges[1].Major);
        Assert.Empty(ranges[1].Extra);
    }

    [Fact]
    public void MediumsConnectionsAndGuidsAreReadToTheirCount()
    {
        var mediums = Multiple(2, 24);     // the count says two, the data holds one
        Put(mediums, 8, GuidNames.StandardMediums);
        Put(mediums, 24, 7);
        Put(mediums, 28, 1);
        // One medium is read: the 24 bytes after the header hold one 24-byte KSIDENTIFIER, and the
        // count of two is not followed past the data.
        Assert.Equal("standard,7,1", KsData.Describe(KsData.Mediums(mediums).Single()));

        var connections = Multiple(1, 16);
        Put(connections, 8, KsData.FilterNode);
        Put(connections, 12, 2);
        Put(connections, 16, 3);
        Put(connections, 20, 0);
        var connection = KsData.Connections(connections).Single();
        Assert.Equal((KsData.FilterNode, 2u, 3u, 0u), (connection.FromNode, connection.FromPin, connection.ToNode, connection.ToPin));

        var guids = Multiple(1, 16);
        Put(guids, 8, Video);
        Assert.Equal(new[] { Video }, KsData.Guids(guids));
        // Four bytes are short of the 8-byte header, so no GUID is read.
        Assert.Empty(KsData.Guids(new byte[4]));
    }

    [Fact]
    public void VideoRangeDescribesItsCapsAndFormat()
    {
        var extra = new byte[232];
        Put(extra, 32, 0x1);               // standards
        Put(extra, 76, 320);               // smallest output
        Put(extra, 80, 240);
        Put(extra, 84, 720);               // largest output
        Put(extra, 88, 576);
        // Frame times are in 100 ns units: 333667 is 29.97 fps and 400000 is 25 fps, and the range
        // is described from the longest frame time to the shortest.
        Put(extra, 120, 333667, 8);        // shortest frame time
        Put(extra, 128, 400000, 8);        // longest frame time
        Put(extra, 144 + 32, 4000000);     // the VIDEOINFOHEADER: bit rate, frame time, bitmap
        Put(extra, 144 + 40, 333667, 8);
        Put(extra, 144 + 52, 720);
        // A negative height, a top-down bitmap, is described as 480.
        Put(extra, 144 + 56, -480);
        Put(extra, 144 + 62, 16, 2);
        // 0x32595559 read as the bytes 59 55 59 32 is the FourCC YUY2.
        Put(extra, 144 + 64, 0x32595559);
        var range = new KsData.DataRange { Major = Video, Sub = Yuy2, Specifier = VideoInfo, Extra = extra };

        Assert.EndsWith(" : 720x480 YUY2 16 bpp 29.97 fps 4000000 bit/s, standards 0x1, output 320x240 to 720x576, 25 fps to 29.97 fps",
            KsData.DescribeRange(range));
    }

    [Fact]
    public void FormatsAreDescribedByTheirType()
    {
        var info2 = new byte[112];
        Put(info2, 40, 400000, 8);
        Put(info2, 48, 0x5);               // interlace flags
        Put(info2, 56, 16);
        Put(info2, 60, 9);
        Put(info2, 76, 1920);
        Put(info2, 80, 1080);
        // The VIDEOINFOHEADER2 bitmap starts at 72, so width and height sit at 76 and 80;
        // compression 0 is described as RGB, and 16 over 9 as aspect 16:9.
        Assert.Equal("1920x1080 RGB 0 bpp 25 fps 0 bit/s interlaced(0x5) aspect 16:9", KsData.DescribeFormat(VideoInfo2, info2));

        var wave = new byte[18];
        Put(wave, 0, 1, 2);
        Put(wave, 2, 2, 2);
        Put(wave, 4, 48000);
        Put(wave, 8, 192000);
        Put(wave, 14, 16, 2);
        // 192000 bytes a second times 8 gives the 1536000 bit/s.
        Assert.Equal("tag 0x0001 2 ch 48000 Hz 16 bit, 1536000 bit/s", KsData.DescribeFormat(WaveFormatEx, wave));

        // 40 bytes are too few for a VIDEOINFOHEADER, so no description is made.
        Assert.Null(KsData.DescribeFormat(VideoInfo, new byte[40]));
        // A specifier DescribeFormat doesn't know falls back to the length and the bytes in hex.
        Assert.EndsWith(" : 3 bytes 01 02 03", KsData.DescribeMediaType(Video, Yuy2, Guid.NewGuid(), new byte[] { 1, 2, 3 }));
        Assert.Equal("01 02 ...", KsData.Hex(new byte[] { 1, 2, 3 }, 2));
        Assert.Equal("YUY2", KsData.FourCc(0x32595559));
        // A value whose bytes are not printable characters is given as eight hex digits.
        Assert.Equal("0x00000003", KsData.FourCc(3));
    }
}
