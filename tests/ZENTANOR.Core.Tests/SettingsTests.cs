/*
 * Checks that a driver's flat settings list, declared in order with tab and group markers, is read
 * into and written back from string dictionaries, and grouped into tabs and groups for a form.
 * DriverSettings only supplies the list, and its UI hooks do nothing, so the interface's default
 * methods do all the work. Each test makes a fresh instance, so values written in one test don't
 * reach the other.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Settings;

namespace ZENTANOR.Core.Tests;

public class SettingsTests
{
    // A driver's settings as the drivers declare them: a flat list that the default methods group
    // and move to and from string dictionaries.
    private sealed class DriverSettings : IRobotDriverSettings
    {
        /// <summary>
        /// Order matters: a Tab marker opens a tab that runs until the next Tab, and StartGroup and
        /// EndGroup bracket a group inside it. Only items with a Field appear in the dictionaries.
        /// </summary>
        public List<ISettingsItem> Settings { get; } = new()
        {
            new Tab { Label = "Connection" },
            new Text { Field = "ip", Value = "192.0.2.1" },
            new StartGroup { Label = "Motion" },
            new Number { Field = "speed", Value = 1.5f },
            new Toggle { Field = "blend", Value = true },
            new EndGroup(),
            new Tab { Label = "Output" },
            new Option { Field = "format", Value = "src", Options = { "src", "dat" } },
        };
        public void UpdateUISettings() { }
        public void LoadFromUISettings() { }
        public void ConstructSettings() { }
    }

    [Fact]
    public void DriverSettingsAreReadAndWrittenThroughTheDictionary()
    {
        IRobotDriverSettings settings = new DriverSettings();
        var read = new SettingsDictionary(settings).Settings;
        // Values come back as strings: the float 1.5 gives "1.5" and the bool gives "True".
        Assert.Equal(new Dictionary<string, string> { ["ip"] = "192.0.2.1", ["speed"] = "1.5", ["blend"] = "True", ["format"] = "src" }, read);

        // "false" in lower case is accepted and read back as "False", and the unknown key is
        // passed over without an error.
        var changed = new Dictionary<string, string> { ["speed"] = "2.25", ["blend"] = "false", ["format"] = "dat", ["unknown"] = "x" };
        settings.FromDictionary(ref changed);
        Assert.Equal("2.25", settings.ToDictionary()["speed"]);
        Assert.Equal("False", settings.ToDictionary()["blend"]);
        Assert.Equal(2.25f, settings.Settings.NumberFromSettings("speed"));

        // Only the keys that are given change; the other values written earlier stay.
        settings.Settings.LoadFromDictionary(new Dictionary<string, string> { ["ip"] = "127.0.0.1" });
        Assert.Equal("127.0.0.1", settings.Settings.TextFromSettings("ip"));
        // A Number field given text that is not a number throws FormatException.
        Assert.Throws<FormatException>(() => settings.Settings.LoadFromDictionary(new Dictionary<string, string> { ["speed"] = "fast" }));
    }

    [Fact]
    public void SettingsAreGroupedIntoTabsAndGroupsForTheForm()
    {
        IRobotDriverSettings settings = new DriverSettings();
        List<ISettingsItem> tabs = settings.StructureSettingsforUI(true);

        Assert.Equal(new[] { "Connection", "Output" }, tabs.Select(t => ((SettingsContainer)t).ReferenceItem!.Label));
        var connection = ((SettingsContainer)tabs[0]).Items;
        // The text, then the group holding number and toggle; the tab marker only opens the tab.
        var group = Assert.IsType<SettingsContainer>(connection[1]);
        Assert.Equal("Motion", group.ReferenceItem!.Label);
        // The group holds only what lies between StartGroup and EndGroup, in declared order.
        Assert.Equal(new[] { "speed", "blend" }, group.Items.Select(i => i.Field));
        // Containers nested two deep are opened when flattening.
        Assert.Equal(new[] { "ip", "speed", "blend", "format" }, tabs.ToDictionary().Keys);
    }
}
