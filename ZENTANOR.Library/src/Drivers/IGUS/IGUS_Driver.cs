using ZENTANOR.Library.Drivers.LANDALIA;
using ZENTANOR.Library.Solvers.LANDALIA;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Primitives.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Library.Drivers.IGUS
{
	public class IGUS_Driver : KSS_KRL_Driver
	{
		public override AxisOffset AxisOffset { get; } = new AxisOffset(new float[6] { 0, -90, 0, 0, 0, 0 }, new float[6] { -1, 1, 1, -1, 1, -1 });

		public IGUS_Driver() => Settings = new IGUS_Settings();

		public override string Name => "IGUS_IRC";

		/// <summary>
		/// Refuses tasks holding commands the iRC program cannot express before simulating them.
		/// </summary>
		public override async Task<SimulationResult> AddTask(Task task)
		{
			// An empty or null task skips the check and goes straight to the base simulation.
			string? unsupported = task != null && task.Commands.Count > 0 ? IgusIrc.FirstUnsupportedCommand(task) : null;
			if (unsupported != null)
			{
				string message = $"The igus iRC program cannot express {unsupported} yet; remove it from the task.";
				Logging.WriteLine(message, Robot?.ID ?? "");
				return new SimulationResult { IsValid = false, Data = new MetaData("Error", message) };
			}

			return await base.AddTask(task);
		}

		protected override void ConfigureSolverSettings(LANDALIA_6DOF_Settings solverSettings, KSS_KRL_Settings kssSettings)
		{
			// These settings are fixed for this controller; the KSS settings passed in are not
			// consulted.
			solverSettings.BlendRule = BlendRule.Default;
			solverSettings.IntegerJointSpeedPercent = true;
		}

		/// <summary>
		/// GripperType names one tool for the whole program, so every motion must use the same tool.
		/// </summary>
		protected override string? ValidateProcessedTask(Task task)
		{
			string? first = null;
			foreach (string tool in IgusIrc.MotionTools(task))
			{
				// Compared with ordinal case, so "Tool1" and "tool1" count as a tool change.
				first ??= tool;
				if (!string.Equals(first, tool, StringComparison.Ordinal))
					return $"The igus iRC program cannot express a tool change from '{first}' to '{tool}': " +
						"its GripperType selects one tool for the whole program. Use the same tool throughout the task.";
			}

			return null;
		}

		/// <summary>
		/// One .xml program.
		/// </summary>
		protected override List<ProgramFile> BuildProgramFiles(string code, KSS_KRL_Settings settings)
		{
			List<ProgramFile> ret = new();
			// Empty code gives no files rather than an empty program.
			if (!string.IsNullOrEmpty(code))
				ret.Add(new ProgramFile(ProgramFile.SanitiseName(settings.ProgramName, "kukaprc_project") + ".xml", code));
			return ret;
		}

		/// <inheritdoc />
		public override Task<string> GenerateKRL(Task task, KSS_KRL_Settings settings, AxisOffset axisOffset)
		{
			IGUSCodeGeneration codeGen = new() { offset = axisOffset };
			// The warnings list of this generator is exposed, so warnings added during generation
			// show up on the driver.
			this.CodeGenerationWarnings = codeGen.Warnings;

			// Each instruction string must parse as a single XML element, or XElement.Parse
			// throws.
			XElement program = new XElement("Program", IgusIrc.Header(Robot?.Properties?.Instance, IgusIrc.GripperType(task)));
			foreach (string instruction in codeGen.taskToString(task))
				program.Add(XElement.Parse(instruction));

			// Every line after the header is numbered in file order.
			int nr = 0;
			// Numbering starts at 1 and covers every top-level element except the header.
			foreach (XElement line in program.Elements().Where(e => e.Name != "Header"))
				line.SetAttributeValue("Nr", ++nr);

			return System.Threading.Tasks.Task.FromResult(IgusIrc.Serialize(program));
		}
	}

	/// <summary>
	/// The igus REBEL 6-DOF program format.
	/// </summary>
	public static class IgusIrc
	{
		public const string Software = "iRC V902-15-000";

		private const string ConditionHelp = "(conditions and waits take a boolean input whose name ends with its number, e.g. DIn1, or a GSig signal)";

		public static string RobotType(string? presetInstance)
			=> string.Equals(presetInstance, "IGUS.IGUS_ReBel03", StringComparison.Ordinal)
				? "REBEL-6DOF-03" : "REBEL-6DOF-01";

		public static XElement Header(string? presetInstance, string gripperType = "")
			=> new("Header",
				new XAttribute("RobotName", "igus REBEL-6DOF"),
				new XAttribute("RobotType", RobotType(presetInstance)),
				new XAttribute("GripperType", gripperType),
				new XAttribute("Software", Software),
				new XAttribute("VelocitySetting", "0"));

		/// <summary>
		/// UTF-8 with no byte order mark, CRLF line ends and four-space indentation.
		/// </summary>
		public static string Serialize(XElement program)
		{
			XmlWriterSettings settings = new()
			{
				Encoding = new UTF8Encoding(false),
				Indent = true,
				IndentChars = "    ",
				NewLineChars = "\r\n",
				NewLineHandling = NewLineHandling.Replace,
			};

			using MemoryStream stream = new();
			using (XmlWriter writer = XmlWriter.Create(stream, settings))
				new XDocument(new XDeclaration("1.0", "utf-8", null), program).Save(writer);

			// The writer leaves no newline after the last element, so one CRLF is added to end the
			// file.
			return new UTF8Encoding(false).GetString(stream.ToArray()) + "\r\n";
		}

		/// <summary>The tool of the task's first PTP or CP motion.</summary>
		public static string GripperType(Task? task)
		{
			string? tool = task == null ? null : MotionTools(task).FirstOrDefault();
			// A tool of "0", blank or absent leaves GripperType empty; otherwise ".xml" is
			// appended once, e.g. "Gripper" becomes "Gripper.xml".
			if (string.IsNullOrWhiteSpace(tool) || tool == "0")
				return "";

			return tool.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? tool : tool + ".xml";
		}

		/// <summary>Every motion's tool, in program order.</summary>
		internal static IEnumerable<string> MotionTools(Task task)
		{
			foreach (ICommand command in task.Commands)
			{
				// Empty motion groups are skipped, so their tool never counts toward a tool
				// change.
				if (command is PTPMotionGroup { PTPMotions: { Length: > 0 } })
					yield return ((PTPMotionGroup)command).ToolID;
				else if (command is CPMotionGroup { CPMotions: { Length: > 0 } })
					yield return ((CPMotionGroup)command).ToolID;
				else if (command is Task subtask)
					foreach (string tool in MotionTools(subtask))
						yield return tool;
				else if (command is IfElse branch)
				{
					// Both branches and loop bodies count, whichever path runs, so a tool change
					// in any branch is refused.
					foreach (string tool in MotionTools(branch.IfTrue))
						yield return tool;
					foreach (string tool in MotionTools(branch.IfFalse))
						yield return tool;
				}
				else if (command is While loop)
					foreach (string tool in MotionTools(loop.Body))
						yield return tool;
			}
		}

		/// <summary>
		/// A number rounded to three decimals in the invariant culture, without negative zero.
		/// </summary>
		public static string Number(double value)
		{
			double rounded = Math.Round(value, 3);
			// Clears negative zero, e.g. -0.0004 rounds to -0 and is written "0" instead of "-0".
			if (rounded == 0) rounded = 0;
			// "0.###" drops trailing zeros, e.g. 1.5 becomes "1.5" and 2.0 becomes "2".
			return rounded.ToString("0.###", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The target expressed about the arm's base rather than the world.
		/// </summary>
		public static Euler InRobotCoordinates(CartesianTarget target, IMotionGroup motionGroup)
		{
			Matrix4x4 baseFrame = motionGroup.Base.BaseFrame.GetMatrix();
			// With an identity base the target is used as given; otherwise it is multiplied by the
			// base matrix.
			return baseFrame.IsIdentity
				? target.Position.GetEuler()
				: new Euler(Matrix4x4.Multiply(target.Position.Matrix, baseFrame));
		}

		/// <summary>
		/// The channel form shared by conditions and output writes: GSig names keep GSig,
		/// all others take the hardware prefix, followed by the number the name ends with.
		/// </summary>
		private static string? Signal(string? name, string hardwarePrefix)
		{
			int? index = ZENTANOR.Library.Drivers.LANDALIA.SunriseXml.LastInteger(name);
			if (index == null)
				return null;

			string number = index.Value.ToString(CultureInfo.InvariantCulture);
			// The prefix test ignores case and leading space, so " gsig3" becomes "GSig3".
			if ((name ?? "").Trim().StartsWith("GSig", StringComparison.OrdinalIgnoreCase))
				return "GSig" + number;

			return hardwarePrefix + number;
		}

		/// <summary>A signal whose value is written rather than read.</summary>
		public static string? OutputChannel(Variable? variable, out bool state)
		{
			state = false;
			// Only boolean variables map to channels; for anything else the state stays false.
			if (variable?.Type != VariableType.Bool)
				return null;

			string? channel = Signal(variable.Name, "DOut");
			if (channel == null)
				return null;

			state = variable.GetStateBool();
			return channel;
		}

		/// <summary>A condition or wait: GSig<number> for global signals, DIn<number> for the rest.</summary>
		public static string? Condition(Variable? variable, bool negate = false)
		{
			if (variable?.Type != VariableType.Bool)
				return null;

			string? signalVariable = Signal(variable.Name, "DIn");
			if (signalVariable == null)
				return null;

			bool value = variable.GetStateBool();
			// The value and negate flag combine: a true value without negate, or a false value
			// with it, reads plainly; the other two cases get a leading "!".
			return (value != negate ? "" : "!") + signalVariable;
		}

		/// <returns>The first unsupported command's description, or null when the task is within support.</returns>
		public static string? FirstUnsupportedCommand(Task? task)
		{
			if (task == null)
				return null;

			foreach (ICommand command in task.Commands)
			{
				string? reason = FirstUnsupportedCommand(command);
				if (reason != null)
					return reason;
			}

			return null;
		}

		private static string? FirstUnsupportedCommand(ICommand command)
		{
			switch (command)
			{
				case SplineMotionGroup:
					return "spline motions";

				// A wait is rejected when its variable cannot become a condition, including a null
				// variable.
				case WaitForVariable wait when Condition(wait.WaitVariable) == null:
					return $"the wait for '{wait.WaitVariable?.Name}' " + ConditionHelp;

				case IfElse branch:
					{
						if (Condition(branch.Condition) == null)
							return $"the IF/ELSE on '{branch.Condition?.Name}' " + ConditionHelp;

						// The first unsupported command in the true branch is reported before any
						// in the false branch.
						return FirstUnsupportedCommand(branch.IfTrue) ?? FirstUnsupportedCommand(branch.IfFalse);
					}

				case While loop:
					{
						if (Condition(loop.Condition) == null)
							return $"the WHILE on '{loop.Condition?.Name}' " + ConditionHelp;

						return FirstUnsupportedCommand(loop.Body);
					}

				case End:
					return "an END (program stop)";

				// Comment blocks are allowed; only executable custom code is refused, and the
				// message shows its first line.
				case InsertCode insertCode when !insertCode.IsComment:
					return $"custom code (\"{(insertCode.Code != null && insertCode.Code.Count > 0 ? insertCode.Code[0] : "")}\")";

				// A set with a null variable passes this check.
				case SetVariable set when set.VariableToSet != null && OutputChannel(set.VariableToSet, out _) == null:
					return $"setting '{set.VariableToSet.Name}' " +
						"(only boolean outputs whose name ends with their number, e.g. DOut1, or GSig signals become an iRC Output)";

				case Task subTask:
					return FirstUnsupportedCommand(subTask);
			}

			return null;
		}
	}
}
