/*
 * Feedback item that carries driver settings as a flat field-to-value dictionary, reported as
 * FeedbackType.Settings.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Settings
{
    public class SettingsDictionary : IDriverFeedbackItem
    {
        public SettingsDictionary(IRobotDriverSettings settings)
        {
            // Flattens the driver's settings list through Methods.ToDictionary.
            Settings = Methods.ToDictionary(settings.Settings);
        }

        public SettingsDictionary(Dictionary<string, string> settings)
        {
            // Keeps the caller's dictionary instance instead of copying it.
            Settings = settings;
        }

        public Dictionary<string, string> Settings { get; private set; }
        public FeedbackType FeedbackType { get { return FeedbackType.Settings; } }
    }
}
