using System;
using System.Collections.Generic;

namespace ZalnoTia.CardReport
{
    // Tells a Hauppauge card from other boards by its hardware IDs, its
    // name strings and its driver service.
    internal static class HauppaugeIds
    {
        // Hauppauge's USB vendor ID is 0x2040; its PCI boards carry a
        // subsystem vendor of 0x0070.
        public static bool IsHauppauge(IEnumerable<string> hardwareIds,
                                       IEnumerable<string> texts,
                                       string service)
        {
            // A null list counts as empty. IDs are tried before names and service, and the first
            // match wins.
            foreach (string id in hardwareIds ?? new string[0])
            {
                if (Has(id, "VID_2040")) return true;
                int at = id.IndexOf("SUBSYS_", StringComparison.OrdinalIgnoreCase);
                // SUBSYS_ is followed by eight hex digits, device then vendor, so the vendor
                // starts 11 characters in: SUBSYS_12340070 matches.
                if (at >= 0 && id.Length >= at + 15
                    && String.Compare(id, at + 11, "0070", 0, 4,
                                      StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
            }
            // Failing the IDs, the device's name strings decide.
            foreach (string text in texts ?? new string[0])
                if (text != null && (Has(text, "Hauppauge") || Has(text, "WinTV")
                                     || Has(text, "HD PVR")))
                    return true;
            // Last, the name of the driver service.
            return service != null
                   && service.StartsWith("hcw", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ordinal and case-insensitive; text must not be null.
        /// </summary>
        private static bool Has(string text, string part)
        {
            return text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
