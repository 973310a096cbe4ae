/*
 * Extension methods that move settings between a list of ISettingsItem and a flat field-to-string
 * dictionary. ToDictionary walks the list and up to two levels of SettingsContainer, asking each
 * leaf for its (Field, Value) pair. LoadFromDictionary does the reverse for top-level items only,
 * parsing each string according to the item's GUIType. Numbers use the invariant culture in both
 * directions, so a saved dictionary reads back the same under any locale.
 */
using ZENTANOR.Core.Interfaces;
using System.Globalization;

namespace ZENTANOR.Core.Settings
{
    public static class Methods
    {
        public static Dictionary<string, string> ToDictionary(this List<ZENTANOR.Core.Interfaces.ISettingsItem> settings)
        {
            var dictionary = new Dictionary<string, string>();
            foreach(var item in settings)
            {
                // Containers export nothing themselves; their children are flattened instead. A
                // container nested three levels deep reaches Add directly, its ("", "") pair is
                // dropped, and its children are not exported.
                if (item.GUIType == Primitives.Enums.SettingsType.Container)
                {
                    foreach (var settingsItem in ((SettingsContainer)item).Items)
                    {
                        if (settingsItem.GUIType == Primitives.Enums.SettingsType.Container)
                        {
                            foreach (var item1 in ((SettingsContainer)settingsItem).Items)
                            {
                                Add(dictionary, item1);
                            }
                        }
                        else
                        {
                            Add(dictionary, settingsItem);
                        }
                    }
                }
                else
                {
                    Add(dictionary, item);
                }
            }

            return dictionary;
        }

        private static void Add(Dictionary<string, string> dictionary, ISettingsItem item)
        {
             (var key, var value) = item.ToDictionary();
                // This drops groups, tabs, containers and other items that report an empty key.
                // When a key repeats, the last value seen wins.
                if (string.IsNullOrWhiteSpace(key))
                    return;

                dictionary[key] = value;
        }

        public static void LoadFromDictionary(this List<ZENTANOR.Core.Interfaces.ISettingsItem> settings, Dictionary<string, string> dictionarySettings)
        {
            foreach (var entry in dictionarySettings)
            {
                // Find searches only the top level, so items inside containers are never matched,
                // and the first item with that Field wins.
                var item = settings.Find(e => e.Field == entry.Key);
                if (item is not null)
                {
                    // GUI types that have no case here, such as Image and TextArea, are left
                    // unchanged.
                    switch (item.GUIType)
                    {
                        // Convert.ToSingle throws FormatException on a non-numeric string, which
                        // stops the remaining entries. Convert.ToBoolean accepts True or False in
                        // any letter case and throws on anything else.
                        case Primitives.Enums.SettingsType.Number: ((Number)item).Value = Convert.ToSingle(entry.Value, CultureInfo.InvariantCulture); break;
                        case Primitives.Enums.SettingsType.Text: ((Text)item).Value = entry.Value; break;
                        case Primitives.Enums.SettingsType.Toggle: ((Toggle)item).Value = Convert.ToBoolean(entry.Value); break;
                        case Primitives.Enums.SettingsType.Option: ((Option)item).Value = entry.Value; break;
                        case Primitives.Enums.SettingsType.FileBrowser: ((FileBrowser)item).Value = entry.Value; break;
                    }
                }
            }
        }
        public static float NumberFromSettings(this List<ISettingsItem> settings, string value)
        {
            // Throws NullReferenceException if no top-level item has that Field, and
            // InvalidCastException if the item found is not a Number.
            return ((Number)settings.Find(e => e.Field == value)!).Value;
        }

        public static string TextFromSettings(this List<ISettingsItem> settings, string value)
        {
            return ((Text)settings.Find(e => e.Field == value)!).Value;
        }
    }
}
