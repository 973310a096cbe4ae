using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace ZENTANOR.GH.Params
{
    /// <summary>
    /// Represents a cell wrapper inside of Grasshopper environment.
    /// </summary>
    public class PTPMotion : GH_Goo<ZENTANOR.Core.Interfaces.IMotion>
    {
        /// <summary>
        ///	Hash value of the cell.
        /// </summary>
        /// <returns> Hash value of the cell. </returns>
        public int Hash { get; private set; }

        /// <summary>
        /// Gets a buffered string of the type of the cell.
        /// </summary>
        /// <returns> A buffered string of the type of the cell. </returns>
        public string ToStringBuffer { get; private set; } = string.Empty;
        
        /// <summary>
        /// The default constructor.
        /// </summary>
        public PTPMotion()
        {
            // An empty PTP wrapper gets a random hash with no relation to any content.
            Hash = System.Random.Shared.Next();
        }

        /// <summary>
        ///	The PTP Constructor.
        /// </summary>
        public PTPMotion(ZENTANOR.Core.Interfaces.IMotion motion)
        {
            // Value is set before the summary, so it is already assigned if the type-specific
            // formatting below throws.
            Value = motion;

            if (motion.Type == Core.Primitives.Enums.CommandType.PTP)
            {
                Core.Commands.Motion.PTP ptp = (Core.Commands.Motion.PTP)(object)motion; 
                ZENTANOR.Core.Primitives.Euler pos = ptp.Target.Position.GetEuler();
                // S prints the target posture as it is, without the F3 formatting used for the
                // coordinates.
                ToStringBuffer = $"PTP {{ X {pos.X:F3}, Y {pos.Y:F3}, Z {pos.Z:F3}, A {pos.A:F3}, B {pos.B:F3}, C {pos.C:F3}, S {ptp.Target.Posture}}}";
            }
            else if (motion.Type == Core.Primitives.Enums.CommandType.Axis)
            {
                Core.Commands.Motion.Axis axis = (Core.Commands.Motion.Axis)(object)motion;
                // This reads six axis values by index, so AxisValues needs at least six entries or
                // it throws IndexOutOfRangeException.
                ToStringBuffer = $"AXIS {{ A1 {axis.Target.AxisValues[0]:F3}, A2 {axis.Target.AxisValues[1]:F3}, A3 {axis.Target.AxisValues[2]:F3}, A4 {axis.Target.AxisValues[3]:F3}, A5 {axis.Target.AxisValues[4]:F3}, A6 {axis.Target.AxisValues[5]:F3}}}";
            }

            // A random hash, not a content hash, so duplicates of the same PTP motion never
            // compare equal by hash.
            Hash = System.Random.Shared.Next();
        }

        /// <summary>
        ///	The Copy Constructor.
        /// </summary>
        public PTPMotion(PTPMotion other) : base(other.Value)
        {
            Value = other.Value;
            // The copy gets a fresh random hash rather than the original's.
            Hash = System.Random.Shared.Next();
            ToStringBuffer = other.ToStringBuffer;
        }

        /// <summary>
        ///	Duplicates the cell.
        /// </summary>
        public override IGH_Goo Duplicate()
        {
            // Copies through the copy constructor, so the summary is kept and a new hash
            // is drawn.
            return new PTPMotion(this);
        }

        /// <summary>
        ///	Type description of the cell.
        /// </summary>
        public override string TypeDescription
        {
            get { return "PTP Motion for ZENTANOR"; }
        }

        /// <summary>
        ///	The cell read method.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            return base.Read(reader);
        }

        /// <summary>
        ///	The cell write method.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            return base.Write(writer);
        }

        /// <summary>
        ///	Type name of the cell.
        /// </summary>
        public override string TypeName
        {
            get { return "ZENTANOR PTP Motion"; }
        }

        /// <summary>
        ///	The to string method of the cell.
        /// </summary>
        public override string ToString()
        {
            return ToStringBuffer;
        }


        public override bool IsValid
        {
            get
            {
                return Value != null;
            }
        }
    }

    /// <summary>
    ///	Represents a cell wrapper inside of a Grasshopper parameter.
    /// </summary>
    public class PTPMotionParam : GH_PersistentParam<PTPMotion>
    {
        /// <summary>
        ///	The constructor of the parameter.
        /// </summary>
        public PTPMotionParam() : base("ZENTANOR PTP Motion", "PTP Motion", "Contains a PTP motion for ZENTANOR", "Params", "Primitive")
        {
        }

        /// <summary>
        ///	The plural prompt method of a cell wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Plural(ref System.Collections.Generic.List<PTPMotion> values)
        {
            return GH_GetterResult.cancel;
        }

        /// <summary>
        ///	The singular prompt method of a cell wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref PTPMotion value)
        {
            return GH_GetterResult.cancel;
        }

        /// <summary>
        /// Replaces the base class's Internalise data item with a disabled note,
        /// since the value is not saved with the file.
        /// </summary>
        protected override void Menu_AppendInternaliseData(System.Windows.Forms.ToolStripDropDown menu)
        {
            NotPersisted.AppendInternaliseItem(menu);
        }

        /// <summary>
        /// The ComponentGuid of the parameter.
        /// </summary>
        public override Guid ComponentGuid
        {
            // This GUID identifies the parameter in saved files, so changing it breaks existing
            // definitions.
            get { return new Guid("1308a9fd-663a-49a3-b11d-58a71b13dfe3"); }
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
        protected override Bitmap Icon
        {
            get { return Properties.Resources.prccmd_param; }
        }
    }
}
