/*
 * Turns a JSON text into a list of robot commands and a list of text values. Process first checks
 * for a full license, then parses the text with protobuf's JsonParser into a gRPC Task. It
 * converts that Task with FromGRPCConverter and writes its commands to output 0 and its data
 * values to output 1. The icon is built once and shared by all instances.
 */
using Google.Protobuf;
using Grasshopper2.Components;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using ZENTANOR.GRPC.Converters;
using System.Collections.Generic;

namespace ZENTANOR.GH2.Components.Automation
{
	/// <summary>
	/// ZENTANOR Component: Deserialize
	/// GH2, .NET 8.
	/// </summary>
	[IoId("701b04d9-b0e3-4690-a3b5-17c6c6b3c72a")]
	public sealed class Deserialize : Component
	{
		/// <summary>
		/// Filled on first use and then reused, so the lock badge reflects the license state at
		/// that moment.
		/// </summary>
		private static IIcon? _icon;

		protected override IIcon IconInternal =>
			_icon ??= CreateIcon();

		private static IIcon CreateIcon()
		{
			using var bmp = Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.deserialize.png", typeof(Deserialize));
			var license = Static.Configuration.LicenseState;
			// A null license fails this pattern too, so it also gets the lock badge.
			return license is { IsValid: true, IsCommunity: false }
				? AbstractIcon.FromBitmap(bmp)
				: AbstractIcon.FromBitmap(Static.BitmapOperations.OverlayLockBadge(bmp));
		}

		public Deserialize()
			: base(new Nomen(
				name: "Deserialize Commands",
				description: "Takes a JSON string and turns it into a list of robot commands. Requires license.",
				category: "ZENTANOR",
				subcategory: "07 | Automation",
				order: 1,
				rank: Rank.Preview))
		{
		}

		public Deserialize(IReader reader) : base(reader)
		{
		}

		protected override void AddInputs(InputAdder inputs)
		{
			inputs.AddText(
				name: "Serialized JSON",
				nickname: "JSON",
				description: "Commands serialized in JSON format.",
				access: Grasshopper2.Parameters.Access.Item,
				requirement: Grasshopper2.Parameters.Requirement.Required);
		}

		protected override void AddOutputs(OutputAdder outputs)
		{
			outputs.AddGeneric(
				name: "ZENTANOR Commands",
				nickname: "CMDS",
				description: "ZENTANOR Commands.",
				access: Grasshopper2.Parameters.Access.List);
			outputs.AddText(
				name: "Optional Data",
				nickname: "DATA",
				description: "Optional data, such as simulation validity, job length etc.",
				access: Grasshopper2.Parameters.Access.List);
		}

		protected override void Process(IDataAccess access)
		{
			// Returns before reading the input, so both outputs stay empty.
			if (!Static.Configuration.HasFullLicense())
			{
				access.AddError("This component requires a full ZENTANOR license.");
				return;
			}

			// Get inputs
			access.GetItem(0, out string Input);

			// Deserialize into task
			var parser = new JsonParser(JsonParser.Settings.Default);
			ZENTANOR.GRPC.Task taskGRPC = parser.Parse<ZENTANOR.GRPC.Task>(Input);
			// Only the converted core Task is used below, not the gRPC object.
			ZENTANOR.Core.Commands.Task ZENTANORTask = FromGRPCConverter.FromGRPC(taskGRPC);

			// Get commands
			List<ZENTANOR.Core.Interfaces.ICommand> commands = new List<ZENTANOR.Core.Interfaces.ICommand>();
			foreach (ZENTANOR.Core.Interfaces.ICommand cmd in ZENTANORTask.Commands)
				commands.Add(cmd);
			// All commands go into a single twig, matching the list access of output 0.
			access.SetTwig(0, commands.ToArray());

			// Get data
			var dataList = new List<string>();
			// A missing or empty Data still sets output 1, as an empty twig.
			if (ZENTANORTask.Data != null)
			{
				if (ZENTANORTask.Data.Data.Count > 0)
				{
					// Keys are dropped, so DATA holds the values only.
					foreach (KeyValuePair<string, string> dataItem in ZENTANORTask.Data.Data)
						dataList.Add(dataItem.Value);
				}
			}
			access.SetTwig(1, dataList.ToArray());
		}
	}
}
