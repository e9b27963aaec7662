/*
 * Reads the video decoder's registers through an IChipPort, records what answered into CardFacts
 * and passes each report line to the callback. Run reads the two ID bytes at the IO map first and
 * stops unless they match Adv7842Id. It then reads the map addresses, the power bit, the SDP, the
 * HDMI side and the optical probe, in that order. Outcome starts as "did not finish" and is
 * replaced at each return of Run. Capabilities later turns the facts Run filled in into report
 * lines, so it says only what that run found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalnoTia.CardReport
{
    /// <summary>
    /// Reads the video decoder's own registers, the one way to find out what its
    /// features are worth before trying any of them: captions, VITC, widescreen
    /// signalling, letterbox detection, black level and HDMI audio format are all
    /// registers of the decoder.
    ///
    /// Every value printed below came back from the card's own chips; a read that
    /// was refused is reported as "no answer", never as data.
    /// </summary>
    sealed class ChipReader
    {
        /// <summary>The ID register's value on an ADV7842.</summary>
        public const string Adv7842Id = "20 12";

        /// <summary>The address of the decoder's IO map.</summary>
        public const byte IoMap = 0x40;
        private const byte ChipIdRegister = 0xEA;
        /// <summary>
        /// The IO map's registers 0xF1-0xFE, read in a single access, hold the
        /// addresses of the decoder's other maps.
        /// </summary>
        private const byte FirstMapRegister = 0xF1;
        /// <summary>
        /// From 0xF1 to 0xFE is 14 bytes, which fits under the 16-byte limit that the Port in
        /// ChipCheck enforces for one read.
        /// </summary>
        private const byte LastMapRegister = 0xFE;
        /// <summary>
        /// Each map register's index into the 14-byte block is its offset from 0xF1: SDP is at 0,
        /// InfoFrame at 4, HDMI at 10 and VDP at 13.
        /// </summary>
        private const byte SdpMapRegister = 0xF1;
        private const byte InfoFrameMapRegister = 0xF5;
        private const byte HdmiMapRegister = 0xFB;
        private const byte VdpMapRegister = 0xFE;

        /// <summary>The IO register with the VBI processor's power-down bit.</summary>
        private const byte PowerRegister = 0x0C;
        /// <summary>
        /// Run treats this bit as set when the VBI processor is powered down.
        /// </summary>
        private const byte VdpPowerDown = 0x02;

        /// <summary>The IO register with the HDMI mode flag.</summary>
        private const byte HdmiFlagsRegister = 0x65;
        /// <summary>The IO register with the TMDS clock detect bits.</summary>
        private const byte TmdsRegister = 0x6A;

        /// <summary>
        /// These offsets are read at the SDP map address that the decoder reported, not at the IO
        /// map.
        /// </summary>
        private const byte SdpPedestalRegister = 0x01;
        private const byte SdpLetterboxRegister = 0x4C;
        private const byte SdpStandardRegister = 0x52;
        private const byte SdpStatusRegister = 0x5A;

        private const byte HdmiPllRegister = 0x04;
        private const byte HdmiPacketRegister = 0x18;
        private const byte HdmiChannelStatusRegister = 0x36;

        /// <summary>
        /// The CS8416 digital audio receiver: its ID register, and the ID it
        /// carries in the upper four bits.
        /// </summary>
        private const byte OpticalIdRegister = 0x7F;
        /// <summary>
        /// Only the upper four bits are compared: 0x23 &amp; 0xF0 = 0x20 matches, while 0x31 does
        /// not.
        /// </summary>
        private const byte OpticalIdMask = 0xF0;
        private const byte OpticalId = 0x20;
        private const byte OpticalControl4Register = 0x04;
        private const byte OpticalStatusRegister = 0x0A;
        private const byte OpticalBlockRegister = 0x18;
        /// <summary>
        /// Fifteen bytes, registers 0x18 through 0x26, which stays under the port's 16-byte limit.
        /// </summary>
        private const int OpticalBlockLength = 0x0F;

        /// <summary>The addresses a CS8416 is looked for at.</summary>
        public static readonly byte[] OpticalAddresses =
        {
            0x20, 0x22, 0x24, 0x26, 0x28, 0x2A, 0x2C, 0x2E
        };

        /// <summary>
        /// A null from any read means the chip did not answer, and it is printed or treated that
        /// way.
        /// </summary>
        private readonly IChipPort _port;
        private readonly Action<string> _line;
        private readonly CardFacts _facts;

        /// <summary>One sentence that says what reading the chips did,
        /// whatever it was.</summary>
        public string Outcome { get; private set; }
            = "The chip check did not finish.";

        public ChipReader(IChipPort port, Action<string> line, CardFacts facts)
        {
            _port = port;
            _line = line;
            _facts = facts;
        }

        /// <summary>
        /// The Port in ChipCheck refuses these addresses too, and Run and ReadHdmi check them
        /// before using a map. A zero address from the decoder therefore skips that part. For
        /// example, 0x08 is refused and 0x0C is allowed.
        /// </summary>
        public static bool IsUsable(byte address)
        {
            // Zero and 0x06-0x0B are never asked.
            return address != 0 && (address < 0x06 || address > 0x0B);
        }

        public void Run()
        {
            // Hex turns the two bytes into the string compared with Adv7842Id, for example 0x20,
            // 0x12 into "20 12".
            byte[] id = _port.Read(IoMap, ChipIdRegister, 2);
            if (id == null || id.Length < 2)
            {
                _line("decoder  : nothing answered at 0x40");
                Outcome = "The driver did not answer about the card's video chip,"
                    + " so nothing more was asked; the report says so.";
                return;
            }

            // ChipId is set before the match so that Capabilities can name a decoder other than
            // the ADV7842.
            _facts.ChipId = Hex(id);
            bool adv7842 = _facts.ChipId == Adv7842Id;
            _line("decoder  : ID " + Hex(id) + (adv7842
                ? " (ADV7842)"
                : ", not an ADV7842 (" + Adv7842Id + ") - nothing more asked"));
            if (!adv7842)
            {
                Outcome = "The card's video chip is not an ADV7842 (its ID is "
                    + Hex(id) + "), so nothing more was asked. That is in the report.";
                return;
            }

            // The map addresses are read in one access; a short or missing reply ends the run with
            // ChipId set but every map address left unset.
            byte[] maps = _port.Read(IoMap, FirstMapRegister,
                LastMapRegister - FirstMapRegister + 1);
            if (maps == null || maps.Length < LastMapRegister - FirstMapRegister + 1)
            {
                _line("maps     : the decoder did not say where its register maps are");
                Outcome = "The card's video chip is an ADV7842, but it did not say where its"
                    + " parts are; the report says so.";
                return;
            }

            _line("maps     : IO 0xF1-0xFE = " + Hex(maps));

            // Map clears bit 0, so a raw value of 0x91 gives the address 0x90.
            byte sdp = Map(maps, SdpMapRegister);
            byte vdp = Map(maps, VdpMapRegister);
            byte hdmi = Map(maps, HdmiMapRegister);
            // The addresses are stored even when they are zero; Capabilities reads a zero VDP
            // address as "has no address".
            _facts.SdpAddress = sdp;
            _facts.VdpAddress = vdp;
            _facts.HdmiAddress = hdmi;

            _line("maps     : SDP " + Address(sdp) + ", VDP " + Address(vdp)
                + ", HDMI " + Address(hdmi) + ", InfoFrame "
                + Address(Map(maps, InfoFrameMapRegister)));

            // If this read fails, VdpPoweredDown stays null, and Capabilities prints "power: no
            // answer".
            byte[] power = _port.Read(IoMap, PowerRegister, 1);
            if (power != null && power.Length == 1)
            {
                _facts.VdpPoweredDown = (power[0] & VdpPowerDown) != 0;
                _line("vdp      : IO 0x0C = " + Hex(power) + ", the VBI processor is "
                    + (_facts.VdpPoweredDown == true ? "powered down" : "powered up"));
            }

            // The SDP is skipped when its address is unusable or the same as the IO map;
            // SdpAnswers then stays null, and Capabilities reports that it did not answer.
            if (IsUsable(sdp) && sdp != IoMap)
            {
                ReadSdp(sdp);
            }
            // ReadHdmi is always called because its first two reads go to the IO map; it checks
            // the HDMI address itself.
            ReadHdmi(hdmi);
            // The raw map bytes are passed on so that the optical probe can avoid every address
            // the decoder already uses.
            ReadOptical(maps);

            // This outcome is set whatever the SDP, HDMI and optical reads returned.
            Outcome = "The card's video chip is an ADV7842, so captions, timecode and"
                + " automatic crop look possible on it. The details are in the report.";
        }

        private void ReadSdp(byte sdp)
        {
            // All four reads are made before anything is printed. After one outright failure, the
            // Port in ChipCheck returns null for every later read.
            byte[] status = _port.Read(sdp, SdpStatusRegister, 1);
            byte[] standard = _port.Read(sdp, SdpStandardRegister, 1);
            byte[] pedestal = _port.Read(sdp, SdpPedestalRegister, 1);
            byte[] levels = _port.Read(sdp, SdpLetterboxRegister, 3);

            // Only the status read decides SdpAnswers; the other three do not change it.
            _facts.SdpAnswers = status != null;

            if (status != null && status.Length == 1)
            {
                _line("sdp      : 0x5A = " + Hex(status)
                    + ", an analogue picture is "
                    + ((status[0] & 0x01) != 0
                        ? "detected"
                        : "not detected"));
            }
            if (standard != null && standard.Length == 1)
            {
                // The low four bits are the standard. A value of 12 or more is printed as 625
                // lines: 0x4E gives 14, which prints "625"; 0x43 gives 3, which prints "525".
                _line("sdp      : 0x52 = " + Hex(standard)
                    + ", standard " + (standard[0] & 0x0F)
                        .ToString(CultureInfo.InvariantCulture)
                    + ", " + ((standard[0] & 0x0F) >= 12
                        ? "625"
                        : "525") + " lines");
            }
            if (pedestal != null && pedestal.Length == 1)
            {
                // Bit 7 is masked off, so 0x85 prints "0x05" and 0x80 prints "none set".
                _line("sdp      : 0x01 = " + Hex(pedestal) + ", pedestal bits "
                    + ((pedestal[0] & 0x7F) == 0
                        ? "none set"
                        : "0x" + (pedestal[0] & 0x7F).ToString("X2", CultureInfo.InvariantCulture)));
            }
            if (levels != null && levels.Length == 3)
            {
                _line("sdp      : 0x4C-0x4E = " + Hex(levels)
                    + ", black lines a field: top " + Number(levels[0])
                    + ", bottom " + Number(levels[1])
                    + ", bottom with subtitles " + Number(levels[2]));
            }
        }

        private void ReadHdmi(byte hdmi)
        {
            byte[] flags = _port.Read(IoMap, HdmiFlagsRegister, 1);
            byte[] tmds = _port.Read(IoMap, TmdsRegister, 1);
            // The line is printed only when both IO reads answered.
            if (flags != null && flags.Length == 1 && tmds != null && tmds.Length == 1)
            {
                // The TMDS clock counts as present when either of the two low bits is set; HDMI
                // mode is bit 3.
                _line("hdmi     : IO 0x65 = " + Hex(flags) + ", 0x6A = " + Hex(tmds)
                    + ", TMDS clock " + ((tmds[0] & 0x03) != 0
                        ? "present"
                        : "absent")
                    + ", HDMI mode " + ((flags[0] & 0x08) != 0
                        ? "yes"
                        : "no"));
            }

            // When the HDMI map cannot be read, HdmiAnswers stays null.
            if (!IsUsable(hdmi) || hdmi == IoMap)
            {
                return;
            }

            byte[] pll = _port.Read(hdmi, HdmiPllRegister, 1);
            byte[] packet = _port.Read(hdmi, HdmiPacketRegister, 1);
            byte[] channel = _port.Read(hdmi, HdmiChannelStatusRegister, 5);

            // The PLL read alone decides HdmiAnswers, while the line below needs all three reads
            // to have answered.
            _facts.HdmiAnswers = pll != null;

            if (pll != null && packet != null && channel != null)
            {
                _line("hdmi     : map 0x04 = " + Hex(pll) + ", 0x18 = " + Hex(packet)
                    + ", channel status 0x36-0x3A = " + Hex(channel));
            }
        }

        private void ReadOptical(byte[] maps)
        {
            // The IO map and every map byte with bit 0 cleared are marked as taken. A byte of
            // 0x21, for example, marks 0x20, so 0x20 is not probed.
            HashSet<byte> taken = new HashSet<byte> { IoMap };
            foreach (byte map in maps)
            {
                taken.Add((byte)(map & ~0x01));
            }

            // Zero means the search ran and found nothing; Capabilities treats zero and unset
            // alike.
            _facts.OpticalAddress = 0;
            foreach (byte address in OpticalAddresses)
            {
                if (taken.Contains(address))
                {
                    continue;
                }

                byte[] id = _port.Read(address, OpticalIdRegister, 1);
                // A read that got no answer and an ID that does not match both move on to the next
                // address.
                if (id == null || id.Length != 1 || (id[0] & OpticalIdMask) != OpticalId)
                {
                    continue;
                }

                // The first matching address wins, and the search ends there.
                _facts.OpticalAddress = address;
                byte[] c4 = _port.Read(address, OpticalControl4Register, 1);
                byte[] status = _port.Read(address, OpticalStatusRegister, 2);
                byte[] block = _port.Read(address, OpticalBlockRegister, OpticalBlockLength);
                // Each of the three follow-up reads is printed only if it answered.
                _line("optical  : CS8416 at " + Address(address) + ", ID 0x7F = " + Hex(id)
                    + (c4 != null ? ", control 0x04 = " + Hex(c4) : "")
                    + (status != null ? ", status 0x0A-0x0B = " + Hex(status) : "")
                    + (block != null ? ", 0x18-0x26 = " + Hex(block) : ""));
                return;
            }

            // This line is reached when every address that was not taken failed to answer or did
            // not match.
            _line("optical  : no CS8416 answered at 0x20-0x2E");
        }

        /// <summary>
        /// What the report may say the chips look capable of, from what this
        /// machine's chips answered.
        /// </summary>
        public static IEnumerable<string> Capabilities(CardFacts facts)
        {
            // Capabilities works only from facts, so if Run never read an ID, everything is
            // reported as unknown.
            if (facts.ChipId == null)
            {
                yield return "  unknown  : the video decoder did not answer";
                yield break;
            }

            if (facts.ChipId != Adv7842Id)
            {
                yield return "  no       : closed captions, VITC, widescreen signalling,"
                    + " letterbox detection, black level, HDMI audio format - the video"
                    + " decoder is not an ADV7842 (ID " + facts.ChipId + ")";
                yield return "  unknown  : optical audio format, disc subcode - not looked for";
                yield break;
            }

            // A non-zero VDP address alone makes these features possible; the power state only
            // changes the text.
            bool vdp = facts.VdpAddress.HasValue && facts.VdpAddress.Value != 0;
            yield return (vdp ? "  possible : " : "  no       : ")
                + "closed captions, VITC, widescreen signalling - VBI processor "
                + (vdp
                    ? "at " + Address((byte)facts.VdpAddress.Value)
                        + (facts.VdpPoweredDown.HasValue
                            ? ", powered " + (facts.VdpPoweredDown.Value ? "down" : "up")
                            : ", power: no answer")
                    : "has no address");

            // SdpAnswers is set only after Run has stored SdpAddress, so SdpAddress has a value
            // whenever this branch prints it.
            bool sdp = facts.SdpAnswers == true;
            yield return (sdp ? "  possible : " : "  no       : ")
                + "letterbox detection, black level, line standard - SDP "
                + (sdp ? "at " + Address((byte)facts.SdpAddress.Value) : "did not answer");

            // The same holds for HdmiAnswers and HdmiAddress.
            bool hdmi = facts.HdmiAnswers == true;
            yield return (hdmi ? "  possible : " : "  no       : ") + "HDMI audio format"
                + " - HDMI receiver " + (hdmi
                    ? "at " + Address((byte)facts.HdmiAddress.Value)
                    : "did not answer");

            bool optical = facts.OpticalAddress.HasValue && facts.OpticalAddress.Value != 0;
            yield return (optical ? "  possible : " : "  no       : ")
                + "optical audio format, disc subcode - "
                + (optical
                    ? "CS8416 at " + Address((byte)facts.OpticalAddress.Value)
                    : "no CS8416 found");
        }

        private static byte Map(byte[] maps, byte register)
        {
            // The index is the register minus 0xF1, so the HDMI register 0xFB reads byte 10, with
            // bit 0 cleared.
            return (byte)(maps[register - FirstMapRegister] & ~0x01);
        }

        private static string Address(byte address)
        {
            // A zero address prints as "none".
            return address == 0
                ? "none"
                : "0x" + address.ToString("X2", CultureInfo.InvariantCulture);
        }

        private static string Number(byte value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string Hex(byte[] bytes)
        {
            // Bytes are printed as upper-case two-digit hex separated by spaces, so 0x20 and 0x12
            // become "20 12".
            return string.Join(" ", bytes.Select(b => b.ToString("X2",
                CultureInfo.InvariantCulture)));
        }
    }
}
