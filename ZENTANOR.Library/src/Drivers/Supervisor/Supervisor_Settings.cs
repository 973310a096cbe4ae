/*
 * Holds an empty settings list for the supervisor driver. The constructor calls ConstructSettings,
 * which replaces the list with a new empty one. The UI update and load methods do nothing.
 */
using System.Collections.Generic;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Static;

namespace ZENTANOR.Library.Drivers.Supervisor
{
    public class Supervisor_Settings : IRobotDriverSettings
    {
        public List<ISettingsItem> Settings 
        {
            get { return _settings; }
        }

        protected List<ISettingsItem> _settings;
         
        public Supervisor_Settings()
        {
            ConstructSettings();
        } 

        public void ConstructSettings() 
        {
            _settings = new List<ISettingsItem>();
        }

        public void UpdateUISettings() 
        { }

        public void LoadFromUISettings() 
        {}
    } 
}
