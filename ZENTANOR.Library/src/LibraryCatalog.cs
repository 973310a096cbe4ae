using Google.Protobuf;
using Google.Protobuf.Reflection;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Settings;
using ZENTANOR.GRPC;
using ZENTANOR.GRPC.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CartesianPosition = ZENTANOR.Core.Primitives.CartesianPosition;
using ExternalAxis = ZENTANOR.Core.Classes.ExternalAxis;

namespace ZENTANOR.Library
{
    /// <summary>
    /// One assembly walk over ZENTANOR.Library that describes its robot, driver and
    /// external-axis presets.
    /// </summary>
    public static class LibraryCatalog
    {
        private const string RobotsNamespace = "ZENTANOR.Library.Robots.";
        private const string DriversNamespace = "ZENTANOR.Library.Drivers.";
        private const string ExternalAxesNamespace = "ZENTANOR.Library.ExternalAxes.";

        /// <summary>
        /// Driver classes that exchange TCP with the controller (the online,
        /// real-time ones), as "&lt;vendor&gt;.&lt;Type&gt;" names.
        /// </summary>
        private static readonly HashSet<string> Online = new HashSet<string>(StringComparer.Ordinal)
        {
            "ABB.ABB_RWS_Driver",
            "NEURA.NEURA_RT_Driver",
            "LANDALIA.KSS_MXA_Driver",
            "UR.UR_RT_Driver",
            "LANDALIA.KSS_IOB_Driver",
            "LANDALIA.LANDALIA_Sunrise_Driver"
        };

        /// <summary>
        /// Name of a controller state variable and the values of it that mean the driver is actually
        /// commanding the robot. Only drivers whose state variable is actuating-vs-idle are listed;
        /// a driver with no entry gets no run-state variable.
        /// </summary>
        private static readonly Dictionary<string, (string Var, string[] ActiveValues)> RunState =
            new Dictionary<string, (string, string[])>(StringComparer.Ordinal)
        {
            // Keys must equal ClassOf output for the driver type, "<vendor>.<Type>", or the driver
            // silently gets no run-state variable.
            ["ABB.ABB_RWS_Driver"] = ("ABB RWS State", new[] { "Running" }),
            ["NEURA.NEURA_RT_Driver"] = ("NEURA State", new[] { "Streaming", "Following target" }),
            ["LANDALIA.KSS_MXA_Driver"] = ("mxA State", new[] { "Streaming", "Servoing" }),
            ["UR.UR_RT_Driver"] = ("UR State", new[] { "Streaming", "Queued" }),
            ["LANDALIA.LANDALIA_Sunrise_Driver"] = ("Sunrise State", new[] { "Running program", "Following target", "Queued" }),
        };

        /// <summary>
        /// This must match the assembly's embedded resource name exactly. A mismatch makes every
        /// build fall back to live presets.
        /// </summary>
        public const string PresetsResourceName = "ZENTANOR.Library.Catalog.presets.json";

        // Built once, on first use, and shared by every caller.
        private static readonly Lazy<DescribeLibraryReply> Built = new Lazy<DescribeLibraryReply>(Build, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        /// Where the presets of the build came from — "embedded" or "live".
        public static string PresetSource { get; private set; } = "";

        /// <summary>
        /// Unknown fields are ignored, so a snapshot holding fields this build does not know still
        /// parses instead of falling back to live construction.
        /// </summary>
        private static readonly JsonParser PresetsParser = new JsonParser(JsonParser.Settings.Default.WithIgnoreUnknownFields(true));

        /// <summary>Whether the driver is one of the library's online drivers.</summary>
        public static bool IsOnlineDriver(IRobotDriver driver)
        {
            if (driver == null) return false;
            Type type = driver.GetType();
            // The prefix check must come before ClassOf, whose Substring assumes the namespace
            // starts with the prefix.
            return (type.Namespace ?? "").StartsWith(DriversNamespace, StringComparison.Ordinal)
                && Online.Contains(ClassOf(type, DriversNamespace));
        }

        public static DescribeLibraryReply Describe(string driverClass = null)
        {
            DescribeLibraryReply built = Built.Value;
            // Each caller gets its own clone, so filtering or editing the reply never touches the
            // cached catalog that every later caller shares.
            DescribeLibraryReply reply = built.Clone();
            if (!string.IsNullOrWhiteSpace(driverClass))
            {
                string wanted = driverClass.Trim();
                // Filtering reads from the cached reply, not the clone. The match is exact and
                // ordinal after trimming, so "landalia.KSS_MXA_Driver" matches nothing. A null, empty
                // or whitespace class returns every driver.
                List<DriverPreset> kept = built.Drivers.Where(d => string.Equals(d.RobotDriverClass, wanted, StringComparison.Ordinal)).ToList();
                reply.Drivers.Clear();
                reply.Drivers.AddRange(kept);
                // With no match the reply still carries all robots and external axes, but an empty
                // driver list and this status instead of "OK".
                if (kept.Count == 0) reply.Status = "Unknown driver class: '" + wanted + "'";
            }
            return reply;
        }

        /// The driver class a catalog preset name belongs to, or null.
        public static string DriverClassOfName(string name)
        {
            // The first driver with this exact, case-sensitive name wins. Null is returned when no
            // driver has the name.
            return Built.Value.Drivers.FirstOrDefault(d => String.Equals(d.Name, name, StringComparison.Ordinal))?.RobotDriverClass;
        }

        private static string ClassOf(Type type, string prefix)
        {
            // Example: namespace "ZENTANOR.Library.Drivers.LANDALIA" and type "KSS_MXA_Driver" give
            // "LANDALIA.KSS_MXA_Driver". The namespace must start with the prefix, which is why every
            // caller checks the prefix first. A namespace shorter than the prefix makes Substring
            // throw.
            return (type.Namespace ?? "").Substring(prefix.Length) + "." + type.Name;
        }

        private static string VendorOf(Type type, string prefix)
        {
            string rest = (type.Namespace ?? "").Substring(prefix.Length);
            int dot = rest.IndexOf('.');
            // Example: the rest "LANDALIA" gives "LANDALIA", and "LANDALIA.Sub" also gives "LANDALIA". With no
            // dot, the whole rest is the vendor.
            return dot < 0 ? rest : rest.Substring(0, dot);
        }

        private static List<Type> LibraryTypes()
        {
            // Sorting by full name with ordinal comparison keeps the preset and driver order the
            // same on every run and machine, which keeps the snapshot text stable.
            return typeof(LibraryCatalog).Assembly.GetTypes()
                .Where(t => t.IsClass && t.IsPublic && !t.IsAbstract)
                .OrderBy(t => t.FullName, StringComparer.Ordinal)
                .ToList();
        }

        private static bool IsRobotType(Type type) =>
            (type.Namespace ?? "").StartsWith(RobotsNamespace, StringComparison.Ordinal)
            && typeof(IRobotProperties).IsAssignableFrom(type);

        private static bool IsDriverType(Type type) =>
            (type.Namespace ?? "").StartsWith(DriversNamespace, StringComparison.Ordinal)
            && typeof(IRobotDriver).IsAssignableFrom(type);

        private static bool IsExternalAxisType(Type type) =>
            (type.Namespace ?? "").StartsWith(ExternalAxesNamespace, StringComparison.Ordinal)
            && typeof(ExternalAxis).IsAssignableFrom(type);

        /// <summary>Builds the whole catalog: the robot and external-axis presets and every driver.</summary>
        private static DescribeLibraryReply Build()
        {
            Assembly assembly = typeof(LibraryCatalog).Assembly;
            DescribeLibraryReply reply = new DescribeLibraryReply()
            {
                Status = "OK",
                LibraryVersion = assembly.GetName().Version?.ToString() ?? ""
            };

            // The embedded snapshot carries the robot and external-axis presets.
            var presets = LoadEmbeddedPresets();
            // A snapshot with zero robots counts as missing, even if it holds external axes. In
            // that case both lists are rebuilt live together, so presets from the two sources are
            // never mixed.
            if (presets != null && presets.Robots.Count > 0) { PresetSource = "embedded"; }
            else
            {
                // Without the snapshot every preset is constructed live.
                Logging.WriteLine("Setup catalog: the embedded preset snapshot is missing or empty — constructing "
                    + "every preset instead. Regenerate it with `Test describe-library update`.");
                presets = BuildPresets();
                PresetSource = "live";
            }
            reply.Robots.AddRange(presets.Robots);
            reply.ExternalAxes.AddRange(presets.ExternalAxes);

            // Drivers are never read from the snapshot. Their online flag and run state come from
            // the tables in this class, and their settings come from live instances.
            foreach (Type type in LibraryTypes())
            {
                if (IsDriverType(type))
                {
                    DriverPreset driver = DriverOf(type);
                    if (driver != null) reply.Drivers.Add(driver);
                }
            }

            return reply;
        }

        /// <summary>The presets of the embedded snapshot, or null when the resource is missing or unparseable.</summary>
        public static DescribeLibraryReply LoadEmbeddedPresets()
        {
            try
            {
                using (Stream stream = typeof(LibraryCatalog).Assembly.GetManifestResourceStream(PresetsResourceName))
                {
                    // A missing resource and a parse failure both yield null, and Build treats
                    // both the same way.
                    if (stream == null) return null;
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return PresetsParser.Parse<DescribeLibraryReply>(reader.ReadToEnd());
                    }
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>All robot and external-axis presets, constructed live.</summary>
        public static DescribeLibraryReply BuildPresets()
        {
            DescribeLibraryReply reply = new DescribeLibraryReply();

            // The robot classes are independent of one another, so they are built in
            // parallel and added in type order to keep the reply deterministic.
            List<Type> all = LibraryTypes();
            List<Type> robotTypes = all.Where(IsRobotType).ToList();
            RobotPreset[] robots = new RobotPreset[robotTypes.Count];
            // Each iteration writes only its own slot, so the array needs no lock. Types that are
            // not presets leave a null, which is dropped below while type order is kept.
            Parallel.For(0, robotTypes.Count, i => { robots[i] = RobotOf(robotTypes[i]); });
            foreach (RobotPreset preset in robots) { if (preset != null) reply.Robots.Add(preset); }

            foreach (Type type in all)
            {
                if (IsExternalAxisType(type))
                {
                    ExternalAxisPreset axis = ExternalAxisOf(type);
                    if (axis != null) reply.ExternalAxes.Add(axis);
                }
            }

            return reply;
        }

        /// <summary>The canonical snapshot text: the presets of a reply, serialized as JSON.</summary>
        public static string FormatPresets(DescribeLibraryReply presets)
        {
            // Presets and nothing else.
            DescribeLibraryReply reply = new DescribeLibraryReply();
            // Drivers, status and version are left out, so the snapshot holds presets only.
            reply.Robots.AddRange(presets.Robots);
            reply.ExternalAxes.AddRange(presets.ExternalAxes);
            // Line endings are normalized and a single trailing newline is added, so the snapshot
            // text is identical on every platform and compares byte for byte.
            return new JsonFormatter(JsonFormatter.Settings.Default.WithIndentation("  ")).Format(reply)
                .Replace("\r\n", "\n") + "\n";
        }

        private static RobotPreset RobotOf(Type type)
        {
            // Anything without a parameterless constructor is not a robot preset.
            if (type.GetConstructor(Type.EmptyTypes) == null) return null;

            RobotPreset preset = new RobotPreset()
            {
                PresetRobotClass = ClassOf(type, RobotsNamespace),
                Vendor = VendorOf(type, RobotsNamespace)
            };

            // The class-level statics come first; a constructed instance fills in what they leave empty.
            preset.Name = type.GetProperty("StaticName", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string ?? "";
            // A missing static property, or one that is not a string, gives "", which leaves the
            // name to the instance or the type name.
            preset.ShortName = type.GetProperty("StaticShortName", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string ?? "";

            try
            {
                IRobotProperties instance = (IRobotProperties)Activator.CreateInstance(type);
                if (preset.Name.Length == 0) preset.Name = instance.Name ?? "";
                if (preset.ShortName.Length == 0) preset.ShortName = instance.ShortName ?? "";
                // AxisCount is the length of AxisCenter. If construction throws, AxisCount stays 0
                // and Solver stays unset, but the preset is still returned.
                preset.AxisCount = instance.AxisCenter?.Length ?? 0;
                preset.Solver = ToGRPCConverter.KinematicSolverClassName(instance.KinematicsSolver);
            }
            catch (Exception) { }

            // The type name is the last fallback, so Name and ShortName are never empty.
            if (preset.Name.Length == 0) preset.Name = type.Name;
            if (preset.ShortName.Length == 0) preset.ShortName = type.Name;

            return preset;
        }

        private static DriverPreset DriverOf(Type type)
        {
            // Anything without a parameterless constructor is not a driver, whatever it implements.
            if (type.GetConstructor(Type.EmptyTypes) == null) return null;

            string robotDriverClass = ClassOf(type, DriversNamespace);
            DriverPreset result = new DriverPreset()
            {
                RobotDriverClass = robotDriverClass,
                Vendor = VendorOf(type, DriversNamespace),
                Online = Online.Contains(robotDriverClass)
            };

            // The run-state variable and its busy values, where the driver has them.
            if (RunState.TryGetValue(robotDriverClass, out var cfg))
            {
                result.RunStateVariable = cfg.Var;
                result.BusyValues.AddRange(cfg.ActiveValues);
            }

            // The name and the settings schema come from a constructed instance; a driver that cannot be constructed is skipped.
            IRobotDriver driver;
            try
            {
                driver = (IRobotDriver)Activator.CreateInstance(type);
            }
            catch (Exception) { return null; }

            // Name falls back to the type name only when it is null. An empty name is kept.
            result.Name = driver.Name ?? type.Name;
            // Whether the driver requires a license.
            result.RequiresLicense = driver.RequiresLicense;
            IRobotDriverSettings driverSettings = driver.Settings;
            if (driverSettings != null)
            {
                // ConstructSettings runs only when the list is null or empty, so a driver that
                // filled its settings in its constructor keeps them.
                if (driverSettings.Settings == null || driverSettings.Settings.Count == 0)
                {
                    driverSettings.ConstructSettings();
                }
                result.Settings.AddRange(SchemaOf(driverSettings.Settings ?? new List<ISettingsItem>()));
            }

            // Dispose failures are ignored; the preset is already complete.
            try { driver.Dispose(); } catch (Exception) { }

            return result;
        }

        private static IEnumerable<SettingItem> SchemaOf(IEnumerable<ISettingsItem> items)
        {
            // The schema is read as a flat stream. A Tab sets the tab and clears any group. A
            // StartGroup sets the group with its visibility condition and license flag until the
            // matching EndGroup, which clears them but keeps the tab.
            string tab = "";
            string group = "";
            string whenField = "";
            string whenValue = "";
            bool groupLicense = false;
            foreach (ISettingsItem item in items)
            {
                switch (item)
                {
                    case Tab tabItem:
                        tab = tabItem.Label;
                        group = "";
                        whenField = "";
                        whenValue = "";
                        groupLicense = false;
                        break;
                    case StartGroup groupItem:
                        group = groupItem.Label;
                        whenField = groupItem.VisibleWhenField;
                        whenValue = groupItem.VisibleWhenValue;
                        groupLicense = groupItem.GroupRequiresLicense;
                        break;
                    case EndGroup _:
                        group = "";
                        whenField = "";
                        whenValue = "";
                        groupLicense = false;
                        break;
                    default:
                        // Items without a field, such as labels, produce no setting. This continue
                        // skips to the next item.
                        if (string.IsNullOrEmpty(item.Field)) continue;
                        SettingItem setting = new SettingItem()
                        {
                            Field = item.Field,
                            Label = item.Label ?? "",
                            Tooltip = item.Tooltip ?? "",
                            Tab = tab,
                            Group = group,
                            VisibleWhenField = whenField,
                            VisibleWhenValue = whenValue,
                            GroupRequiresLicense = groupLicense
                        };
                        switch (item)
                        {
                            case Text text:
                                setting.Kind = SettingKind.Text;
                                setting.DefaultValue = text.Value ?? "";
                                setting.Unit = text.Unit ?? "";
                                break;
                            case Number number:
                                setting.Kind = SettingKind.Number;
                                // The constructors' values are invariant-culture literals.
                                setting.DefaultValue = number.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                setting.Unit = number.Unit ?? "";
                                break;
                            case Option option:
                                setting.Kind = SettingKind.Option;
                                setting.DefaultValue = option.Value ?? "";
                                setting.Options.AddRange(option.Options ?? new List<string>());
                                setting.Dropdown = option.UseDropDown;
                                break;
                            case Toggle toggle:
                                setting.Kind = SettingKind.Toggle;
                                // Produces "True" or "False".
                                setting.DefaultValue = toggle.Value.ToString();
                                break;
                            case FileBrowser file:
                                setting.Kind = SettingKind.FilePath;
                                setting.DefaultValue = file.Value ?? "";
                                setting.Unit = file.Unit ?? "";
                                setting.SelectFolder = file.SelectFolder;
                                break;
                            case TextArea area:
                                setting.Kind = SettingKind.TextArea;
                                setting.DefaultValue = area.Value ?? "";
                                break;
                            case Image image:
                                setting.Kind = SettingKind.ImagePath;
                                setting.DefaultValue = image.Value ?? "";
                                break;
                            default:
                                // Item kinds not listed here are left out of the schema rather
                                // than sent without a kind.
                                continue;
                        }
                        yield return setting;
                        break;
                }
            }
        }

        private static ExternalAxisPreset ExternalAxisOf(Type type)
        {
            ExternalAxis prototype;
            try
            {
                // With no position passed, a position-taking constructor receives
                // DefaultExternalAxisPosition, so the preset's DefaultPosition reflects that
                // default.
                prototype = ConstructExternalAxis(type, null) ?? throw new InvalidOperationException("no usable constructor");
            }
            catch (Exception) { return null; } // A type with no usable constructor is not a preset

            ExternalAxisPreset preset = new ExternalAxisPreset()
            {
                PresetExternalAxisClass = ClassOf(type, ExternalAxesNamespace),
                Vendor = VendorOf(type, ExternalAxesNamespace),
                Name = prototype.Name ?? type.Name,
                ShortName = prototype.ShortName ?? type.Name,
                ExternalAxisType = ToGRPCConverter.ToGRPC(prototype.AxisType)
            };
            preset.RangeMin.AddRange(prototype.RangeMin ?? Array.Empty<float>());
            preset.RangeMax.AddRange(prototype.RangeMax ?? Array.Empty<float>());
            preset.Speed.AddRange(prototype.Speed ?? Array.Empty<float>());
            // DefaultPosition is left unset when the axis has no position.
            if (prototype.Position != null) preset.DefaultPosition = ToGRPCConverter.ToGRPC(prototype.Position);

            return preset;
        }

        /// <summary>
        /// The position a library axis gets when the caller brings none.
        /// </summary>
        public static CartesianPosition DefaultExternalAxisPosition() => new CartesianPosition(1500f, 0f, 500f, 0f, 0f, 0f);

        /// <summary>
        /// Construct a library external axis by the class path Describe reports
        /// ("TestDevice.TestDevice_slide"), carrying the caller's position;
        /// null when there is no such type or no usable constructor.
        /// </summary>
        public static ExternalAxis ConstructExternalAxis(string presetExternalAxisClass, CartesianPosition position)
        {
            // The assembly-qualified name is resolved in ZENTANOR.Library only, under the external-axes
            // namespace. Type.GetType returns null when nothing is found, which becomes a null
            // result here.
            Type type = Type.GetType(ExternalAxesNamespace + presetExternalAxisClass + ", ZENTANOR.Library");
            return type is null ? null : ConstructExternalAxis(type, position);
        }

        /// <summary>
        /// Prefers a constructor that takes a position; otherwise falls back to the parameterless
        /// constructor and sets the position afterwards.
        /// </summary>
        private static ExternalAxis ConstructExternalAxis(Type type, CartesianPosition position)
        {
            // Only concrete ExternalAxis types are constructed, so no other class in the assembly
            // can be created by name.
            if (!typeof(ExternalAxis).IsAssignableFrom(type) || type.IsAbstract) return null;
            var withPosition = type.GetConstructor(new[] { typeof(CartesianPosition) });
            // A null position becomes the default, here (1500, 0, 500, 0, 0, 0).
            if (withPosition != null) return (ExternalAxis)withPosition.Invoke(new object[] { position ?? DefaultExternalAxisPosition() });
            var parameterless = type.GetConstructor(Type.EmptyTypes);
            if (parameterless == null) return null;
            ExternalAxis axis = (ExternalAxis)parameterless.Invoke(null);
            // With a null position, the parameterless constructor keeps whatever position it set
            // itself.
            if (position != null) axis.Position = position;
            return axis;
        }
    }
}
