/*
 * Holds the Universal Robots driver settings and the UI items that edit them. ConstructSettings
 * builds an ordered list of tabs, groups and input items whose Field strings name public fields of
 * this class. LoadFromUISettings copies each item's value into its field by reflection, and
 * UpdateUISettings copies field values back into the items. NormalizePolyscopeVersion maps any
 * saved format string onto one of the three format constants, and loading applies the result to
 * both the field and its drop-down. A field and its item stay linked only while the field name and
 * the Field string match exactly.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Settings;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ZENTANOR.Library.Drivers.UR;

public class UR_Settings : IRobotDriverSettings
{
  // The Save Format options
  public const string Polyscope5 = "Polyscope 5 (.urp)";
  public const string PolyscopeX = "Polyscope X (.script)";
  public const string Script = "Script";

  // Maps older or differently spelled format names to the current options.
  public static string NormalizePolyscopeVersion(string? value)
  {
    // Null becomes empty and surrounding spaces are trimmed before the case-insensitive prefix
    // checks, so " polyscope x (.script)" gives PolyscopeX. Anything without either prefix,
    // including an empty string, maps to Script.
    var version = value?.Trim() ?? string.Empty;
    if (version.StartsWith("Polyscope 5", StringComparison.OrdinalIgnoreCase))
    {
      return Polyscope5;
    }
    else if (version.StartsWith("Polyscope X", StringComparison.OrdinalIgnoreCase))
    {
      return PolyscopeX;
    }
    else
    {
      return Script;
    }
  }

  /// <summary>
  /// Built by ConstructSettings and exposed as Settings. Because it is private, GetFields in
  /// UpdateUISettings does not return it.
  /// </summary>
  private List<ISettingsItem> _settings;

  /// <summary>
  /// Each public field below receives the value of the settings item whose Field has the same name.
  /// Its type must match that item's value type for the reflection copies in both directions to
  /// work.
  /// </summary>
  public bool SaveFile;
  public string ProgramName = string.Empty;

  public string CollisionChecking = string.Empty;
  public string SaveFolder = string.Empty;
  public string Header = string.Empty;
  public string PolyscopeVersion = string.Empty;
  public string StatusTurn = string.Empty;
  public string PS5Installation = string.Empty;

  /// <summary>
  /// Base and start values are stored as entered; the tooltips give them in millimetres and
  /// degrees.
  /// </summary>
  public float BaseX;
  public float BaseY;
  public float BaseZ;
  public float BaseRX;
  public float BaseRY;
  public float BaseRZ;

  public float AxisStartA1;
  public float AxisStartA2;
  public float AxisStartA3;
  public float AxisStartA4;
  public float AxisStartA5;
  public float AxisStartA6;

  public float CPSpeed;
  public float PTPSpeed;
  public float DefaultAcceleration;
  public float DefaultBlending;

  public UR_Settings()
  {
    // Building the list here ensures _settings is set before LoadFromUISettings, UpdateUISettings
    // or Settings is used.
    ConstructSettings();
  }

  public void ConstructSettings()
  {
    // Items are added in display order, and each StartGroup is closed by an EndGroup before the
    // next group or tab begins.
    List<ISettingsItem> settings = [];

    settings.Add(
      new Tab()
      {
        Field = "Fundamentals",
        Label = "Fundamentals",
        Tooltip = "Basic UR settings."
      }
    );

    settings.Add(
      new StartGroup()
      {
        Label = "File Output",
        Tooltip = "How and where to save the code output."
      }
    );

    settings.Add(
      new Text()
      {
        Field = "ProgramName",
        Label = "Program Name",
        Tooltip = "Sets the name of the program as well as the filename. Avoid special or empty characters.<br/>" +
          "Polyscope X keeps imported scripts by file name: importing a file with the same name replaces the previous one.",
        Value = "zentanor_project",
        Unit = ""
      }
    );

    // The default and the options come from the constants, so NormalizePolyscopeVersion always
    // yields a value that appears in Options.
    settings.Add(
      new Option()
      {
        Field = "PolyscopeVersion",
        Label = "Program Format",
        Tooltip =
          "Polyscope 5 (.urp): a program for Polyscope 5 that you load directly on the teach pendant.<br/>" +
          "Polyscope X (.script): URScript for Polyscope X 10.11 or later. In the System Manager, import the file under Script Files (+Script File). " +
          "In your program, add a Script node, edit it and import the script from the Script Manager.<br/>" +
          "Script (.script): the same URScript as a plain text file.",
        Value = Polyscope5,
        UseDropDown = true,
        Options = [Polyscope5, PolyscopeX, Script]
      }
    );

    settings.Add(
      new Toggle()
      {
        Field = "SaveFile",
        Label = "Save File",
        Tooltip = "If enabled, ZENTANOR will save the program file to the given directory.",
        Value = false
      }
    );

    settings.Add(
      new FileBrowser()
      {
        Field = "SaveFolder",
        Label = "Save Folder",
        Tooltip = "Sets the directory where the program file will be saved.",
        Value = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        SelectFolder = true
      }
    );

    settings.Add(
      new EndGroup()
    );

    settings.Add(
      new StartGroup()
      {
        Label = "Base",
        Tooltip = "Sets the robot's base coordinate system."
      }
    );

    settings.Add(
      new Number()
      {
        Field = "BaseX",
        Label = "X",
        Tooltip = "Basevalue X in mm.",
        Value = 0,
        Unit = ""
      }
    );

    settings.Add(
      new Number()
      {
        Field = "BaseY",
        Label = "Y",
        Tooltip = "Basevalue Y in mm.",
        Value = 0,
        Unit = ""
      }
    );

    settings.Add(
      new Number()
      {
        Field = "BaseZ",
        Label = "Z",
        Tooltip = "Basevalue Z in mm.",
        Value = 0,
        Unit = ""
      }
    );

    settings.Add(
      new Number()
      {
        Field = "BaseRX",
        Label = "RX",
        Tooltip = "Basevalue RX in degrees.",
        Value = 0,
        Unit = ""
      }
    );

    settings.Add(
      new Number()
      {
        Field = "BaseRY",
        Label = "RY",
        Tooltip = "Basevalue RY in degrees.",
        Value = 0,
        Unit = ""
      }
    );

    settings.Add(
      new Number()
      {
        Field = "BaseRZ",
        Label = "RZ",
        Tooltip = "Basevalue RZ in degrees.",
        Value = 0,
        Unit = ""
      }
    );

    settings.Add(
      new Text()
      {
        Field = "StatusTurn",
        Label = "Posture",
        Tooltip = "Sets the posture of the initial movement of the robot (e.g. for LIN movements). If the initial position contains a posture value (e.g. PTP) then this value is ignored.",
        Value = "010",
        Unit = ""
      }
    );

    settings.Add(
      new EndGroup()
    );

    settings.Add(
      new StartGroup()
      {
        Label = "Start Position",
        Tooltip = "Sets the robot's start position if no other axis movement is declared."
      }
    );

    settings.Add(
      new Number()
      {
        Field = "AxisStartA1",
        Label = "A1",
        Tooltip = "A1 start position in degrees.",
        Value = 0,
        Unit = ""
      }
    );

    // Together with the other five, the default start pose is 0, -90, 90, 0, 0, 0 degrees for A1
    // to A6.
    settings.Add(
      new Number()
      {
        Field = "AxisStartA2",
        Label = "A2",
        Tooltip = "A2 start position in degrees.",
        Value = -90,
        Unit = ""
      }
    );

    settings.Add(
      new Number()
      {
        Field = "AxisStartA3",
        Label = "A3",
        Tooltip = "A3 start position in degrees.",
        Value = 90,
        Unit = ""
      }
    );

    settings.Add(
      new Number()
      {
        Field = "AxisStartA4",
        Label = "A4",
        Tooltip = "A4 start position in degrees.",
        Value = 0,
        Unit = ""
      }
    );

    settings.Add(
      new Number()
      {
        Field = "AxisStartA5",
        Label = "A5",
        Tooltip = "A5 start position in degrees.",
        Value = 0,
        Unit = ""
      }
    );

    settings.Add(
      new Number()
      {
        Field = "AxisStartA6",
        Label = "A6",
        Tooltip = "A6 start position in degrees.",
        Value = 0,
        Unit = ""
      }
    );

    settings.Add(
      new EndGroup()
    );

    settings.Add(
      new StartGroup()
      {
        Label = "Speed",
        Tooltip = "Robot speed"
      }
    );

    settings.Add(
      new Number()
      {
        Field = "CPSpeed",
        Label = "Default CP speed",
        Tooltip = "Sets the speed for continuous path motions in meters/second.",
        Value = 0.15f,
        Unit = "m/sec"
      }
    );

    settings.Add(
      new Number()
      {
        Field = "PTPSpeed",
        Label = "Default PTP speed",
        Tooltip = "Sets the speed for Point-To-Point motions in rad/sec.",
        Value = 1,
        Unit = "rad/s"
      }
    );

    settings.Add(
      new Number()
      {
        Field = "DefaultAcceleration",
        Label = "Default Acceleration",
        Tooltip = "Sets the default acceleration in rad/sec².",
        Value = 0.5f,
        Unit = "rad/s²"
      }
    );

    // The number is copied unchanged into DefaultBlending, so the default 5 arrives there as 5.
    settings.Add(
      new Number()
      {
        Field = "DefaultBlending",
        Label = "Default Blending",
        Tooltip = "Sets the default blending radius in mm, used when a motion group's interpolation is C_DIS, C_PTP or C_VEL. 0 stops at every target.",
        Value = 5,
        Unit = "mm"
      }
    );

    settings.Add(
      new EndGroup()
    );

    settings.Add(
      new Tab()
      {
        Field = "AdvancedSettings",
        Label = "Advanced Settings",
        Tooltip = "Advanced Settings"
      }
    );

    settings.Add(
      new Option()
      {
        Field = "CollisionChecking",
        Label = "Collision Checking",
        Tooltip = "Sets the strategy for collision checking. Can be either disabled, applied to all programmed positions or applied to all interpolated positions.",
        Value = "Disabled",
        UseDropDown = true,
        Options = ["Disabled", "Check Programmed", "Check Programmed and Interpolated"]
      }
    );

    settings.Add(
    new Text()
    {
      Field = "PS5Installation",
      Label = "Polyscope 5 Installation Name",
      Tooltip = "Sets name of the polyscope 5 installation to be used. Default is 'default'",
      Value = "default",
      Unit = ""
    });

    // Calling ConstructSettings again replaces the list with fresh defaults and drops any values
    // set through the UI.
    _settings = settings;
  }

  public void LoadFromUISettings()
  {
    foreach (ISettingsItem item in _settings)
    {
      // GetField without binding flags finds only public fields by exact name, which is why the
      // setting targets are public.
      var thisType = GetType();
      FieldInfo? field = thisType.GetField(item.Field);
      // Only these six GUI types write a field; an item of any other type passes through without a
      // write.
      switch (item.GUIType)
      {
        case SettingsType.Number:
          Number number = (Number)item;
          // SetValue needs the boxed item value to fit the field's type, such as a float Number
          // value into a float field, or it throws.
          field.SetValue(this, number.Value);
          break;
        case SettingsType.Text:
          Text text = (Text)item;
          field.SetValue(this, text.Value);
          break;
        case SettingsType.Toggle:
          Toggle toggle = (Toggle)item;
          field.SetValue(this, toggle.Value);
          break;
        case SettingsType.Option:
          Option option = (Option)item;
          field.SetValue(this, option.Value);
          break;
        case SettingsType.FileBrowser:
          FileBrowser fileBrowser = (FileBrowser)item;
          field.SetValue(this, fileBrowser.Value);
          break;
        case SettingsType.TextArea:
          TextArea textArea = (TextArea)item;
          field.SetValue(this, textArea.Value);
          break;
      }
    }

    // Normalize the format of older projects
    PolyscopeVersion = NormalizePolyscopeVersion(PolyscopeVersion);
    // Writing the normalized value back keeps the drop-down on one of its options after an older
    // name was loaded.
    if (_settings.Find(s => s.Field == "PolyscopeVersion") is Option formatOption)
    {
      formatOption.Value = PolyscopeVersion;
    }
  }

  public void UpdateUISettings()
  {
    // GetFields also returns the three public format constants; no item has their names, so they
    // are skipped.
    FieldInfo[] fieldInfos = GetType().GetFields();
    foreach (FieldInfo field in fieldInfos)
    {
      var fieldValue = field.GetValue(this);
      ISettingsItem? item = _settings.Find(x => x.Field == field.Name.ToString());
      if (item is null)
      {
        continue;
      }
      switch (item.GUIType)
      {
        case SettingsType.Number:
          Number number = (Number)item;
          // The unboxing casts need the field to hold exactly that type, so a Number item needs a
          // float field.
          number.Value = (float)fieldValue;
          break;
        case SettingsType.Text:
          Text text = (Text)item;
          text.Value = (string)fieldValue;
          break;
        case SettingsType.Toggle:
          Toggle toggle = (Toggle)item;
          toggle.Value = (bool)fieldValue;
          break;
        case SettingsType.Option:
          Option option = (Option)item;
          option.Value = (string)fieldValue;
          break;
        case SettingsType.FileBrowser:
          FileBrowser fileBrowser = (FileBrowser)item;
          fileBrowser.Value = (string)fieldValue;
          break;
        case SettingsType.TextArea:
          TextArea textArea = (TextArea)item;
          textArea.Value = (string)fieldValue;
          break;
      }
    }

  }

  /// <summary>
  /// Returns the live list, not a copy, so UI edits to its items are what LoadFromUISettings reads.
  /// </summary>
  public List<ISettingsItem> Settings { get { return _settings; } }
}
