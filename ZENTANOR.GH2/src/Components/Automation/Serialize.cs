/*
 * Builds a container task from a list of commands and optional text strings, converts it to the
 * gRPC task message and outputs it as a single JSON string. Data strings are stored in the task
 * under keys that are their list positions. The icon is built lazily, with a lock badge unless the
 * license is valid and not a community license.
 */
using Google.Protobuf;
using Grasshopper2.Components;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GRPC.Converters;
using System.Collections.Generic;

namespace ZENTANOR.GH2.Components.Automation
{
	/// <summary>
	/// ZENTANOR Component: Serialize
	/// GH2, .NET 8.
	/// </summary>
	[IoId("6dd0476e-ada1-4c6f-b649-7f50bab50592")]
	public sealed class Serialize : Component
	{
		private static IIcon? _icon;

		/// <summary>
		/// The icon is created on first access and kept in a static field, so the license state is
		/// read once per process, and later license changes do not alter it.
		/// </summary>
		protected override IIcon IconInternal =>
			_icon ??= CreateIcon();

		private static IIcon CreateIcon()
		{
			using var bmp = Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.serialize.png", typeof(Serialize));
			var license = Static.Configuration.LicenseState;
			// A null license state fails this property pattern and gets the locked icon.
			return license is { IsValid: true, IsCommunity: false }
				? AbstractIcon.FromBitmap(bmp)
				: AbstractIcon.FromBitmap(Static.BitmapOperations.OverlayLockBadge(bmp));
		}

		public Serialize()
			: base(new Nomen(
				name: "Serialize Commands",
				description: "Takes a list of commands as an input and returns it as a JSON string. Requires license.",
				category: "ZENTANOR",
				subcategory: "07 | Automation",
				order: 1,
				rank: Rank.Preview))
		{
		}

		public Serialize(IReader reader) : base(reader)
		{
		}

		protected override void AddInputs(InputAdder inputs)
		{
			inputs.AddGeneric(
				name: "ZENTANOR Commands",
				nickname: "CMDS",
				description: "ZENTANOR Commands to be serialized.",
				access: Grasshopper2.Parameters.Access.List,
				requirement: Grasshopper2.Parameters.Requirement.MustExist);
			inputs.AddText(
				name: "Optional Data",
				nickname: "DATA",
				description: "Optional data.",
				access: Grasshopper2.Parameters.Access.List,
				requirement: Grasshopper2.Parameters.Requirement.Optional);
		}

		protected override void AddOutputs(OutputAdder outputs)
		{
			outputs.AddText(
				name: "Serialized JSON",
				nickname: "JSON",
				description: "Commands serialized in JSON format.",
				access: Grasshopper2.Parameters.Access.Item);
		}

		protected override void Process(IDataAccess access)
		{
			// Get inputs
			access.GetItemArray(0, out ZENTANOR.Core.Interfaces.ICommand[] cmdArray);
			string[]? dataArray = null;
			// A missing or unreadable data input leaves dataArray null, and no data is written to
			// the task.
			try { access.GetItemArray(1, out dataArray); } catch { }

			// Create task
			ZENTANOR.Core.Commands.Task task = new ZENTANOR.Core.Commands.Task();
			task.TaskType = TaskType.Container;

			// Data
			if (dataArray != null)
			{
				// Keys are zero-based positions as strings: inputs "a", "b" become "0" → "a" and
				// "1" → "b".
				for (int i = 0; i < dataArray.Length; i++)
					task.Data.Data.Add(i.ToString(), dataArray[i]);
			}

			// Commands
			foreach (ZENTANOR.Core.Interfaces.ICommand cmd in cmdArray)
			{
				// Null entries are skipped, so the task can hold fewer commands than the input
				// list, or none.
				if (cmd != null)
					task.Commands.Add(cmd);
			}

			// Converted to the gRPC message so the JSON matches what Deserialize parses back with
			// JsonParser.
			ZENTANOR.GRPC.Task grpcTask = ToGRPCConverter.ToGRPC(task);
			// The whole task becomes one JSON text item on the single output.
			string taskAsJson = JsonFormatter.Default.Format(grpcTask);

			access.SetItem(0, taskAsJson);
		}
	}
}
