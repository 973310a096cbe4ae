/*
 * Groups a setup step's task feedback, string settings map and optional license state into one
 * object with public fields.
 */
using System.Collections.Generic;
using ZENTANOR.Core.Classes;
namespace ZENTANOR.GRPC.Client
{
    public class SetupFeedback
    {
        public TaskFeedback TaskFeedback;
        public Dictionary<string, string> Settings;
        public LicenseState LicenseState;

        /// <summary>
        /// Omitting licenseState leaves LicenseState null; settings is stored by reference, not
        /// copied.
        /// </summary>
        public SetupFeedback(TaskFeedback connectionFeedback, Dictionary<string, string> settings, LicenseState? licenseState = null)
        {
            this.TaskFeedback = connectionFeedback;
            this.Settings = settings;
            this.LicenseState = licenseState;
        }
    }
}
