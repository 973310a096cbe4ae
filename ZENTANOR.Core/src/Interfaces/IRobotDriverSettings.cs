/*
 * Defines driver settings as a flat list of items and converts that list two ways: into a tab and
 * group tree for a user interface, and to and from a string dictionary keyed by field name.
 * StructureSettingsforUI scans the list once while tracking one open tab and one open group.
 * ToDictionary and FromDictionary match items to entries by their Field name. All three default
 * methods read Settings, so the implementer must fill it before calling them.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENTANOR.Core.Interfaces
{
    public interface IRobotDriverSettings
    {
        public List<ISettingsItem> Settings { get; }
        public void UpdateUISettings();

        public void LoadFromUISettings();

        public void ConstructSettings();

        /// <summary>
        /// Returns one container per Tab item, holding clones of the items that follow it. Items
        /// between StartGroup and EndGroup go into a nested group container inside that tab. For
        /// [Tab T1, a, StartGroup G, b, EndGroup, c, Tab T2, d] the result is T1 holding a, G
        /// (holding b) and c, then T2 holding d.
        /// </summary>
        public List<ISettingsItem> StructureSettingsforUI(bool cloneSettings)
        {
            List<ISettingsItem> newSettings = new List<ISettingsItem>();
            SettingsContainer tabContainer = new SettingsContainer();
            SettingsContainer groupContainer = new SettingsContainer();
            for (int i = 0; i < Settings.Count; i++)
            {
                ISettingsItem item = Settings[i];
                // The Tab item only opens the new tab and does not reach the switch below, so it
                // is not added to the new tab's items or to a group still open.
                if (item.GUIType == SettingsType.Tab)
                {
                    if (tabContainer.IsOpen)
                    {
                        // Closes the previous tab; the emitted container takes the same Items list
                        // object rather than a copy.
                        newSettings.Add(new SettingsContainer
                        {
                            ReferenceItem = tabContainer.ReferenceItem.Clone(),
                            Items = tabContainer.Items
                        });
                    }
                    tabContainer = new SettingsContainer
                    {
                        ReferenceItem = item.Clone(),
                        IsOpen = true,
                        Items = new List<ISettingsItem>()
                    };
                    continue;
                }

                switch (item.GUIType)
                {
                    case SettingsType.StartGroup:
                        groupContainer = new SettingsContainer
                        {
                            ReferenceItem = item.Clone(),
                            IsOpen = true,
                            Items = new List<ISettingsItem>()
                        };
                        break;
                    case SettingsType.EndGroup:
                        // A finished group is always added to the current tab, never returned at
                        // top level. The closed group container keeps the EndGroup item, so later
                        // items fall back to the tab.
                        tabContainer.Items.Add(new SettingsContainer
                        {
                            ReferenceItem = groupContainer.ReferenceItem.Clone(),
                            Items = groupContainer.Items
                        });

                        groupContainer = new SettingsContainer
                        {
                            ReferenceItem = item.Clone(),
                            IsOpen = false,
                        };
                        break;
                    default:
                        if (groupContainer.IsOpen)
                        {
                            groupContainer.Items.Add(item.Clone());
                        }
                        else
                        {
                            tabContainer.Items.Add(item.Clone());
                        }
                        break;
                }
            }

            // The last tab has no following Tab item to close it, so it is flushed here.
            if (tabContainer.IsOpen)
            {
                newSettings.Add(new SettingsContainer
                {
                    ReferenceItem = tabContainer.ReferenceItem.Clone(),
                    Items = tabContainer.Items
                });
            }
            return newSettings;
        }



        /// <summary>
        /// Items whose field comes back empty are skipped, and if two items report the same field,
        /// the later one's value wins.
        /// </summary>
        public Dictionary<string, string> ToDictionary()
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            for (int i = 0; i < Settings.Count; i++)
            {
                (string field, string value) = Settings[i].ToDictionary();
                if (field != string.Empty)
                {
                    dictionary[field] = value;
                }
            }
            return dictionary;
        }
        /// <summary>
        /// Only items whose Field is a key change, and only for the six listed types; the
        /// dictionary itself is not modified. Numbers parse with the invariant culture, so "1.5"
        /// reads as 1.5 under any locale, while a malformed number or toggle text other than true
        /// or false throws.
        /// </summary>
        public void FromDictionary(ref Dictionary<string, string> settingsDictionary)
        {
            for (int i = 0; i < Settings.Count; i++)
            {
                ISettingsItem item = Settings[i];
                if (settingsDictionary.ContainsKey(item.Field))
                {
                    switch (item.GUIType)
                    {
                        case SettingsType.Number:
                            ((Number)item).Value = Convert.ToSingle(settingsDictionary[item.Field], System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        case SettingsType.Text:
                            ((Text)item).Value = settingsDictionary[item.Field];
                            break;
                        case SettingsType.Option:
                            ((Option)item).Value = settingsDictionary[item.Field];
                            break;
                        case SettingsType.Toggle:
                            ((Toggle)item).Value = Convert.ToBoolean(settingsDictionary[item.Field]);
                            break;
                        case SettingsType.FileBrowser:
                            ((FileBrowser)item).Value = settingsDictionary[item.Field];
                            break;
                        case SettingsType.TextArea:
                            ((TextArea)item).Value = settingsDictionary[item.Field];
                            break;
                    }
                }
            }
        }
    }
}
