namespace ZENTANOR.Core.Primitives.Enums
{
    /// <summary>
    /// Type of setting, this is used by drivers to add additional settings in the driverssettings form
    /// </summary>
    public enum SettingsType
    {
        /// <summary>Numerical setting</summary>
        Number,
        /// <summary>Text/string setting</summary>
        Text,
        /// <summary>Select option setting</summary>
        Option,
        /// <summary>Label </summary>
        Label,
        /// <summary>Seperator label style</summary>
        Separator,
        /// <summary>Tab </summary>
        Tab,
        /// <summary>Start of a groupbox</summary>
        StartGroup,
        /// <summary>End of a groupbox</summary>
        EndGroup,
        /// <summary>Proportional box container.</summary>
        Container,
        /// <summary>Toggle as boolean</summary>
        Toggle,
        /// <summary>File / folder browser</summary>
        FileBrowser,
        /// <summary>Multiline plain text field rendered as an expandable console</summary>
        TextArea,
        /// <summary>Embedded image rendered within the settings page</summary>
        Image,
        /// <summary>Clickable link that triggers a download of properties.Field (carrying the target URL when properties.Text is empty).</summary>
        Download
    }
}
