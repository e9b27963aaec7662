/*
 * Gathers the registry, device-tree, file and process facts that make up a text card report and
 * writes them in sections through a ReportWriter. FindDevices walks the Enum tree, keeps the
 * entries that HauppaugeIds.IsHauppauge accepts, and numbers them. That numbered list then feeds
 * WriteDevices, DriverState and FindFilters, which look each device up again by its instance ID,
 * driver key and service name. WriteHeader, WriteCategories, WriteSoftware and WritePlugIns read
 * the machine without using the device list. Registry walks go through SubKeys and Open, which
 * turn missing keys and the caught access errors into empty results instead of exceptions. The
 * static Programs map is shared by every Dump call, so <program-n> numbers stay consistent for the
 * whole run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ZalnoTia.CardReport
{
    internal static class SystemInventory
    {
        /// <summary>
        /// These paths are relative to HKEY_LOCAL_MACHINE. DeviceRecord.InstanceId is appended
        /// under EnumKey, DriverKey under ClassKey and Service under ServicesKey to reach each
        /// device's three registry areas.
        /// </summary>
        private const string EnumKey = @"SYSTEM\CurrentControlSet\Enum";
        private const string ClassKey = @"SYSTEM\CurrentControlSet\Control\Class";
        private const string DeviceClassesKey = @"SYSTEM\CurrentControlSet\Control\DeviceClasses";
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        /// <summary>
        /// WriteCategories writes one report line per GUID, in this order. The GUIDs are stored
        /// without braces here and turned into the braced "B" form before being looked up under
        /// DeviceClassesKey and the CLSID Instance keys.
        /// </summary>
        private static readonly string[] ListedCategories =
        {
            "65E8773D-8F56-11D0-A3B9-00A0C9223196", "6994AD05-93EF-11D0-A3CC-00A0C9223196",
            "A799A801-A46D-11D0-A18C-00A02401DCD4", "19689BF6-C384-48FD-AD51-90E58C79F70B",
            "7A5DE1D3-01A1-452C-B481-4FA2B96271E8", "A799A800-A46D-11D0-A18C-00A02401DCD4",
            "A799A802-A46D-11D0-A18C-00A02401DCD4", "0A4252A0-7E70-11D0-A5D6-28DB04C10000",
            "07DAD660-22F1-11D1-A9F4-00C04FBBDE8F", "71985F48-1CA1-11D3-9CC8-00C04F7971E0",
            "FD0A5AF4-B41D-11D2-9C95-00C04F7971E0", "860BB310-5D01-11D0-BD3B-00A0C911CE86",
        };

        /// <summary>
        /// Writes the lines that come before any section: the format line, the send page, tool and
        /// Windows facts, and the legends for tokens and journal arrows.
        /// </summary>
        public static void WriteHeader(ReportWriter report, string toolVersion, string sendPage)
        {
            report.Line("ZalnoTia card report, format 1");
            report.Line("To send this report: " + sendPage);
            report.Line("");
            report.Line("tool     : ZalnoTia-CardReport " + toolVersion
                + " (" + (Environment.Is64BitProcess ? "x64" : "x86") + ")");
            // The date is taken in UTC and formatted with the invariant culture, so the line reads
            // the same in every locale.
            report.Line("date     : " + DateTime.UtcNow.ToString("yyyy-MM-dd",
                CultureInfo.InvariantCulture) + " (UTC)");

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                // If CurrentBuild is missing or not numeric, TryParse leaves build at 0 and the
                // line reads "Windows 10" with build 0. A null key gives empty edition, version
                // and UBR text, because concatenating null adds nothing.
                int build;
                int.TryParse(key?.GetValue("CurrentBuild") as string,
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out build);
                // Builds of 22000 and above are labelled Windows 11. For example, CurrentBuild
                // "22631" with UBR 3007 prints "build 22631.3007".
                report.Line("windows  : " + (build >= 22000 ? "Windows 11" : "Windows 10")
                    + " " + key?.GetValue("EditionID") + " " + key?.GetValue("DisplayVersion")
                    + ", build " + build.ToString(CultureInfo.InvariantCulture) + "." + key?.GetValue("UBR")
                    + ", language " + CultureInfo.CurrentUICulture.Name);
            }
            // Release is printed as the raw registry number, with no mapping to a version name.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                report.Line("framework: .NET Framework release " + key?.GetValue("Release"));

            report.Line("privacy  : user name, computer name and serial numbers are replaced"
                + " by <...> tokens");
            report.Line("journal  : '>' is a question put to the driver, '<' its answer");
        }

        /// <summary>
        /// Walks Enum\enumerator\model\instance, three key levels deep, and builds a DeviceRecord
        /// for each instance that passes the filter. The returned list is sorted and numbered, and
        /// those numbers are what the other sections print as "device n".
        /// </summary>
        public static List<DeviceRecord> FindDevices(Redaction redaction)
        {
            List<DeviceRecord> devices = new List<DeviceRecord>();
            using (RegistryKey enumKey = Registry.LocalMachine.OpenSubKey(EnumKey))
            {
                foreach (string enumerator in SubKeys(enumKey))
                {
                    using (RegistryKey enumeratorKey = Open(enumKey, enumerator))
                    {
                    foreach (string model in SubKeys(enumeratorKey))
                    {
                        using (RegistryKey modelKey = Open(enumeratorKey, model))
                        {
                        foreach (string instance in SubKeys(modelKey))
                        {
                            using (RegistryKey deviceKey = Open(modelKey, instance))
                            {
                            // Open returns null when an instance key can't be read, so that entry
                            // is skipped rather than stopping the walk.
                            if (deviceKey == null)
                                continue;

                            // Description prefers FriendlyName over DeviceDesc, each passed
                            // through Display to strip an indirect "@...;" prefix. Multi-string
                            // IDs default to empty arrays, so later joins and Concat never see
                            // null.
                            DeviceRecord device = new DeviceRecord
                            {
                                InstanceId = enumerator + "\\" + model + "\\" + instance,
                                Description = Display(deviceKey.GetValue("FriendlyName") as string)
                                    ?? Display(deviceKey.GetValue("DeviceDesc") as string) ?? "",
                                HardwareIds = deviceKey.GetValue("HardwareID") as string[] ?? new string[0],
                                CompatibleIds = deviceKey.GetValue("CompatibleIDs") as string[] ?? new string[0],
                                Service = deviceKey.GetValue("Service") as string,
                                Maker = Display(deviceKey.GetValue("Mfg") as string),
                                DriverKey = deviceKey.GetValue("Driver") as string,
                            };

                            // Not every Hauppauge device names the company in its hardware IDs,
                            // so the driver's provider name is checked too.
                            string provider = null;
                            // When there is no Driver value, provider stays null and only the IDs,
                            // description, maker and service are tested.
                            if (device.DriverKey != null)
                                using (RegistryKey driver = Registry.LocalMachine.OpenSubKey(ClassKey + "\\" + device.DriverKey))
                                    provider = driver?.GetValue("ProviderName") as string;
                            // The model key name is tested along with the hardware IDs, so a
                            // device whose HardwareID value is empty can still match by its Enum
                            // path.
                            if (!HauppaugeIds.IsHauppauge(device.HardwareIds.Concat(new[] { model }),
                                new[] { device.Description, device.Maker, provider }, device.Service))
                                continue;

                            // The instance segment is passed to redaction.Token only for devices
                            // that passed the filter, before the record is kept.
                            redaction.Token(instance);
                            uint handle;
                            // With flags 0, CM_Locate_DevNodeW succeeds only for a devnode
                            // currently in the device tree, so Present separates connected devices
                            // from ones Windows merely remembers. The handle is not kept; State
                            // and Parents locate the node again.
                            device.Present = Interop.CM_Locate_DevNodeW(out handle, device.InstanceId, 0) == Interop.CR_SUCCESS;
                            devices.Add(device);
                            }
                        }
                        }
                    }
                    }
                }
            }

            // Present devices come first, then instance IDs in order, ignoring case. Numbering
            // runs after the sort, so present B and A plus absent C become 1 = A, 2 = B, 3 = C.
            devices = devices.OrderByDescending(d => d.Present)
                             .ThenBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase)
                             .ToList();
            for (int index = 0; index < devices.Count; index++)
                devices[index].Number = index + 1;
            return devices;
        }

        /// <summary>
        /// Writes one block per device, in list order. Registry data is read again here rather than
        /// taken from FindDevices, so each block shows the values at the time of writing.
        /// </summary>
        public static void WriteDevices(ReportWriter report, List<DeviceRecord> devices)
        {
            report.Section("devices");
            if (devices.Count == 0)
            {
                report.Line("none     : Windows knows no Hauppauge device");
                return;
            }

            foreach (DeviceRecord device in devices)
            {
                report.Line("device " + N(device.Number) + " : " + device.InstanceId);
                report.Line("  name    : " + device.Description);
                report.Line("  state   : " + State(device));
                report.Line("  hwids   : " + string.Join(" | ", device.HardwareIds));
                if (device.CompatibleIds.Length > 0)
                    report.Line("  compat  : " + string.Join(" | ", device.CompatibleIds));
                report.Line("  maker   : " + device.Maker + "   service: " + device.Service);

                // Parents yields nothing when the device can't be located, so an absent device
                // prints no parent lines.
                foreach (string parent in Parents(device))
                    report.Line("  parent  : " + parent);

                // Missing driver values print as empty text between the commas, since a null
                // GetValue result concatenates as nothing.
                if (device.DriverKey != null)
                {
                    using (RegistryKey driver = Registry.LocalMachine.OpenSubKey(ClassKey + "\\" + device.DriverKey))
                    {
                        report.Line("  driver  : " + driver?.GetValue("DriverDesc")
                            + ", version " + driver?.GetValue("DriverVersion")
                            + ", " + driver?.GetValue("DriverDate")
                            + ", " + driver?.GetValue("ProviderName")
                            + ", " + driver?.GetValue("InfPath")
                            + " [" + driver?.GetValue("InfSection")
                            + "], matched " + driver?.GetValue("MatchingDeviceId")
                            + ", class " + device.DriverKey);

                        // DriverFiles is an iterator, so its file checks and hashing run while
                        // this loop enumerates it, with the driver key still open.
                        foreach (string file in DriverFiles(device, driver?.GetValue("InfPath") as string))
                            report.Line("  file    : " + file);

                        // Dump of a null key returns an empty list, so a Driver value pointing at
                        // a missing key just adds no reg lines.
                        foreach (string line in Dump(driver, "class"))
                            report.Line("  reg     : " + line);
                    }
                }

                // Device Parameters sits directly under the instance's Enum key. Its values are
                // labelled "device" and the service key's values "service", so the three dumps can
                // be told apart in the report.
                using (RegistryKey parameters = Registry.LocalMachine.OpenSubKey(
                    EnumKey + "\\" + device.InstanceId + "\\Device Parameters"))
                foreach (string line in Dump(parameters, "device"))
                    report.Line("  reg     : " + line);

                if (device.Service != null)
                    using (RegistryKey service = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + device.Service))
                    foreach (string line in Dump(service, "service"))
                        report.Line("  reg     : " + line);
            }
        }

        /// <summary>
        /// Every value under each device's driver key and in its device parameters.
        /// </summary>
        public static List<string> DriverState(List<DeviceRecord> devices)
        {
            List<string> lines = new List<string>();
            foreach (DeviceRecord device in devices)
            {
                // Labels carry the device number, for example "device 2 class\...", so lines from
                // several devices stay distinct in one flat list. Unlike WriteDevices, this method
                // does not dump the service key.
                if (device.DriverKey != null)
                    using (RegistryKey driver = Registry.LocalMachine.OpenSubKey(ClassKey + "\\" + device.DriverKey))
                        lines.AddRange(Dump(driver, "device " + N(device.Number) + " class"));
                using (RegistryKey parameters = Registry.LocalMachine.OpenSubKey(
                    EnumKey + "\\" + device.InstanceId + "\\Device Parameters"))
                    lines.AddRange(Dump(parameters, "device " + N(device.Number) + " device"));
            }
            return lines;
        }

        /// <summary>
        /// Records each device interface under DeviceClassesKey whose DeviceInstance belongs to one
        /// of the given devices. Each record holds its category, symbolic link, friendly name and
        /// whether a CLSID value is present.
        /// </summary>
        public static List<FilterRecord> FindFilters(List<DeviceRecord> devices)
        {
            // Instance IDs come from registry key paths, which are unique ignoring case, so a list
            // from FindDevices gives this case-insensitive dictionary no duplicate keys.
            Dictionary<string, DeviceRecord> byInstance =
                devices.ToDictionary(device => device.InstanceId, StringComparer.OrdinalIgnoreCase);
            List<FilterRecord> filters = new List<FilterRecord>();

            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(DeviceClassesKey))
            {
                foreach (string categoryName in SubKeys(root))
                {
                    Guid category;
                    // Category keys are named by GUIDs, and any other subkey is skipped.
                    // Guid.TryParse also accepts the braced form.
                    if (!Guid.TryParse(categoryName, out category))
                        continue;

                    using (RegistryKey categoryKey = Open(root, categoryName))
                    {
                        foreach (string entryName in SubKeys(categoryKey))
                        {
                            using (RegistryKey entry = Open(categoryKey, entryName))
                            {
                                string instance = entry?.GetValue("DeviceInstance") as string;
                                DeviceRecord device;
                                // Entries without a DeviceInstance value, or belonging to devices
                                // outside the list, are ignored.
                                if (instance == null || !byInstance.TryGetValue(instance, out device))
                                    continue;

                                foreach (string reference in SubKeys(entry))
                                {
                                    // Only subkeys beginning with '#' are taken as reference keys;
                                    // the entry's other subkeys are skipped.
                                    if (!reference.StartsWith("#", StringComparison.Ordinal))
                                        continue;
                                    // Open accepts a null referenceKey and then returns null
                                    // parameters, so the name falls back to "" and HasProxy to
                                    // false. A missing SymbolicLink value is rebuilt from the key
                                    // names by LinkFromKey.
                                    using (RegistryKey referenceKey = Open(entry, reference))
                                    using (RegistryKey parameters = Open(referenceKey, "Device Parameters"))
                                        filters.Add(new FilterRecord
                                        {
                                            Device = device, Category = category,
                                            SymbolicLink = referenceKey?.GetValue("SymbolicLink") as string
                                                ?? LinkFromKey(entryName, reference),
                                            FriendlyName = parameters?.GetValue("FriendlyName") as string ?? "",
                                            HasProxy = parameters?.GetValue("CLSID") is string,
                                        });
                                }
                            }
                        }
                    }
                }
            }

            // Sorted by device number, then friendly name ignoring case, then category text, so
            // each device's filters appear together and in report order.
            return filters
                .OrderBy(filter => filter.Device.Number)
                .ThenBy(filter => filter.FriendlyName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(filter => filter.Category.ToString())
                .ToList();
        }

        /// <summary>
        /// Rebuilds a symbolic link from an entry name "##?#rest" and a reference "#ref". For
        /// example, "##?#USB#X#1#{c}" with "#GLOBAL" gives "\\?\USB#X#1#{c}\GLOBAL". A reference of
        /// "#" alone adds no suffix, and an entry without the "##?#" prefix gives "".
        /// </summary>
        internal static string LinkFromKey(string entry, string reference)
        {
            if (!entry.StartsWith("##?#", StringComparison.Ordinal))
                return "";
            return @"\\?\" + entry.Substring(4) + (reference.Length > 1 ? @"\" + reference.Substring(1) : "");
        }

        /// <summary>Every device registered to each listed category, friendly name from its parameters.</summary>
        public static void WriteCategories(ReportWriter report)
        {
            report.Section("device classes");

            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(DeviceClassesKey))
            {
                // Entries also registered under this category are left out of the listing.
                HashSet<string> explained = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The exclusion set is filled before any listed category is read, so every
                // category can be tested against it. WithoutCategory drops the trailing "#{guid}",
                // so an instance matches whichever category it sits under.
                using (RegistryKey videoInput = Open(root, "{6994AD04-93EF-11D0-A3CC-00A0C9223196}"))
                    foreach (string instance in SubKeys(videoInput))
                        explained.Add(WithoutCategory(instance));

                foreach (string name in ListedCategories)
                {
                    Guid category = new Guid(name);
                    List<string> named = new List<string>();
                    using (RegistryKey categoryKey = Open(root, category.ToString("B")))
                    {
                        foreach (string entryName in SubKeys(categoryKey))
                        {
                            if (explained.Contains(WithoutCategory(entryName)))
                                continue;
                            // Each reference subkey may carry its own Device Parameters with a
                            // FriendlyName; a reference without one adds nothing.
                            using (RegistryKey entry = Open(categoryKey, entryName))
                            foreach (string reference in SubKeys(entry))
                            {
                                using (RegistryKey parameters = Open(entry, reference + @"\Device Parameters"))
                                {
                                    string friendly = parameters?.GetValue("FriendlyName") as string;
                                    if (friendly != null)
                                        named.Add(friendly);
                                }
                            }
                        }
                    }

                    // The CLSID Instance list is read from both the 64-bit and the 32-bit registry
                    // view, and each name is tagged with its view. A name registered in both views
                    // therefore appears twice, with different tags.
                    foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                    using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey instances = machine.OpenSubKey(
                        "SOFTWARE\\Classes\\CLSID\\" + category.ToString("B") + "\\Instance"))
                        foreach (string clsid in SubKeys(instances))
                            using (RegistryKey instance = Open(instances, clsid))
                            {
                                string friendly = instance?.GetValue("FriendlyName") as string;
                                if (friendly != null)
                                    named.Add(friendly + (view == RegistryView.Registry32 ? " (32-bit)" : " (64-bit)"));
                            }

                    // Names are de-duplicated with the default, case-sensitive comparer and then
                    // sorted ignoring case. A category with no names prints "none".
                    report.Line(GuidNames.Describe(category) + " : "
                        + (named.Count == 0 ? "none" : string.Join(" | ", named.Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))));
                }
            }
        }

        /// <summary>
        /// Cuts at the last "#{", so "##?#PCI#X#1#{guid}" becomes "##?#PCI#X#1". A name with no
        /// "#{", or one that starts with it, is returned unchanged.
        /// </summary>
        private static string WithoutCategory(string entry)
        {
            int brace = entry.LastIndexOf("#{", StringComparison.Ordinal);
            return brace > 0 ? entry.Substring(0, brace) : entry;
        }

        /// <summary>
        /// Writes the matching uninstall entries, the registration of three decoder CLSIDs, and the
        /// running capture-related processes.
        /// </summary>
        public static void WriteSoftware(ReportWriter report)
        {
            report.Section("software");

            SortedSet<string> installed = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // HKLM is read in both the 64-bit and 32-bit views, plus HKCU, and each base key is
            // disposed after its Uninstall walk. The SortedSet merges identical lines found in
            // more than one place and keeps them in case-insensitive order.
            foreach (RegistryKey machine in new[]
            {
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64),
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32),
                RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default),
            })
            using (machine)
            using (RegistryKey uninstall = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                foreach (string name in SubKeys(uninstall))
                {
                    string display, publisher;
                    using (RegistryKey entry = Open(uninstall, name))
                    {
                        display = entry?.GetValue("DisplayName") as string ?? "";
                        publisher = entry?.GetValue("Publisher") as string ?? "";
                        // An entry matches when its display name or publisher contains one of the
                        // listed words, ignoring case; for example, a display name containing
                        // "wintv" qualifies.
                        if (new[] { "Hauppauge", "WinTV", "LAV Filters", "K-Lite" }
                            .Any(w => display.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0
                                || publisher.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                            installed.Add(display + " " + entry?.GetValue("DisplayVersion")
                                + " (" + publisher + ")");
                    }
                }
            }
            // The "none found" line is written only when no entry matched; otherwise each match
            // gets its own line.
            if (installed.Count == 0)
                report.Line("installed: no Hauppauge program or LAV Filters found");
            foreach (string line in installed)
                report.Line("installed: " + line);

            // Registration of the LAV decoders.
            foreach (var decoder in new[]
            {
                new { Name = "LAV Video Decoder", Clsid = "EE30215D-164F-4A92-A4EB-9D4C13390F9F" },
                new { Name = "LAV Audio Decoder", Clsid = "E8E73B6B-4CB3-44A4-BE99-4F7BCB96E491" },
                new { Name = "LAV Splitter Source", Clsid = "B98D13E7-55DB-4385-A33D-09FD1BA26338" },
            })
                report.Line("filter   : " + decoder.Name + " (64-bit) "
                    + (ServerOf(new Guid(decoder.Clsid)) ?? "not registered"));

            // Process names come without the ".exe" extension. Several instances of one program
            // share a name, hence the case-insensitive Distinct.
            List<string> running = Process.GetProcesses()
                .Select(p => p.ProcessName)
                .Where(IsCaptureProgram)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            report.Line("running  : " + (running.Count == 0
                ? "no Hauppauge program"
                : string.Join(", ", running)));
        }

        /// <summary>
        /// Lists every MediaInterfaces handler with its default value and, when the handler's name
        /// is a GUID, its in-process server from ServerOf. It then lists every property page under
        /// each MediaSets set.
        /// </summary>
        public static void WritePlugIns(ReportWriter report)
        {
            report.Section("streaming plug-ins");

            using (RegistryKey handlers = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\MediaInterfaces"))
                foreach (string name in SubKeys(handlers))
                    using (RegistryKey key = Open(handlers, name))
                        report.Line("handler  : " + name.ToUpperInvariant() + " " + key?.GetValue(null)
                            + (Guid.TryParse(name, out Guid g) ? " : " + (ServerOf(g) ?? "no 64-bit server") : ""));

            using (RegistryKey sets = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MediaSets"))
                foreach (string set in SubKeys(sets))
                    using (RegistryKey pages = Open(sets, set + @"\PropertyPages"))
                    foreach (string page in SubKeys(pages))
                        using (RegistryKey key = Open(pages, page))
                        {
                            // A page with no default-value title is shown as "page" plus its key
                            // name in upper case. Set names that parse as GUIDs are shown through
                            // GuidNames.Describe.
                            string title = key?.GetValue(null) as string ?? "";
                            report.Line("page     : set " + (Guid.TryParse(set, out Guid setId)
                                ? GuidNames.Describe(setId) : set)
                                + " : " + (title.Length > 0 ? title : "page " + page.ToUpperInvariant())
                                + (Guid.TryParse(page, out Guid pageId)
                                    ? " : " + (ServerOf(pageId) ?? "no 64-bit server") : ""));
                        }
        }

        /// <summary>Running programs that may hold the tuner open.</summary>
        public static List<string> BusyPrograms()
        {
            List<string> names = new List<string>();
            foreach (Process process in Process.GetProcesses())
            {
                string name = process.ProcessName;
                // "WinTV" followed only by digits matches, such as "WinTV10" or a bare "WinTV",
                // because All on an empty tail is true; "WinTVScheduler" does not. The other three
                // names must match exactly, ignoring case.
                if ((name.StartsWith("WinTV", StringComparison.OrdinalIgnoreCase)
                        && name.Substring(5).All(char.IsDigit))
                    || name.Equals("HauppaugeCapture", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("ZalnoTia", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("ColossusProbe", StringComparison.OrdinalIgnoreCase))
                    if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
                        names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// Excludes the report tool's own process name, then accepts any name containing one of the
        /// words. This substring test is broader than the exact names required by BusyPrograms.
        /// </summary>
        private static bool IsCaptureProgram(string name)
        {
            if (name.Equals("ZalnoTia-CardReport", StringComparison.OrdinalIgnoreCase))
                return false;
            return new[] { "wintv", "hauppauge", "hcw", "colossus" }
                .Any(word => name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Locates the node again, because Present was recorded in FindDevices and the device may
        /// have gone since. A started node without a problem gives "present, started, no problem,
        /// status 0x...", and the problem flag adds the problem code in decimal.
        /// </summary>
        private static string State(DeviceRecord device)
        {
            uint node;
            if (!device.Present || Interop.CM_Locate_DevNodeW(out node, device.InstanceId, 0)
                                   != Interop.CR_SUCCESS)
                return "not present (unplugged, switched off or removed)";
            uint status, problem;
            if (Interop.CM_Get_DevNode_Status(out status, out problem, node, 0) != Interop.CR_SUCCESS)
                return "present, status unknown";
            return "present, " + ((status & Interop.DN_STARTED) != 0 ? "started" : "not started")
                + ((status & Interop.DN_HAS_PROBLEM) != 0 ? ", PROBLEM code " + N((int)problem) : ", no problem")
                + ", status 0x" + status.ToString("X8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Climbs at most four ancestors of the device. It stops early on any config-manager
        /// failure or at a parent whose ID begins with "HTREE\" or "ACPI", so those nodes are never
        /// listed.
        /// </summary>
        private static IEnumerable<string> Parents(DeviceRecord device)
        {
            uint node;
            if (Interop.CM_Locate_DevNodeW(out node, device.InstanceId, 0) != Interop.CR_SUCCESS)
                yield break;

            for (int level = 0; level < 4; level++)
            {
                uint parent;
                if (Interop.CM_Get_Parent(out parent, node, 0) != Interop.CR_SUCCESS)
                    yield break;
                // The ID is read into a 512-character buffer, and a failure to read it ends the
                // walk.
                StringBuilder builder = new StringBuilder(512);
                if (Interop.CM_Get_Device_IDW(parent, builder, builder.Capacity, 0) != Interop.CR_SUCCESS)
                    yield break;
                string id = builder.ToString();
                if (id.StartsWith(@"HTREE\", StringComparison.OrdinalIgnoreCase) || id.StartsWith("ACPI", StringComparison.OrdinalIgnoreCase))
                    yield break;

                // The ancestor's name comes from its Enum key, FriendlyName first and DeviceDesc
                // second. A parent with neither prints its ID followed by a bare " : ".
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(EnumKey + "\\" + id))
                    yield return id + " : " + (Display(key?.GetValue("FriendlyName") as string)
                        ?? Display(key?.GetValue("DeviceDesc") as string));
                // Moving node up makes the next pass ask for the grandparent.
                node = parent;
            }
        }

        /// <summary>
        /// Gathers candidate file names from three places, then reports each name with the folders
        /// holding it, its size, its file version and its SHA-256 hash. As an iterator, it does
        /// nothing until the caller enumerates it.
        /// </summary>
        private static IEnumerable<string> DriverFiles(DeviceRecord device, string infPath)
        {
            string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string drivers = Path.Combine(windir, @"System32\drivers");
            SortedSet<string> names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Every file in the drivers folder whose name begins with "hcw" is listed, whether
                // or not the INF names it.
                foreach (string path in Directory.GetFiles(drivers, "hcw*"))
                    names.Add(Path.GetFileName(path));

                // Only the file name of ImagePath is kept, whatever directory part it has.
                if (device.Service != null)
                    using (RegistryKey service = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + device.Service))
                        if (service?.GetValue("ImagePath") is string path)
                            names.Add(Path.GetFileName(path));

                // InfPath is resolved inside %windir%\INF. When that file doesn't exist, no INF
                // names are added.
                if (infPath != null && File.Exists(Path.Combine(windir, "INF", infPath)))
                {
                    bool inFileSection = false;
                    foreach (string raw in File.ReadAllLines(Path.Combine(windir, "INF", infPath)))
                    {
                        string line = raw.Trim();
                        // Every section header resets the flag, so only lines inside sections
                        // whose name starts with "[SourceDisksFiles" count, suffixed ones such as
                        // "[SourceDisksFiles.amd64]" included. From "hcwX.sys = 1,," the name
                        // "hcwX.sys" is taken, and a quoted name loses its quotes.
                        if (line.StartsWith("[", StringComparison.Ordinal))
                            inFileSection = line.StartsWith("[SourceDisksFiles", StringComparison.OrdinalIgnoreCase);
                        else if (inFileSection && line.Length > 0 && line[0] != ';' && line.IndexOf('=') > 0)
                            names.Add(line.Substring(0, line.IndexOf('=')).Trim().Trim('"'));
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }

            // A read error during collection keeps the names found so far. The "64_" prefix is
            // then stripped, so "64_hcwX.sys" becomes "hcwX.sys". The ToList snapshot is needed
            // because the set is changed inside the loop.
            foreach (string name in names.Where(n => n.StartsWith("64_", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                names.Remove(name);
                names.Add(name.Substring(3));
            }

            // Folders are searched in this order. The first folder holding the file supplies the
            // size, version and hash, while all holders are named, as in "x.dll (System32,
            // SysWOW64)".
            var folders = new[] { (Name: "drivers", Path: drivers), (Name: "System32", Path: Path.Combine(windir, "System32")),
                                  (Name: "SysWOW64", Path: Path.Combine(windir, "SysWOW64")) };
            foreach (string name in names)
            {
                var found = folders.Where(f => File.Exists(Path.Combine(f.Path, name))).ToList();
                if (found.Count == 0)
                {
                    // A name found in none of the three folders gets this line, with no size or
                    // hash.
                    yield return name + " : named by the INF, not installed";
                    continue;
                }
                string path = Path.Combine(found[0].Path, name);
                string line = name + " (" + string.Join(", ", found.Select(p => p.Name)) + ")";
                try
                {
                    FileInfo info = new FileInfo(path);
                    line += " : " + info.Length.ToString(CultureInfo.InvariantCulture) + " bytes";
                    string version = FileVersionInfo.GetVersionInfo(path).FileVersion;
                    if (!string.IsNullOrEmpty(version))
                        line += ", version " + version;
                    // Files over 64 MiB (67,108,864 bytes) get a size and version but no hash.
                    // FileShare.ReadWrite lets the hash read a file that another process has open
                    // for writing.
                    if (info.Length <= 64 * 1024 * 1024)
                        using (SHA256 sha = SHA256.Create())
                        using (FileStream stream = new FileStream(path, FileMode.Open,
                                                                  FileAccess.Read, FileShare.ReadWrite))
                            line += ", sha256 " + BitConverter.ToString(sha.ComputeHash(stream))
                                .Replace("-", "").ToLowerInvariant();
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // Text already appended stays in place, so the size remains when only the
                    // version or hash fails.
                    line += " : unreadable";
                }
                yield return line;
            }
        }

        /// <summary>
        /// Maps each unrelated executable key name to its &lt;program-n&gt; token for the life of
        /// the process and is shared by every Dump call. Access goes through a lock in ProgramName.
        /// </summary>
        private static readonly Dictionary<string, string> Programs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts at depth 0 with a fresh list.
        /// </summary>
        private static List<string> Dump(RegistryKey key, string label)
        {
            return Dump(key, label, 0, null);
        }

        /// <summary>Every value under a key and its subkeys, depth and size limited.</summary>
        private static List<string> Dump(RegistryKey key, string label, int depth,
                                         List<string> lines)
        {
            // The same list is passed down the recursion, so every level appends to it.
            if (lines == null)
                lines = new List<string>();
            // The limits are checked on entry to each key. A key entered at 600 lines or fewer
            // still adds all its values, so the total can pass 600. Keys more than four levels
            // below the starting key are not read.
            if (key == null || depth > 4 || lines.Count > 600)
                return lines;
            try
            {
                // Value names are sorted ignoring case, so output order does not depend on
                // registry enumeration order.
                foreach (string name in key.GetValueNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                {
                    // Serial numbers and licence data are not hardware state and stay out of the report.
                    bool secret = new[] { "serial", "password", "passwd", "activation", "license",
                                          "licence", "productkey", "token" }
                        .Any(w => name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                    // The default value, whose name is empty, prints as "(default)". A name
                    // containing a listed word, such as "SerialNumber" or "LicenseKey", prints
                    // "(left out)" instead of its data. DoNotExpandEnvironmentNames shows
                    // expandable strings as stored, with %...% intact.
                    lines.Add(label + "\\" + (name.Length == 0 ? "(default)" : name) + " = "
                        + (secret ? "(left out)"
                                  : Format(key.GetValue(name, null,
                                                        RegistryValueOptions.DoNotExpandEnvironmentNames))));
                }
                // "Properties" subkeys are skipped. Subkeys named like executables are relabelled
                // through ProgramName before the recursion.
                foreach (string sub in key.GetSubKeyNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                    if (!sub.Equals("Properties", StringComparison.OrdinalIgnoreCase))
                        using (RegistryKey child = Open(key, sub))
                            Dump(child, label + "\\" + ProgramName(sub), depth + 1, lines);
            }
            catch (Exception e) when (e is SecurityException || e is UnauthorizedAccessException
                                      || e is IOException)
            {
            }
            // An access or I/O error ends this key's walk but keeps the lines already added,
            // including those from earlier subkeys.
            return lines;
        }

        /// <summary>
        /// Executable names of unrelated programs are replaced by numbered &lt;program-n&gt; tokens.
        /// </summary>
        private static string ProgramName(string key)
        {
            if (!key.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return key;
            // Names containing a listed word are kept as they are.
            if (new[] { "hauppauge", "wintv", "hdpvr", "colossus", "hcw" }
                .Any(w => key.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                return key;
            lock (Programs)
            {
                // Tokens are numbered by first appearance across the run, and the map ignores
                // case. So "a.exe", "b.exe", "A.EXE" give <program-1>, <program-2>, <program-1>.
                if (!Programs.TryGetValue(key, out string label))
                    Programs[key] = label = "<program-" + (Programs.Count + 1)
                        .ToString(CultureInfo.InvariantCulture) + ">";
                return label;
            }
        }

        /// <summary>
        /// Renders a registry value according to its type. DWORDs show decimal and hex, so 10
        /// becomes "10 (0xA)" and -1 becomes "-1 (0xFFFFFFFF)", while QWORDs show decimal only.
        /// Multi-strings are joined with " | ", binary data shows its length plus KsData.Hex with
        /// 64, and anything else goes through Convert.ToString.
        /// </summary>
        private static string Format(object value)
        {
            if (value == null)
                return "(none)";
            if (value is int n)
                return n.ToString(CultureInfo.InvariantCulture) + " (0x"
                    + n.ToString("X", CultureInfo.InvariantCulture) + ")";
            if (value is long l)
                return l.ToString(CultureInfo.InvariantCulture);
            if (value is string[] many)
                return string.Join(" | ", many);
            if (value is byte[] bytes)
                return bytes.Length.ToString(CultureInfo.InvariantCulture) + " bytes: " + KsData.Hex(bytes, 64);
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Reads the default value of the class's InprocServer32 key, strips surrounding quotes and
        /// expands environment variables. It returns the file name with its file version, or the
        /// name with "(file missing)". It returns null when no server value exists or one of the
        /// caught exceptions occurs.
        /// </summary>
        private static string ServerOf(Guid classId)
        {
            try
            {
                using (RegistryKey inprocServer = Registry.ClassesRoot.OpenSubKey(
                    "CLSID\\" + classId.ToString("B") + "\\InprocServer32"))
                {
                    string path = inprocServer?.GetValue(null) as string;
                    if (path == null)
                        return null;
                    path = Environment.ExpandEnvironmentVariables(path.Trim('"'));
                    string file = Path.GetFileName(path);
                    return File.Exists(path)
                        ? file + " " + FileVersionInfo.GetVersionInfo(path).FileVersion
                        : file + " (file missing)";
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                      || e is ArgumentException)
            {
                return null;
            }
        }

        private static string Display(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            int separator = value.LastIndexOf(';');
            return value[0] == '@' && separator >= 0 ? value.Substring(separator + 1) : value;
        }

        /// <summary>
        /// Returns an empty array for a null key or one that can't be enumerated, so foreach loops
        /// need no checks.
        /// </summary>
        private static string[] SubKeys(RegistryKey key)
        {
            try { return key?.GetSubKeyNames() ?? new string[0]; }
            catch (Exception e) when (e is SecurityException || e is UnauthorizedAccessException || e is IOException)
            { return new string[0]; }
        }

        /// <summary>
        /// Returns null for a null parent, a missing subkey or a caught access error. Callers pass
        /// the result straight to SubKeys, Dump or ?. lookups, which all accept null.
        /// </summary>
        private static RegistryKey Open(RegistryKey parent, string name)
        {
            try { return parent?.OpenSubKey(name); }
            catch (Exception e) when (e is SecurityException || e is UnauthorizedAccessException || e is IOException)
            { return null; }
        }

        /// <summary>
        /// Formats integers with the invariant culture, so device numbers and codes don't depend on
        /// the current culture.
        /// </summary>
        private static string N(int value) { return value.ToString(CultureInfo.InvariantCulture); }
    }
}
