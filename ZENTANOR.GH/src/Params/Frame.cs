/*
 * Wraps a core CartesianPosition as Grasshopper data and supplies the parameter that carries it.
 * Each Frame draws a fresh random Hash whenever it is constructed, including by duplication, so
 * the number identifies the instance and not its position. Serialisation defers to the base type,
 * and the parameter cancels its pick prompts and appends NotPersisted's internalise item, as the
 * collision geometry parameter does.
 */
using ZENTANOR.Core.Primitives;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZENTANOR.GH.Params
{
    /// <summary>
    /// Data type for ZENTANOR Cartesian frames.
    /// </summary>
    public class Frame : GH_Goo<CartesianPosition>
    {
        /// <summary>
        /// Random for each instance, so two frames holding the same position usually carry
        /// different numbers, and a duplicate does not keep the original's.
        /// </summary>
        public int Hash { get; private set; }

        public Frame()
        {
            Hash = Random.Shared.Next();
        }
        public Frame(CartesianPosition result)
        {
            _ = Value;
            Value = result;
            Hash = Random.Shared.Next();
        }

        /// <summary>
        /// Duplication constructor.
        /// </summary>
        /// <param name="other">ZENTANOR frame to duplicate.</param>
        public Frame(Frame other) : base(other.Value)
        {
            // The duplicate gets its own random Hash instead of other.Hash.
            Hash = Random.Shared.Next();
        }

        public override IGH_Goo Duplicate()
        {
            // Goes through the value constructor, not the Frame-copying one, so the duplicate
            // wraps the same Value and receives a new random Hash.
            return new Frame(Value);
        }

        public override string TypeDescription
        {
            get { return "ZENTANOR Cartesian Frame"; }
        }

        public override bool Read(GH_IReader reader)
        {
            return base.Read(reader);
        }

        public override bool Write(GH_IWriter writer)
        {
            return base.Write(writer);
        }

        public override string TypeName => "ZENTANOR Cartesian Frame";

        public override string ToString()
        {
            if (Value != null)
            {
                return "ZENTANOR Cartesian Frame " + Value.Id;
            }
            else
            {
                // A null value shows this text, since ZENTANOR data is not written with the file.
                return "ZENTANOR Cartesian Frame (not restored: ZENTANOR data is not saved with the file)";
            }
        }

        /// <summary>
        /// Only a null Value is invalid.
        /// </summary>
        public override bool IsValid
        {
            get { return Value != null; }
        }
    }

    /// <summary>
    /// Grasshopper parameter for ZENTANOR Cartesian frame data.
    /// </summary>
    public class FrameParam : GH_PersistentParam<Frame>
    {
        public FrameParam() : base("ZENTANOR Cartesian Frame", "Cartesian Frame",
            "Contains a Cartesian frame used in ZENTANOR.",
            "Params", "Primitive")
        { }


        /// <summary>
        /// Returning cancel means the set-one and set-multiple menu actions produce no frames.
        /// </summary>
        protected override GH_GetterResult Prompt_Plural(ref List<Frame> values)
        {
            return GH_GetterResult.cancel;
        }

        protected override GH_GetterResult Prompt_Singular(ref Frame value)
        {
            return GH_GetterResult.cancel;
        }

        protected override void Menu_AppendInternaliseData(ToolStripDropDown menu)
        {
            NotPersisted.AppendInternaliseItem(menu);
        }

        public override Guid ComponentGuid { get { return new Guid("f6afaa3f-187b-4241-ab7c-7b33a0031fb2"); } }
        public override GH_Exposure Exposure => GH_Exposure.obscure;
        protected override Bitmap Icon => ZENTANOR.GH.Properties.Resources.pln;
    }
}
