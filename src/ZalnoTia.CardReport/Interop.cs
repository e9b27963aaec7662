using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalnoTia.CardReport
{
    // Configuration manager and OLE automation entry points, and the GUIDs
    // the report needs that no imported header declares.
    internal static class Interop
    {
        // Notice for calls that would change a device; the report only reads.
        public const string Writes = "This call changes the device. The card report only reads.";

        // Configuration manager result codes
        public const int CR_SUCCESS = 0x00000000;

        // Devnode status bits (CM_Get_DevNode_Status)
        public const uint DN_STARTED = 0x00000008;
        /// <summary>
        /// Status is a bit mask: test DN_STARTED and DN_HAS_PROBLEM each with &amp; rather than
        /// comparing the whole value.
        /// </summary>
        public const uint DN_HAS_PROBLEM = 0x00000400;

        // CM_*_DevNode and the COM entry points live in the system DLLs.
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        public static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);
        /// <summary>
        /// These entries take no strings, so the default ANSI CharSet does not matter. Out values
        /// mean something only when the result is CR_SUCCESS.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        public static extern int CM_Get_DevNode_Status(out uint status, out uint problem,
                                                       uint devInst, uint flags);
        [DllImport("cfgmgr32.dll")]
        public static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);
        /// <summary>
        /// Length counts UTF-16 characters including the terminating null, and the StringBuilder
        /// needs at least that capacity.
        /// </summary>
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        public static extern int CM_Get_Device_IDW(uint devInst, StringBuilder buffer,
                                                   int length, uint flags);

        // Clears a VARIANT handed back by a COM device enumerator.
        [DllImport("oleaut32.dll")]
        public static extern int VariantClear(IntPtr variant);

        // COM class identifier
        public static readonly Guid CLSID_SystemDeviceEnum =
            new Guid("62BE5D10-60EB-11d0-BD3B-00A0C911CE86");

        // Property set identifier
        public static readonly Guid AMPROPSETID_Pin =
            new Guid("9b00f101-1567-11d1-b3f1-00aa003761c5");
    }
}
