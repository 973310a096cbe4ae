using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Parameters.Standard;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace ZENTANOR.GH2.Components.Core
{
	/// <summary>
	/// Builds the partial JSON "Settings Override" text for ZENTANOR Core components.
	/// Wire the single output into a Core component's Settings Override input (enable
	/// that input in the Core's input panel, Expert mode); the inputs mirror the
	/// connected Core's settings (rebuilt whenever a Core with different settings is
	/// connected). Only wired inputs with a non-empty value are written into the JSON,
	/// every other setting keeps its stored value.
	/// </summary>
	[IoId("3f8d2c6e-5a1b-4e97-8c4d-2b7f9e0a6d52")]
	public sealed class SettingsOverrideBuilder : Component, IRemovalAware
	{
		/// <summary>
		/// Weak references keep a deleted or closed builder from being held alive by a Core that
		/// still carries its id.
		/// </summary>
		private static readonly ConcurrentDictionary<string, WeakReference<SettingsOverrideBuilder>> Registry = new();
		/// <summary>
		/// Written into every output so the Core can find which builder produced its override.
		/// </summary>
		internal const string MarkerKey = "__zentanorSettingsOverride";

		private static IIcon _icon;

		protected override IIcon IconInternal => _icon ??= AbstractIcon.FromBitmap(
			Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.variable.png", typeof(SettingsOverrideBuilder)));

		public SettingsOverrideBuilder()
			: base(new Nomen(
				name: "Core Settings Override",
				description:
					"Builds the partial JSON for a Core component's Settings Override input: enable that input in " +
					"the Core's input panel (Expert) and wire this output into it. The inputs then mirror the " +
					"connected Core's driver settings — one per setting, rebuilt whenever a Core with different " +
					"settings is connected. Only wired inputs with a non-empty value are written into the JSON; " +
					"every other setting keeps its stored value.",
				category: "ZENTANOR",
				subcategory: "01 | Core",
				order: 8,
				rank: Rank.Preview))
		{
			Register();
		}

		public SettingsOverrideBuilder(IReader reader) : base(reader)
		{
			Register();
		}

		/// <summary>
		/// Keyed by InstanceId; a second instance with the same id replaces the first entry.
		/// </summary>
		private void Register() => Registry[InstanceId.ToString()] = new WeakReference<SettingsOverrideBuilder>(this);

		public void PrepareForRemoval(Grasshopper2.Undo.ActionList actions)
			=> Registry.TryRemove(InstanceId.ToString(), out _);

		protected override void AddInputs(InputAdder inputs)
		{
			// Start empty: the connected Core's settings drive the inputs (SyncFrom).
		}

		protected override void AddOutputs(OutputAdder outputs)
		{
			outputs.AddText(
				name: "Settings Override",
				nickname: "JSON",
				description: "Partial settings JSON — wire into a Core component's Settings Override input.",
				access: Grasshopper2.Parameters.Access.Item);
		}

		protected override void Process(IDataAccess access)
		{
			var overrides = new Dictionary<string, object>
			{
				[MarkerKey] = InstanceId.ToString()
			};

			for (int i = 0; i < Parameters.InputCount; i++)
			{
				object? value = null;
				// An input that cannot be read is treated as unwired.
				try { access.GetItem(i, out value); } catch { value = null; }
				if (value == null)
					continue;

				object jsonValue = ToJsonValue(value);
				if (IsEmpty(jsonValue))
					continue;

				// The key is the input name, which mirrors the Core setting name that it
				// overrides.
				overrides[Parameters.Input(i).Nomen.Name] = jsonValue;
			}

			// The marker is always present, so even with no wired inputs the output is a one-key
			// object, not an empty string.
			access.SetItem(0, JsonSerializer.Serialize(overrides));
		}

		private static bool IsEmpty(object value)
			=> value is string s && string.IsNullOrWhiteSpace(s);

		private static object ToJsonValue(object value) => value switch
		{
			bool b => b,
			int i => i,
			long l => l,
			float f => (double)f,
			double d => d,
			string s => s,
			_ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
		};

		/// <summary>
		/// Mirror a Core's fully resolved settings back onto the builder that produced its
		/// Settings Override, looked up via the "__zentanorSettingsOverride" key every output carries.
		/// </summary>
		internal static void NotifyFromCore(
			IReadOnlyDictionary<string, string>? overrides,
			Dictionary<string, string>? coreSettings)
		{
			// Without a marker, or with no settings, the builder is left as it is.
			if (overrides == null || coreSettings == null || coreSettings.Count == 0) return;
			if (!overrides.TryGetValue(MarkerKey, out string? builderId) || string.IsNullOrEmpty(builderId)) return;

			// A removed builder or one that has been collected is skipped.
			if (!Registry.TryGetValue(builderId, out var weak) || !weak.TryGetTarget(out var builder))
				return;

			var settings = new Dictionary<string, string>();
			foreach (var kvp in coreSettings)
			{
				if (!string.IsNullOrWhiteSpace(kvp.Key))
					settings[kvp.Key] = kvp.Value;
			}

			if (settings.Count == 0) return;
			builder.SyncFrom(settings);
		}

		private void SyncFrom(Dictionary<string, string> settings)
		{
			var current = new List<string>();
			for (int i = 0; i < Parameters.InputCount; i++)
				current.Add(Parameters.Input(i).Nomen.Name);

			// The names match regardless of order, so a Core feeding back the same settings never
			// triggers a rebuild, which would re-solve and loop.
			if (current.Count == settings.Count && current.All(settings.ContainsKey))
				return; // already mirrors this Core, nothing to do (no loop)

			// Parameter changes are made on the UI thread, and the re-solve is delayed rather than
			// started inside the current solution.
			Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
			{
				RebuildInputs(settings);
				Document?.Solution.DelayedExpire(this);
			}));
		}

		private void RebuildInputs(Dictionary<string, string> settings)
		{
			// Drop inputs the connected Core no longer has.
			for (int i = Parameters.InputCount - 1; i >= 0; i--)
			{
				string name = Parameters.Input(i).Nomen.Name;
				if (!settings.ContainsKey(name))
					Parameters.RemoveInput(i);
			}

			// Build the missing inputs as optional generic inputs and keep the existing ones
			// (and their wires) in place, so reconnecting another Core keeps what is still wired.
			int position = 0;
			foreach (var setting in settings)
			{
				if (IndexOfInput(setting.Key) < 0)
				{
					var generic = new GenericParameter(setting.Key, setting.Key, DescriptionFor(setting.Key, setting.Value), Grasshopper2.Parameters.Access.Item)
					{
						Requirement = Grasshopper2.Parameters.Requirement.Optional
					};
					// Clamped so that inserting after removals never targets a position past the
					// end of the inputs.
					Parameters.AddInput(generic, Math.Min(position, Parameters.InputCount));
				}
				position++;
			}
		}

		private int IndexOfInput(string name)
		{
			for (int i = 0; i < Parameters.InputCount; i++)
			{
				if (Parameters.Input(i).Nomen.Name == name)
					return i;
			}
			return -1;
		}

		private static string DescriptionFor(string key, string value)
			=> $"Overrides the '{key}' setting (stored value: {(string.IsNullOrEmpty(value) ? "empty" : value)}). Leave unwired or empty to keep it.";

		public override bool CanCreateParameter(Side side, int index) => false;
		public override bool CanRemoveParameter(Side side, int index) => false;

		public override void VariableParameterMaintenance()
		{
			// Inputs are driven by connected Core components, not by user adjustment.
			for (int i = 0; i < Parameters.InputCount; i++)
				Parameters.Input(i).Requirement = Grasshopper2.Parameters.Requirement.Optional;
		}
	}
}
