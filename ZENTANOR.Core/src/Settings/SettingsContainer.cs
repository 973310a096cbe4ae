/*
 * Settings entry that groups child items under a label. It exports no value itself;
 * Methods.ToDictionary descends into Items instead.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Settings
{
    public class SettingsContainer : ISettingsItem
    {
        public string Tooltip { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Field { get; set; } = string.Empty;
        public bool IsOpen { get; set; }
        public ISettingsItem? ReferenceItem { get; set; }
        public List<ISettingsItem> Items { get; set; } = new();
        public SettingsType GUIType
        {
            get { return SettingsType.Container; }
        }

        public string ToString
        {
            get { return Label; }
        }
        public (string, string) ToDictionary()
        {
            return ("", ""); // NOOP
        }

        public ISettingsItem Clone()
        {
            // Items gets a new list, so the clone never shares the original's list.
            SettingsContainer newContainerItem = new SettingsContainer()
            {
                Label = Label,
                Tooltip = Tooltip,
                Field = Field,
                Items = new(),
            };

            foreach (var item in Items)
            {
                // Each child is copied through its own Clone, so nested containers are copied
                // recursively.
                newContainerItem.Items.Add(item.Clone());
            }

            return newContainerItem;
        }
    }
}
