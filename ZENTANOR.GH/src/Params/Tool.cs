using System.Drawing;
using System.Collections.Concurrent;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino.DocObjects;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;
using System;

namespace ZENTANOR.GH.Params
{
    /// <summary>
    ///	Represents a tool wrapper inside of Grasshopper environment.
    /// </summary>
    public class Tool : GH_Goo<ZENTANOR.Core.Classes.Tool>
    {
        /// <summary>
        ///	Hash value of the tool.
        /// </summary>
        /// <returns> Hash value of the tool. </returns>
        public int Hash { get; set; }

        /// <summary>
        ///	The default constructor.
        /// </summary>
        public Tool()
        {
            // An empty tool wrapper gets a random identity until it holds a value.
            Hash = ContentHash.Fallback();
        }

        /// <summary>
        ///	The Tool Constructor.
        /// </summary>
        public Tool(ZENTANOR.Core.Classes.Tool tool)
        {
            Value = tool;
            // Content hash with MetaData ids cleared, so tools that differ only in id hash the
            // same.
            Hash = ComputeContentHash(tool);
        }

        /// <summary>
        ///	The Copy Constructor.
        /// </summary>
        public Tool(Tool other) : base(other.Value) 
        {
            // The hash is copied rather than recomputed, so the copy needs no new message
            // conversion.
            Hash = other.Hash;
        }

        /// <summary>
        ///	Duplicates the tool.
        /// </summary>
        public override IGH_Goo Duplicate()
        {
            return new Tool(this);
        }

        /// <summary>
        ///	FNV-1a hash of the converted tool message, with the per-instance
        ///	MetaData ids normalised.
        /// </summary>
        private static int ComputeContentHash(ZENTANOR.Core.Classes.Tool tool)
        {
            try
            {
                // A null tool hashes to 0. A failed conversion gives a random value instead.
                if (tool == null) return 0;
                // OfMessage clears ids on the converted message, not on the tool itself.
                return ContentHash.OfMessage(ZENTANOR.GRPC.Converters.ToGRPCConverter.ToGRPC(tool));
            }
            catch (Exception)
            {
                return ContentHash.Fallback();
            }
        }

        /// <summary>
        ///	Type description of the tool.
        /// </summary>
        public override string TypeDescription
        {
            get { return "Tool for ZENTANOR"; }
        }

        /// <summary>
        ///	The tool read method.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            return base.Read(reader);
        }

        /// <summary>
        ///	The tool write method.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            return base.Write(writer);
        }
    
        /// <summary>
        ///	Type name of the tool.
        /// </summary>
        public override string TypeName
        {
            get { return "ZENTANOR Tool"; }
        }
    
        /// <summary>
        ///	The to string method of the tool.
        /// </summary>
        public override string ToString()
        {
            // An unrestored tool shows the not-saved note instead of a tool ID.
            return Value != null ? "Tool: " + Value.ToolID : "Tool (not restored: ZENTANOR data is not saved with the file)";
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
    ///	Represents a tool wrapper inside of a Grasshopper parameter.
    /// </summary>
    public class ToolParam : GH_PersistentParam<Tool>
    {
        /// <summary>
        ///	The constructor of the parameter.
        /// </summary>
        public ToolParam() : base("ZENTANOR Tool", "Tool", "Contains a tool for ZENTANOR", "Params", "Primitive")
        {
        }

        /// <summary>
        ///	The plural prompt method of a tool wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Plural(ref System.Collections.Generic.List<Tool> values)
        {
            return GH_GetterResult.cancel;
        }

        /// <summary>
        ///	The singular prompt method of a tool wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref Tool value)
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
            get { return new Guid("93d1c94a-c93e-4221-afe8-08114054b2e2"); }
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
