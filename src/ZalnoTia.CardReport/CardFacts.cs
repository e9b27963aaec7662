using System.Collections.Generic;

namespace ZalnoTia.CardReport
{
    /// <summary>
    /// What the report learned about the card: its crossbar pins, and what its
    /// chips answered when they were asked.
    /// </summary>
    sealed class CardFacts
    {
        /// <summary>
        /// Friendly name of the filter the card's chips are asked through, or null
        /// when no filter offers the driver's I2C diagnostic set.
        /// </summary>
        public string I2cFilter;

        /// <summary>
        /// The video decoder's ID bytes in hex, or null when it did not answer.
        /// </summary>
        public string ChipId;

        /// <summary>
        /// The addresses of the decoder's parts, as the decoder itself reported
        /// them. A value is left unset where nothing was asked.
        /// </summary>
        public int? SdpAddress;
        /// <summary>
        /// Each is null when the decoder was not asked for that address.
        /// </summary>
        public int? VdpAddress;
        public int? HdmiAddress;
        public int? OpticalAddress;

        /// <summary>The VBI processor's power bit (IO register 0x0C, bit 1).</summary>
        public bool? VdpPoweredDown;

        /// <summary>Whether the SDP's status registers answered at all.</summary>
        public bool? SdpAnswers;

        /// <summary>Whether the HDMI receiver's control registers answered at all.</summary>
        public bool? HdmiAnswers;

        /// <summary>
        /// The card's output pins, in device order, with the input each one is
        /// routed to (-1 where nothing is routed to it).
        /// </summary>
        public List<CrossbarOutput> CrossbarOutputPins = new List<CrossbarOutput>();

        /// <summary>
        /// The card's input pins, in device order, with the output pins each may be
        /// routed to.
        /// </summary>
        public List<CrossbarInput> CrossbarInputs = new List<CrossbarInput>();

        /// <summary>
        /// An output pin: Index is its position in device order, Type its connector code, and
        /// RoutedTo the Index of the input routed to it.
        /// </summary>
        public sealed class CrossbarOutput
        {
            public int Index;
            public int Type;
            /// <summary>
            /// Stays -1 until a routed input is recorded, so an unrouted pin matches no input
            /// choice with a non-negative index.
            /// </summary>
            public int RoutedTo = -1;
        }

        public sealed class CrossbarInput
        {
            public int Index;
            /// <summary>
            /// The same connector code scheme as the outputs; InputChoice treats 1 to 0xFFF as
            /// video.
            /// </summary>
            public int Type;
            /// <summary>
            /// Holds the Index values of output pins; InputChoice.For matches these against
            /// CrossbarOutput.Index.
            /// </summary>
            public List<int> Outputs = new List<int>();
        }
    }
}
