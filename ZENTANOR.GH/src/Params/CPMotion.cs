using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace ZENTANOR.GH.Params
{
    /// <summary>
    /// Represents a cell wrapper inside of Grasshopper environment.
    /// </summary>
    public class CPMotion : GH_Goo<ZENTANOR.Core.Interfaces.IMotion>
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
        public CPMotion()
        {
            // The CP wrappers use a random hash, not a content hash, so equal motions never share
            // a hash.
            Hash = System.Random.Shared.Next();
        }

        /// <summary>
        ///	The CP Constructor.
        /// </summary>
        public CPMotion(ZENTANOR.Core.Interfaces.IMotion motion)
        {
            // Any motion type other than LIN or CIRC leaves the summary empty. A null motion
            // throws here.
            if (motion.Type == Core.Primitives.Enums.CommandType.LIN)
            {
                ZENTANOR.Core.Primitives.Euler pos = ((Core.Commands.Motion.LIN)(object)motion).Target.Position.GetEuler();
                ToStringBuffer = $"LIN {{ X {pos.X:F3}, Y {pos.Y:F3}, Z {pos.Z:F3}, A {pos.A:F3}, B {pos.B:F3}, C {pos.C:F3}}}";
            }
            else if (motion.Type == Core.Primitives.Enums.CommandType.Circular)
            {
                Core.Commands.Motion.Circular circ = (Core.Commands.Motion.Circular)(object)motion;
                // Targets[1] is read as the via point and Targets[2] as the end point, so the list
                // needs at least three entries.
                ZENTANOR.Core.Primitives.Euler via = circ.Targets[1].Position.GetEuler();
                ZENTANOR.Core.Primitives.Euler target = circ.Targets[2].Position.GetEuler();
                ToStringBuffer = $"CIRC {{ X {target.X:F3}, Y {target.Y:F3}, Z {target.Z:F3}, A {target.A:F3}, B {target.B:F3}, C {target.C:F3}}} via {{ X {via.X:F3}, Y {via.Y:F3}, Z {via.Z:F3}, A {via.A:F3}, B {via.B:F3}, C {via.C:F3}}}";
            }

            Value = motion;
            // The hash is new on every construction, so an identical motion built again hashes
            // differently.
            Hash = System.Random.Shared.Next();
        }

        /// <summary>
        ///	The Copy Constructor.
        /// </summary>
        public CPMotion(CPMotion other) : base(other.Value)
        {
            Value = other.Value;
            // A copy gets a fresh random hash, unlike Command, whose copy keeps the original hash.
            Hash = System.Random.Shared.Next();
            ToStringBuffer = other.ToStringBuffer;
        }

        /// <summary>
        ///	Duplicates the cell.
        /// </summary>
        public override IGH_Goo Duplicate()
        {
            // An empty wrapper gives an empty copy; otherwise this goes through the value
            // constructor, which rebuilds the summary and draws a new hash.
            return Value == null ? new CPMotion() : new CPMotion(Value);
        }

        /// <summary>
        ///	Type description of the cell.
        /// </summary>
        public override string TypeDescription
        {
            get { return "CP Motion for ZENTANOR"; }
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
            get { return "ZENTANOR CP Motion"; }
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
    public class CPMotionParam : GH_PersistentParam<CPMotion>
    {
        /// <summary>
        ///	The constructor of the parameter.
        /// </summary>
        public CPMotionParam() : base("ZENTANOR CP Motion", "CP Motion", "Contains a CP motion for ZENTANOR", "Params", "Primitive")
        {
        }

        /// <summary>
        ///	The plural prompt method of a cell wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Plural(ref System.Collections.Generic.List<CPMotion> values)
        {
            return GH_GetterResult.cancel;
        }

        /// <summary>
        ///	The singular prompt method of a cell wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref CPMotion value)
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
            get { return new Guid("7d3fe864-746b-4804-aef2-14d2b19d8e19"); }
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
