using System;

namespace ZalnoTia.CardReport
{
    // Class IDs of the DirectShow objects a capture graph is built from.
    internal static class GraphGuids
    {
        /// <summary>
        /// Guid parses hex digits in either case, so the mixed letter case here changes nothing.
        /// </summary>
        public static readonly Guid FilterGraph =
            new Guid("e436ebb3-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid SampleGrabber =
            new Guid("C1F400A0-3F08-11D3-9F0B-006008039E37");
        public static readonly Guid NullRenderer =
            new Guid("C1F400A4-3F08-11D3-9F0B-006008039E37");
    }
}
