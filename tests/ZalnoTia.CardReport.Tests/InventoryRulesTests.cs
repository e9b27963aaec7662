/*
 * Checks rules of the device inventory that need no hardware: telling a Hauppauge device by its
 * IDs, names or service, keeping one openable entry per filter, rebuilding a symbolic link from
 * its interface key, and listing the crossbar inputs a user can choose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ZalnoTia.CardReport.Tests;

public class InventoryRulesTests
{
    [Fact]
    public void HauppaugeIsToldByIdsThenNamesThenService()
    {
        string[] none = { };
        Assert.True(HauppaugeIds.IsHauppauge(new[] { @"USB\VID_2040&PID_C043" }, none, null));
        // A PCI SUBSYS_ value holds the subsystem ID and then its vendor; 0070 is expected to
        // count only in the last four digits, so the next line, with the halves swapped, and the
        // one after, cut short, are rejected.
        Assert.True(HauppaugeIds.IsHauppauge(new[] { @"PCI\VEN_14F1&DEV_8880&SUBSYS_C1080070&REV_04" }, none, null));
        Assert.False(HauppaugeIds.IsHauppauge(new[] { @"PCI\VEN_14F1&DEV_8880&SUBSYS_00701080" }, none, null));
        Assert.False(HauppaugeIds.IsHauppauge(new[] { @"PCI\VEN_14F1&SUBSYS_C108" }, none, null));
        // Null hardware IDs and a null name are tolerated; one matching name is enough.
        Assert.True(HauppaugeIds.IsHauppauge(null, new[] { null, "WinTV-dualHD" }, null));
        Assert.True(HauppaugeIds.IsHauppauge(none, none, "HCW88BDA"));
        Assert.False(HauppaugeIds.IsHauppauge(new[] { @"USB\VID_046D&PID_0825" }, new[] { "Logitech" }, "usbvideo"));
    }

    [Fact]
    public void OpenableKeepsOneEntryPerFilterFromThePreferredCategory()
    {
        var present = new DeviceRecord { Number = 1, Present = true };
        var absent = new DeviceRecord { Number = 2 };
        Guid capture = new("65E8773D-8F56-11D0-A3B9-00A0C9223196"), video = new("6994AD05-93EF-11D0-A3CC-00A0C9223196"),
             tvAudio = new("A799A802-A46D-11D0-A18C-00A02401DCD4");
        FilterRecord Filter(DeviceRecord device, Guid category, string link, bool proxy = true) =>
            new() { Device = device, Category = category, SymbolicLink = link, FriendlyName = "Capture", HasProxy = proxy };

        // Of the five entries only one is expected to remain: the entry without a proxy, the one
        // with an empty link and the absent device's are dropped, and the present device's video
        // and capture entries become one.
        var openable = DeviceInventory.Openable(new List<FilterRecord>
        {
            Filter(present, video, @"\\?\pci#a#{6994ad05}\global"),
            Filter(present, capture, @"\\?\pci#a#{65e8773d}\GLOBAL"),
            Filter(present, tvAudio, @"\\?\pci#a#{a799a802}\tvaudio", proxy: false),
            Filter(present, video, ""),
            Filter(absent, capture, @"\\?\usb#b#{65e8773d}\global"),
        });

        var (record, categories) = openable.Single();
        // The capture entry is kept over the video one, while the categories keep both in the
        // order given.
        Assert.Equal(capture, record.Category);
        Assert.Equal(new[] { video, capture }, categories);
        Assert.True(DeviceInventory.IsCapture(categories));
        Assert.False(DeviceInventory.IsEncoder(categories));
    }

    [Fact]
    public void SymbolicLinkIsRebuiltFromTheInterfaceKey()
    {
        // The key's leading ##?# becomes \\?\ and the reference string's # becomes \, so #global
        // gives \global.
        Assert.Equal(@"\\?\PCI#VEN_14F1#4&1#{65e8773d}\global", SystemInventory.LinkFromKey("##?#PCI#VEN_14F1#4&1#{65e8773d}", "#global"));
        // A bare # reference adds nothing after the key.
        Assert.Equal(@"\\?\PCI#VEN_14F1#4&1#{65e8773d}", SystemInventory.LinkFromKey("##?#PCI#VEN_14F1#4&1#{65e8773d}", "#"));
        // A key without the ##?# prefix gives an empty link.
        Assert.Equal("", SystemInventory.LinkFromKey("PCI#VEN_14F1", "#global"));
    }

    [Fact]
    public void InputChoicesAreTheVideoInputsRoutableToTheFirstVideoOutput()
    {
        var facts = new CardFacts();
        facts.CrossbarOutputPins.Add(new() { Index = 0, Type = 0x1009, RoutedTo = 3 });   // audio decoder
        facts.CrossbarOutputPins.Add(new() { Index = 1, Type = 12, RoutedTo = 2 });       // video decoder
        // Input 1 routes only to the audio output, and input 3 has type 0x1001, an audio type in
        // DirectShow's connector numbering, so both are expected to be left out of the choices.
        facts.CrossbarInputs.Add(new() { Index = 0, Type = 1, Outputs = { 1 } });
        facts.CrossbarInputs.Add(new() { Index = 1, Type = 3, Outputs = { 0 } });
        facts.CrossbarInputs.Add(new() { Index = 2, Type = 6, Outputs = { 1 } });
        facts.CrossbarInputs.Add(new() { Index = 3, Type = 0x1001, Outputs = { 1 } });
        facts.CrossbarInputs.Add(new() { Index = 4, Type = 8, Outputs = { 1 } });

        var choices = InputChoice.For(facts);

        Assert.Equal(new[] { "Tuner - input 0", "HDMI (digital) - input 2", "Video connector type 8 - input 4" }, choices.Select(c => c.Label));
        Assert.All(choices, c => Assert.Equal(1, c.Output));
        // Output 1 is routed to input 2, the second choice; once it is set to input 1, which is no
        // choice, Current finds none.
        Assert.Same(choices[1], InputChoice.Current(facts, choices));
        facts.CrossbarOutputPins[1].RoutedTo = 1;
        Assert.Null(InputChoice.Current(facts, choices));
        Assert.Empty(InputChoice.For(new CardFacts()));
        Assert.Null(InputChoice.Current(new CardFacts(), choices));
    }
}
