/*
 * Builds a partial settings JSON for a Core component, whose inputs are created at run time to
 * mirror that Core's settings. The output always holds a marker key with this component's instance
 * guid, plus one entry per wired input that has a non-empty value. A Core that receives this JSON
 * calls NotifyFromCore with the parsed overrides and its own settings. The guid then finds this
 * builder through a static registry of weak references, which is filled in AddedToDocument and
 * emptied in RemovedFromDocument. If the set of setting names is unchanged, only the input
 * descriptions are refreshed. Otherwise the inputs are rebuilt in a scheduled solution. Users
 * cannot add or remove inputs: that is allowed only while the component is being read from a file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using ZENTANOR.GH.Properties;

namespace ZENTANOR.GH.Components.Core
{
    /// <summary>
    /// Builds the partial JSON for a Core component's Settings Override input from variable
    /// value inputs, one per setting. Wiring a Core's "Settings Override" input into a Builder
    /// syncs its inputs to mirror that Core's driver settings, one input per setting, each
    /// described with the setting's stored value. Only wired, non-empty inputs end up in the
    /// JSON; every other setting keeps its stored value. Settings are not enumerated statically:
    /// each connected Core may expose a different set.
    /// </summary>
    public class SettingsOverrideBuilder : GH_Component, IGH_VariableParameterComponent
    {
        /// <summary>Reserved JSON key carrying the originating component's runtime guid.</summary>
        internal const string MarkerKey = "__zentanorSettingsOverride";

        /// <summary>
        /// Shared by every builder and keyed by InstanceGuid. The weak references mean an entry
        /// does not keep a deleted component alive; a collected target is simply treated as not
        /// found.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, WeakReference<SettingsOverrideBuilder>> Registry = new();

        /// <summary>
        /// Set only while Read runs, so the file loader can recreate the saved dynamic inputs.
        /// </summary>
        private bool reading;

        public SettingsOverrideBuilder()
            : base("Core Settings Override", "OVERRIDE",
                "Builds the partial JSON for a Core component's Settings Override input: enable " +
                "that input in the Core's right-click menu and wire this output into it. The " +
                "inputs then mirror the connected Core's driver settings — one per setting, " +
                "rebuilt whenever a Core with different settings is connected. Only wired inputs " +
                "with a non-empty value are written into the JSON; every other setting keeps its " +
                "stored value.",
                "ZENTANOR Preview", "01 | Core")
        {
        }

        /// <summary>
        /// No fixed inputs. RebuildInputs or file reading creates them.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Inputs are dynamic, mirroring the settings of whatever Core is connected downstream.
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Settings Override", "JSON",
                "Partial settings JSON — wire into a Core component's Settings Override input.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The marker is written even when no input has a value, so the bare output is an
            // object holding only the guid.
            var document = new Dictionary<string, object?>
            {
                // The guid lets a connected Core find and update this component.
                [MarkerKey] = InstanceGuid.ToString()
            };

            int overrides = 0;
            for (int i = 0; i < Params.Input.Count; i++)
            {
                IGH_Param param = Params.Input[i];
                IGH_Goo? goo = null;
                // An unwired input, or one with no value, is left out of the JSON, so that setting
                // keeps its stored value.
                if (!DA.GetData(i, ref goo) || goo is null)
                    continue;

                // Item access reads only the first value, so extra values are reported but
                // ignored.
                if (param.VolatileDataCount > 1)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"'{param.Name}': several values supplied; the Core uses the first override only.");

                object? value = ToJsonValue(goo);
                // Only blank strings count as empty. A false or 0 is kept as a real override.
                if (IsEmpty(value))
                    continue;

                // The input's Name is used as the setting key. For example, inputs speed=5 and
                // mode="" give the marker plus "speed":5, and the message reads "1 of 2
                // overridden".
                document[param.Name] = value;
                overrides++;
            }

            DA.SetData(0, JsonSerializer.Serialize(document));

            Message = Params.Input.Count == 0
                ? $"Wire into a Core's\nSettings Override input"
                : $"{overrides} of {Params.Input.Count} overridden";
        }

        private static bool IsEmpty(object? value) => value is string s && string.IsNullOrWhiteSpace(s);

        /// <summary>
        /// Explicit Grasshopper types are matched first. For any other goo, a cast to double is
        /// tried before bool, so a value that converts to both becomes a number. Then comes a
        /// string conversion, and finally ToString.
        /// </summary>
        private static object? ToJsonValue(IGH_Goo goo)
        {
            // Keep the value's native type so the JSON carries Bool/Int/Number/String rather than
            // everything stringified.
            return goo switch
            {
                GH_Boolean b => b.Value,
                GH_Integer i => i.Value,
                GH_Number n => n.Value,
                GH_String s => s.Value ?? string.Empty,
                _ when goo.CastTo(out double d) => d,
                _ when goo.CastTo(out bool flag) => flag,
                _ when GH_Convert.ToString(goo, out string? text, GH_Conversion.Both) => text,
                _ => goo.ToString() ?? string.Empty,
            };
        }

        /// <summary>Called with a Core's resolved settings; syncs the builder whose guid the
        /// overrides carry.</summary>
        internal static void NotifyFromCore(IReadOnlyDictionary<string, string> overrides,
            Dictionary<string, string> coreSettings)
        {
            if (overrides is null || coreSettings is null || coreSettings.Count == 0)
                return;
            // Overrides without a valid marker guid did not come from a builder and are ignored.
            if (!overrides.TryGetValue(MarkerKey, out string? guidText) ||
                !Guid.TryParse(guidText, out Guid instance))
                return;
            // Nothing is done if the builder was removed from its document or has been collected.
            if (!Registry.TryGetValue(instance, out WeakReference<SettingsOverrideBuilder>? reference) ||
                !reference.TryGetTarget(out SettingsOverrideBuilder? builder))
                return;

            var settings = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in coreSettings)
            {
                // Blank keys are dropped. If none remain, the method returns, so a Core reporting
                // only blank keys leaves the existing inputs as they are.
                if (!string.IsNullOrWhiteSpace(kv.Key))
                    settings[kv.Key] = kv.Value;
            }
            if (settings.Count == 0)
                return;

            builder.SyncFrom(settings);
        }

        private void SyncFrom(Dictionary<string, string> settings)
        {
            // Updating descriptions in place keeps the existing inputs and their wiring; the full
            // rebuild only runs when the setting set changes.
            bool compatible = Params.Input.Count == settings.Count &&
                              Params.Input.All(p => settings.ContainsKey(p.Name));
            // The set is the same when the counts match and every input name is a reported key. In
            // that case only the descriptions, which show each stored value, are refreshed.
            if (compatible)
            {
                foreach (IGH_Param param in Params.Input)
                    param.Description = DescriptionFor(param.Name, settings[param.Name]);
                return;
            }

            // The rebuild runs in a scheduled solution, requested from the UI thread.
            Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                var document = OnPingDocument();
                if (document is null)
                    return;
                // The inputs are changed in a callback run through ScheduleSolution, five
                // milliseconds later, rather than in the current call.
                document.ScheduleSolution(5, _ => RebuildInputs(settings));
            });
        }

        /// <summary>
        /// Inputs are removed back to front so that each removal does not shift the indices still
        /// to be visited. Inputs whose names remain are kept, along with their wires.
        /// </summary>
        private void RebuildInputs(Dictionary<string, string> settings)
        {
            // Only ever called from a scheduled solution.
            for (int i = Params.Input.Count - 1; i >= 0; i--)
            {
                if (!settings.ContainsKey(Params.Input[i].Name))
                    Params.UnregisterInputParameter(Params.Input[i], true);
            }

            int position = 0;
            foreach (KeyValuePair<string, string> kv in settings)
            {
                // A new input is inserted at its setting's position in the enumeration, clamped to
                // the current count. For example, with settings a, b, c and only b existing, a
                // goes to 0, b is updated, and c goes to min(2, 2) = 2.
                IGH_Param? existing = Params.Input.FirstOrDefault(p => p.Name == kv.Key);
                if (existing is null)
                    Params.RegisterInputParam(CreateInput(kv.Key, kv.Value), Math.Min(position, Params.Input.Count));
                else
                    existing.Description = DescriptionFor(kv.Key, kv.Value);
                position++;
            }

            // The parameter layout is announced and the display redrawn, then the solution is
            // expired so the new inputs are solved.
            Params.OnParametersChanged();
            OnDisplayExpired(true);
            ExpireSolution(false);
        }

        /// <summary>
        /// Each input is named after its setting key, which SolveInstance later writes as the JSON
        /// key. Inputs are optional and take one item.
        /// </summary>
        private static IGH_Param CreateInput(string key, string value)
        {
            return new Param_GenericObject
            {
                Name = key,
                NickName = key,
                Description = DescriptionFor(key, value),
                Access = GH_ParamAccess.item,
                Optional = true,
                MutableNickName = false,
            };
        }

        /// <summary>
        /// For example, key speed with an empty stored value gives "Overrides the 'speed' setting
        /// (stored value: empty). …".
        /// </summary>
        private static string DescriptionFor(string key, string value)
            => $"Overrides the '{key}' setting (stored value: " +
               (string.IsNullOrEmpty(value) ? "empty" : value) + "). Leave unwired or empty to keep it.";
        
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Registered under InstanceGuid, the same value written as the marker, so
            // NotifyFromCore can reach this instance.
            Registry[InstanceGuid] = new WeakReference<SettingsOverrideBuilder>(this);
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            Registry.TryRemove(InstanceGuid, out _);
            base.RemovedFromDocument(document);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            reading = true;
            try
            {
                // The finally block clears the flag even if reading throws, so insertion stays
                // locked afterwards.
                return base.Read(reader);
            }
            finally
            {
                reading = false;
            }
        }

        // IGH_VariableParameterComponent.
        public bool CanInsertParameter(GH_ParameterSide side, int index) => reading && side == GH_ParameterSide.Input;
        /// <summary>
        /// Outside reading, neither side allows insertion or removal, so inputs change only through
        /// RebuildInputs.
        /// </summary>
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => reading && side == GH_ParameterSide.Input;

        public IGH_Param CreateParameter(GH_ParameterSide side, int index) => new Param_GenericObject
        {
            Access = GH_ParamAccess.item,
            Optional = true,
            MutableNickName = false,
        };

        public bool DestroyParameter(GH_ParameterSide side, int index) => true;

        /// <summary>
        /// The same access, optional and nickname rules are reapplied to every input, including
        /// inputs restored from a file.
        /// </summary>
        public void VariableParameterMaintenance()
        {
            foreach (IGH_Param param in Params.Input)
            {
                param.Access = GH_ParamAccess.item;
                param.Optional = true;
                param.MutableNickName = false;
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.octonary;

        protected override System.Drawing.Bitmap Icon => Resources.variable;

        public override Guid ComponentGuid => new("3f8d2c6e-5a1b-4e97-8c4d-2b7f9e0a6d51");
    }
}
