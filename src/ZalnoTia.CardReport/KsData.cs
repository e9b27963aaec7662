/*
 * Turns the raw buffers that kernel-streaming pin and topology property queries return into lists
 * of GUIDs, mediums, connections and data ranges, and renders media types and format blocks as
 * single text lines. Each list parser reads its item count through Count and then walks fixed-size
 * records from byte 8. A parser stops at that count or at the first record that would run past the
 * buffer. DescribeRange cuts a format block out of a range's trailing bytes and passes it to
 * DescribeMediaType, which tries DescribeFormat first and otherwise falls back to a bounded hex
 * dump.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalnoTia.CardReport
{
    // The answers to KSPROPERTY_PIN_DATARANGES and KSPROPERTY_PIN_MEDIUMS are
    // length-prefixed arrays of fixed structures: KSMULTIPLE_ITEM then
    // KSDATARANGE (each range padded to an 8-byte boundary) or KSPIN_MEDIUM.
    internal static class KsData
    {
        /// <summary>
        /// One 24-byte record: the set GUID, then the id and flags as little-endian 32-bit values.
        /// </summary>
        public struct Medium { public Guid Set; public uint Id; public uint Flags; }

        // Stands for the filter itself, not a node, in a topology connection.
        public const uint FilterNode = 0xFFFFFFFF;

        /// <summary>
        /// One 16-byte record of four 32-bit values; a node field equal to FilterNode means the pin
        /// belongs to the filter itself.
        /// </summary>
        public struct Connection
        {
            public uint FromNode;
            public uint FromPin;
            public uint ToNode;
            public uint ToPin;
        }

        /// <summary>
        /// Major, Sub and Specifier come from offsets 16, 32 and 48 of a 64-byte header, SampleSize
        /// from offset 8; the size at offset 0 decides how many bytes land in Extra.
        /// </summary>
        public struct DataRange
        {
            public Guid Major;
            public Guid Sub;
            public Guid Specifier;
            public uint SampleSize;
            public byte[] Extra;   // format parameters after KSDATAFORMAT
        }

        public static List<Guid> Guids(byte[] data)
        {
            var result = new List<Guid>();
            int count = Count(data);
            // With Count 3 and a 40-byte buffer, offsets 8 and 24 fit, but offset 40 would need 56
            // bytes, so only two GUIDs come back.
            for (int i = 0, offset = 8; i < count && offset + 16 <= data.Length;
                 i++, offset += 16)
                result.Add(GuidAt(data, offset));
            return result;
        }

        public static List<Medium> Mediums(byte[] data)
        {
            var result = new List<Medium>();
            int count = Count(data);
            for (int i = 0, offset = 8; i < count && offset + 24 <= data.Length;
                 i++, offset += 24)
                result.Add(new Medium {
                    Set = GuidAt(data, offset), Id = U32(data, offset + 16),
                    Flags = U32(data, offset + 20) });
            return result;
        }

        public static List<DataRange> DataRanges(byte[] data)
        {
            var result = new List<DataRange>();
            int count = Count(data);
            // Ranges vary in size, so offset moves inside the body rather than in the loop header.
            for (int i = 0, offset = 8; i < count && offset + 64 <= data.Length; i++)
            {
                int size = (int)U32(data, offset);
                // A size below the header or past the buffer leaves no way to find the next range,
                // so parsing ends rather than skipping it.
                if (size < 64 || offset + size > data.Length) break;
                var extra = new byte[size - 64];
                Array.Copy(data, offset + 64, extra, 0, extra.Length);
                result.Add(new DataRange {
                    SampleSize = U32(data, offset + 8),
                    Major = GuidAt(data, offset + 16),
                    Sub = GuidAt(data, offset + 32),
                    Specifier = GuidAt(data, offset + 48),
                    Extra = extra });
                // Moves to the next 8-byte boundary: a 100-byte range advances offset by 104.
                offset += (size + 7) & ~7;
            }
            return result;
        }

        public static List<Connection> Connections(byte[] data)
        {
            var result = new List<Connection>();
            int count = Count(data);
            for (int i = 0, offset = 8; i < count && offset + 16 <= data.Length;
                 i++, offset += 16)
                result.Add(new Connection {
                    FromNode = U32(data, offset), FromPin = U32(data, offset + 4),
                    ToNode = U32(data, offset + 8), ToPin = U32(data, offset + 12) });
            return result;
        }

        public static string Describe(Medium medium)
        {
            // Mediums from the standard set print as the word "standard"; any other set prints as
            // its braced GUID.
            string set = medium.Set == GuidNames.StandardMediums
                ? "standard" : GuidNames.Braced(medium.Set);
            return set + "," + medium.Id.ToString(CultureInfo.InvariantCulture)
                + "," + medium.Flags.ToString(CultureInfo.InvariantCulture);
        }

        public static string DescribeMediaType(Guid major, Guid sub,
                                               Guid formatType, byte[] format)
        {
            var text = new StringBuilder();
            text.Append("major ").Append(GuidNames.Describe(major))
                .Append(" sub ").Append(GuidNames.Describe(sub))
                .Append(" format ").Append(GuidNames.Describe(formatType));
            // DescribeFormat returns null for a null block or for an unknown or too-short one, so
            // known layouts print decoded and anything else prints as hex capped at 96 bytes.
            string described = DescribeFormat(formatType, format);
            if (described != null) text.Append(" : ").Append(described);
            else if (format != null && format.Length > 0)
                text.Append(" : ").Append(format.Length
                    .ToString(CultureInfo.InvariantCulture))
                    .Append(" bytes ").Append(Hex(format, 96));
            return text.ToString();
        }

        // A video range carries the stream config caps: the video standards,
        // the range of output sizes and the range of frame rates.
        public static string DescribeRange(DataRange range)
        {
            string format = GuidNames.Name(range.Specifier);
            // The 232-byte minimum is the 144 skipped bytes plus the 88 bytes DescribeFormat needs
            // to decode a FORMAT_VideoInfo block.
            if ((format == "FORMAT_VideoInfo" || format == "FORMAT_VideoInfo2"
                 || format == "FORMAT_MPEG2Video") && range.Extra.Length >= 232)
            {
                // Stream flags and KS_VIDEO_STREAM_CONFIG_CAPS come first; the
                // format block follows them.
                var extra = range.Extra;
                // Skips 16 bytes of stream flags and 128 bytes of config caps, so the remainder
                // starts at the format block itself.
                var header = new byte[extra.Length - 16 - 128];
                Array.Copy(extra, 16 + 128, header, 0, header.Length);
                return DescribeMediaType(range.Major, range.Sub,
                                         range.Specifier, header)
                    + ", standards 0x" + U32(extra, 32).ToString("X",
                        CultureInfo.InvariantCulture)
                    + ", output " + I(U32(extra, 76)) + "x" + I(U32(extra, 80))
                    + " to " + I(U32(extra, 84)) + "x" + I(U32(extra, 88))
                    + ", " + FrameTime(I64(extra, 128)) + " to "
                    + FrameTime(I64(extra, 120));
            }
            // An empty Extra becomes null, so the line carries only the three GUIDs.
            return DescribeMediaType(range.Major, range.Sub, range.Specifier,
                                     range.Extra.Length > 0 ? range.Extra : null);
        }

        // GUIDs, size, FOURCC and frame rate in one comparable line.
        public static string DescribeFormat(Guid formatType, byte[] format)
        {
            if (format == null) return null;
            string name = GuidNames.Name(formatType);

            // The bitmap header sits at byte 48 in this layout and at byte 72 in the three layouts
            // below, which also carry interlace flags at 48 and an aspect ratio at 56 and 60.
            if (name == "FORMAT_VideoInfo" && format.Length >= 88)
                return Video(format, 48, null);

            if ((name == "FORMAT_VideoInfo2" || name == "FORMAT_MPEG2Video"
                 || name == "KSDATAFORMAT_SPECIFIER_H264_VIDEO") && format.Length >= 112)
                return Video(format, 72, U32(format, 48))
                    + " aspect " + I(U32(format, 56)) + ":" + I(U32(format, 60));

            // The rate is average bytes per second times 8: a block averaging 192000 bytes per
            // second prints 1536000 bit/s.
            if (name == "FORMAT_WaveFormatEx" && format.Length >= 16)
                return "tag 0x" + U16(format, 0).ToString("X4",
                        CultureInfo.InvariantCulture)
                    + " " + I(U16(format, 2)) + " ch " + I(U32(format, 4)) + " Hz "
                    + I(U16(format, 14)) + " bit, " + I(U32(format, 8) * 8) + " bit/s";

            if (name == "FORMAT_VBI" && format.Length >= 44)
                return "lines " + I(U32(format, 0)) + "-" + I(U32(format, 4))
                    + " sampling " + I(U32(format, 8)) + " Hz standard 0x"
                    + U32(format, 28).ToString("X", CultureInfo.InvariantCulture)
                    + " samples/line " + I(U32(format, 32));

            if (name == "FORMAT_AnalogVideo" && format.Length >= 48)
                return I(U32(format, 32)) + "x" + I(U32(format, 36))
                    + " " + FrameTime(I64(format, 40));

            return null;
        }

        /// <summary>
        /// With the default limit every byte is printed; with a limit, " ..." marks that bytes were
        /// left out.
        /// </summary>
        public static string Hex(byte[] data, int limit = int.MaxValue)
        {
            var text = new StringBuilder();
            for (int i = 0; i < data.Length && i < limit; i++)
            {
                if (i > 0) text.Append(' ');
                text.Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            if (data.Length > limit) text.Append(" ...");
            return text.ToString();
        }

        /// <summary>
        /// Reads the lowest byte first, so 0x3231564E prints as "NV12"; a single byte outside
        /// printable ASCII makes the whole value print as hex.
        /// </summary>
        public static string FourCc(uint value)
        {
            var text = new StringBuilder(4);
            for (int i = 0; i < 4; i++)
            {
                char c = (char)((value >> (8 * i)) & 0xFF);
                if (c < 0x20 || c > 0x7E)
                    return "0x" + value.ToString("X8", CultureInfo.InvariantCulture);
                text.Append(c);
            }
            return text.ToString();
        }

        // KS_VIDEOINFOHEADER, KS_VIDEOINFOHEADER2 and KS_MPEG2VIDEOINFO share
        // the rectangles, bit rate and frame time; only the bitmap header
        // sits at a different offset.
        private static string Video(byte[] format, int header, uint? interlace)
        {
            uint width = U32(format, header + 4);
            // Read as signed so that a negative height prints as its magnitude.
            int height = (int)U32(format, header + 8);
            uint fourCc = U32(format, header + 16);
            string text = I(width) + "x" + Math.Abs(height).ToString(
                    CultureInfo.InvariantCulture)
                + " " + (fourCc == 0 ? "RGB" : FourCc(fourCc)) + " "
                + I(U16(format, header + 14)) + " bpp "
                + FrameTime(I64(format, 40)) + " "
                + I(U32(format, 32)) + " bit/s";
            // Only bit 0 of the flags decides interlaced; when it is set, the full flags value is
            // shown in hex.
            if (interlace != null)
                text += (interlace.Value & 1) == 0 ? " progressive"
                    : " interlaced(0x" + interlace.Value.ToString("X",
                        CultureInfo.InvariantCulture) + ")";
            return text;
        }

        /// <summary>
        /// Times are in 100 ns units: 333667 gives 10000000 / 333667, printed as 29.97 fps. Zero or
        /// negative times avoid the division.
        /// </summary>
        private static string FrameTime(long hundredNanoseconds)
        {
            return hundredNanoseconds <= 0 ? "no frame time"
                : (10000000.0 / hundredNanoseconds).ToString("0.###",
                    CultureInfo.InvariantCulture) + " fps";
        }

        private static int Count(byte[] data)
        {
            // Bytes 4 to 7 of the 8-byte header hold the count; a buffer shorter than the header
            // yields 0, and the count is capped at 4096.
            return data.Length < 8 ? 0 : (int)Math.Min(U32(data, 4), 4096);
        }

        private static string I(uint value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static uint U16(byte[] data, int at)
        {
            // All readers are little-endian and index the array directly, so callers keep offsets
            // inside the buffer.
            return (uint)(data[at] | (data[at + 1] << 8));
        }

        public static uint U32(byte[] data, int at)
        {
            return (uint)(data[at] | (data[at + 1] << 8) | (data[at + 2] << 16)
                          | (data[at + 3] << 24));
        }

        private static long I64(byte[] data, int at)
        {
            // The low half stays unsigned when widened to long, so it does not sign-extend into
            // the high half.
            return U32(data, at) | ((long)U32(data, at + 4) << 32);
        }

        public static Guid GuidAt(byte[] data, int at)
        {
            var raw = new byte[16];
            Array.Copy(data, at, raw, 0, 16);
            // Guid(byte[]) reads the first three fields little-endian, which matches the GUID
            // layout in these buffers.
            return new Guid(raw);
        }
    }
}
