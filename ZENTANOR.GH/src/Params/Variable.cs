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
    ///	Represents a Variable wrapper inside of Grasshopper environment.
    /// </summary>
    public class Variable : GH_Goo<ZENTANOR.Core.Classes.Variable>
    {
        /// <summary>
        ///	Hash value of the variable.
        /// </summary>
        /// <returns> Hash value of the variable. </returns>
        public int Hash { get; private set; }

        /// <summary>
        ///	The default constructor.
        /// </summary>
        public Variable()
        {
            // Variables always get random hashes, so the hash never reflects the variable's
            // content.
            Hash = System.Random.Shared.Next();
        }

        /// <summary>
        ///	The Variable Constructor.
        /// </summary>
        public Variable(ZENTANOR.Core.Classes.Variable variable)
        {
            // This discards a read of Value and has no effect on the state that follows.
            _ = Value;
            Value = variable;
            Hash = System.Random.Shared.Next();
        }

        /// <summary>
        ///	The Copy Constructor.
        /// </summary>
        public Variable(Variable other) : base(other.Value) 
        {
            // The base constructor sets Value, but the copy draws a new hash instead of keeping
            // the source's.
            Hash = System.Random.Shared.Next();
        }

        /// <summary>
        ///	Duplicates the Variable.
        /// </summary>
        public override IGH_Goo Duplicate()
        {
            // Duplicates through the value constructor, so the copy gets a fresh random hash.
            return new Variable(Value);
        }

        /// <summary>
        ///	Type description of the Variable.
        /// </summary>
        public override string TypeDescription
        {
            get { return "Variable for ZENTANOR"; }
        }

        /// <summary>
        ///	The Variable read method.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            return base.Read(reader);
        }

        /// <summary>
        ///	The Variable write method.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            return base.Write(writer);
        }
    
        /// <summary>
        ///	Type name of the Variable.
        /// </summary>
        public override string TypeName
        {
            get { return "ZENTANOR Variable"; }
        }
    
        /// <summary>
        ///	The to string method of the Variable.
        /// </summary>
        public override string ToString()
        {
            // Falls back to the value's own ToString. Null shows the not-saved note.
            return Value != null ? Value.ToString() : "Variable (not restored: ZENTANOR data is not saved with the file)";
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
    ///	Represents a Variable wrapper inside of a Grasshopper parameter.
    /// </summary>
    public class VariableParam : GH_PersistentParam<Variable>
    {
        /// <summary>
        ///	The constructor of the parameter.
        /// </summary>
        public VariableParam() : base("ZENTANOR Variable", "Variable", "Contains a variable for ZENTANOR", "Params", "Primitive")
        {
        }

        /// <summary>
        ///	The plural prompt method of a Variable wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Plural(ref System.Collections.Generic.List<Variable> values)
        {
            return GH_GetterResult.cancel;
        }

        /// <summary>
        ///	The singular prompt method of a Variable wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref Variable value)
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
            get { return new Guid("3b57be63-35f9-4c3c-8b89-c63a87b805e1"); }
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
