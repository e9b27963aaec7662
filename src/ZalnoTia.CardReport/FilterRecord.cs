using System;

namespace ZalnoTia.CardReport
{
    /// <summary>
    /// One device interface of a Hauppauge device, registered under one
    /// category: the kernel-streaming filter that DirectShow opens by its path.
    /// </summary>
    internal sealed class FilterRecord
    {
        public DeviceRecord Device;
        public Guid Category;
        public string SymbolicLink = "";
        public string FriendlyName = "";
        /// <summary>Whether the interface names a CLSID, the DirectShow proxy that opens it.</summary>
        public bool HasProxy;
    }
}
