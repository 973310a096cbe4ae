using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZENTANOR.GH.Params
{
    /// <summary>
    /// Shared policy for the ZENTANOR parameters whose values are not saved with the
    /// file: messages for data that could not be restored, and a disabled
    /// replacement for the internalise context-menu item.
    /// </summary>
    internal static class NotPersisted
    {
        /// <summary>
        /// Builds the error text shown when an input arrives empty, for example after reopening a
        /// file, because ZENTANOR data is not saved.
        /// </summary>
        internal static string Message(string input, string producer)
        {
            return input + " could not be restored: internalised ZENTANOR data is not saved with the file. Reconnect " + producer + ".";
        }

        internal static string CollisionMessage(string input)
        {
            return Message(input, "the Collision Geometry Builder");
        }

        /// <summary>
        /// Reports an error on the component when the collision geometry wrapper
        /// holds no value. Returns whether the value is usable.
        /// </summary>
        internal static bool CollisionRestored(IGH_ActiveObject component, CollisionGeometry goo, string input)
        {
            // A null wrapper counts as usable; only a wrapper whose Value is null is reported. The
            // method adds an error to the component and returns false, so the caller can stop
            // solving.
            if (goo == null || goo.Value != null) return true;
            component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, CollisionMessage(input));
            return false;
        }

        internal static void AppendInternaliseItem(ToolStripDropDown menu)
        {
            // The item is added disabled (enabled is false) and has no click handler, so it only
            // shows the tooltip below. The cast relies on Menu_AppendItem returning a
            // ToolStripMenuItem.
            ToolStripMenuItem item = (ToolStripMenuItem) GH_DocumentObject.Menu_AppendItem(
                menu, "Internalise data", null, false);
            item.ToolTipText = "ZENTANOR data cannot be internalised: it is not saved with the file and comes back empty after reopening, copy/paste or undo. Keep the input connected.";
        }
    }

    /// <summary>
    ///	Represents a cell wrapper inside of Grasshopper environment.
    /// </summary>
    public class Command : GH_Goo<ZENTANOR.Core.Interfaces.ICommand>
    {
        /// <summary>
        /// Gets a buffered string of the type of the command.
        /// </summary>
        /// <returns> A buffered string of the type of the command. </returns>
        public string ToStringBuffer { get; private set; } = string.Empty;

        /// <summary>
        /// Hash value of the command.
        /// </summary>
        /// <returns> Hash value of the command. </returns>
        public int Hash { get; private set; }

        /// <summary>
        /// The default constructor.
        /// </summary>
        public Command()
        {
            // With no value there is no content to hash, so each empty command gets its own random
            // identity.
            Hash = ContentHash.Fallback();
        }

        /// <summary>
        ///	The Command Constructor.
        /// </summary>
        public Command(ZENTANOR.Core.Interfaces.ICommand command)
        {
            // Value is set before the summary is built. The switch below throws on a null command,
            // because command.Type is read with no null check.
            Value = command;

            switch(command.Type)
            {
                case Core.Primitives.Enums.CommandType.CPGroup:
                    // The cast through object relies on Type matching the concrete class. A
                    // mismatch throws InvalidCastException here.
                    Core.Commands.Motion.Groups.CPMotionGroup cpMotion = (Core.Commands.Motion.Groups.CPMotionGroup)(object)command;
                    ToStringBuffer = $"CP Motion Group: {cpMotion.CPMotions.Length} Cartesian motions";
                    break;
                case Core.Primitives.Enums.CommandType.PTPGroup:
                    Core.Commands.Motion.Groups.PTPMotionGroup ptpMotion = (Core.Commands.Motion.Groups.PTPMotionGroup)(object)command;
                    ToStringBuffer = $"PTP Motion Group: {ptpMotion.PTPMotions.Length} PTP motions";
                    break;
                case Core.Primitives.Enums.CommandType.InsertCode:
                    Core.Commands.Action.InsertCode insertCode = (Core.Commands.Action.InsertCode)(object)command;
                    // Joins the code lines without separators and keeps at most the first 20
                    // characters. For example, 45 characters become 20.
                    string insertCodeText = string.Concat(insertCode.Code);
                    insertCodeText = insertCodeText?.Substring(0, Math.Min(insertCodeText.Length, 20));
                    ToStringBuffer = "Insert Code: " + insertCodeText;
                    break;
                case Core.Primitives.Enums.CommandType.Hold:
                    Core.Commands.Action.Hold hold = (Core.Commands.Action.Hold)(object)command;
                    ToStringBuffer = "Wait for " + hold.Time.ToString() + " sec";
                    break;
                case Core.Primitives.Enums.CommandType.WaitForVariable:
                    Core.Commands.Action.WaitForVariable waitForVariable = (Core.Commands.Action.WaitForVariable)(object)command;
                    ToStringBuffer = "Wait for Variable " + waitForVariable.WaitVariable.Name;
                    break;
                case Core.Primitives.Enums.CommandType.SetVariable:
                    Core.Commands.Action.SetVariable setVariable = (Core.Commands.Action.SetVariable)(object)command;
                    ToStringBuffer = "Set Variable " + setVariable.VariableToSet.Name + " to " + setVariable.VariableToSet.State;
                    break;
                default:
                    ToStringBuffer = $"{command.Type}";
                    break;
            }

            // The hash is taken from the converted task payload, so equal commands get equal
            // hashes whatever their MetaData ids.
            Hash = ComputeContentHash(command);
        }

        /// <summary>
        ///	The Copy Constructor.
        /// </summary>
        public Command(Command other) : base(other.Value)
        {
            // The base constructor already set Value, so this assignment repeats it. The summary
            // and hash are copied, not recomputed.
            Value = other.Value;
            ToStringBuffer = other.ToStringBuffer;
            Hash = other.Hash;
        }

        /// <summary>
        /// Duplicates the command.
        /// </summary>
        public override IGH_Goo Duplicate()
        {
            return new Command(this);
        }

        /// <summary>
        /// Content hash of the command's converted task payload, or a fresh
        /// identity when the conversion fails.
        /// </summary>
        private static int ComputeContentHash(ZENTANOR.Core.Interfaces.ICommand command)
        {
            // Any failure in converting or hashing gives a fresh random identity instead of an
            // exception from the constructor.
            try
            {
                return ContentHash.OfMessage(ZENTANOR.GRPC.Converters.ToGRPCConverter.ToGRPCTaskPayload(command));
            }
            catch (Exception)
            {
                return ContentHash.Fallback();
            }
        }

        /// <summary>
        ///	Type description of the command.
        /// </summary>
        public override string TypeDescription
        {
            get { return "Command for ZENTANOR"; }
        }

        /// <summary>
        ///	The command read method.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            return base.Read(reader);
        }
        
        /// <summary>
        ///	The command write method.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            return base.Write(writer);
        }
    
        /// <summary>
        ///	Type name of the command.
        /// </summary>
        public override string TypeName
        {
            get { return "ZENTANOR Command"; }
        }

        /// <summary>
        ///	The to string method of the command.
        /// </summary>
        public override string ToString()
        {
            // Returns the summary built once in the constructor. An empty wrapper shows an empty
            // string.
            return ToStringBuffer;
        }
        
        public override bool IsValid
        {
            get
            {
                // A default-constructed or unrestored wrapper has a null Value and is reported
                // invalid.
                return Value != null;
            }
        }
    }

    /// <summary>
    ///	Represents a cell wrapper inside of a Grasshopper parameter.
    /// </summary>
    public class CommandParam : GH_PersistentParam<Command>
    {
        /// <summary>
        ///	The constructor of the parameter.
        /// </summary>
        public CommandParam() : base("ZENTANOR Command", "ZENTANOR Command", "Contains a command for ZENTANOR", "Params", "Primitive")
        {
        }

        /// <summary>
        ///	The plural prompt method of a cell wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Plural(ref List<Command> values)
        {
            // Cancelling means no value can be set from the parameter's own menu, so data must
            // come through a wire.
            return GH_GetterResult.cancel;
        }

        /// <summary>
        ///	The singular prompt method of a cell wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref Command value)
        {
            return GH_GetterResult.cancel;
        }

        /// <summary>
        /// Replaces the base class's Internalise data item with a disabled note,
        /// since the value is not saved with the file.
        /// </summary>
        protected override void Menu_AppendInternaliseData(System.Windows.Forms.ToolStripDropDown menu)
        {
            // Replaces the normal Internalise data item, because internalised values would come
            // back empty.
            NotPersisted.AppendInternaliseItem(menu);
        }

        /// <summary>
        /// The ComponentGuid of the parameter.
        /// </summary>
        public override Guid ComponentGuid
        {
            // This GUID identifies the parameter in saved files, so changing it breaks existing
            // definitions.
            get { return new Guid("2c80a759-7ec6-4bca-8a8c-55926d325558"); }
        }

        /// <summary>
        /// The exposure of the parameter.
        /// </summary>
        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.obscure; }
        }

        /// <summary>
        /// The icon representing the parameter.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get { return Properties.Resources.prccmd_param; }
        }
    }
}
