using System;
using System.Collections.Generic;

namespace ZalnoTia.CardReport
{
    /// <summary>
    /// One pin factory of a kernel-streaming filter, as its pin properties
    /// describe it, with its mediums and data ranges.
    /// </summary>
    sealed class PinFactory
    {
        public uint Id;
        public uint DataFlow;
        public uint Communication;
        /// <summary>The possible and current instance counts of the pin.</summary>
        public uint Possible;
        /// <summary>
        /// The current instance count, read alongside Possible.
        /// </summary>
        public uint Current;
        public string Name = "";
        public Guid Category;
        public List<KsData.Medium> Mediums = new List<KsData.Medium>();
        public List<KsData.DataRange> Ranges = new List<KsData.DataRange>();

        public bool IsOutput
        {
            // Any DataFlow value other than KSPIN_DATAFLOW_OUT, including unknown ones, counts as
            // not an output.
            get { return DataFlow == (uint)KsPin.KsPinDataFlow.KSPIN_DATAFLOW_OUT; }
        }
    }
}
