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
    ///	Represents a simulation result wrapper inside of Grasshopper environment.
    /// </summary>
    public class SimulationResult : GH_Goo<ZENTANOR.Core.Classes.SimulationResult>
    {
        /// <summary>
        ///	Hash value of the simulation result.
        /// </summary>
        /// <returns> Hash value of the simulation result. </returns>
        public int Hash { get; private set; }

        /// <summary>
        ///	The default constructor.
        /// </summary>
        public SimulationResult()
        {
            // An empty result hashes to 0, the same value OfReference gives for null.
            Hash = 0;
        }

        /// <summary>
        ///	The Simulation Result Constructor.
        /// </summary>
        public SimulationResult(ZENTANOR.Core.Classes.SimulationResult result)
        {
            Value = result;
            // The hash is by reference identity, so two results with equal data but different
            // instances hash differently.
            Hash = ContentHash.OfReference(result);
        }

        /// <summary>
        ///	The Copy Constructor.
        /// </summary>
        public SimulationResult(SimulationResult other) : base(other.Value) 
        {
            // Recomputing from the same reference gives the same hash as the original.
            Hash = ContentHash.OfReference(other.Value);
        }

        /// <summary>
        ///	Duplicates the simulation result.
        /// </summary>
        public override IGH_Goo Duplicate()
        {
            // A duplicate wraps the same result instance rather than a deep copy, so the hash
            // stays equal.
            return new SimulationResult(Value);
        }

        /// <summary>
        ///	Type description of the simulation result.
        /// </summary>
        public override string TypeDescription
        {
            get { return "ZENTANOR Simulation Result"; }
        }

        /// <summary>
        ///	The simulation result read method.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            return base.Read(reader);
        }

        /// <summary>
        ///	The simulation result write method.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            return base.Write(writer);
        }
    
        /// <summary>
        ///	Type name of the simulation result.
        /// </summary>
        public override string TypeName
        {
            get { return "ZENTANOR Simulation Result"; }
        }
    
        /// <summary>
        ///	The to string method of the simulation result.
        /// </summary>
        public override string ToString()
        {
            // Reads SimulationResultData.Count with no null check, so it needs the data collection
            // to be set.
            return Value != null ? "Simulation Result: " + Value.SimulationResultData.Count + " simulated positions." : "Simulation Result (not restored: ZENTANOR data is not saved with the file)";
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
    ///	Represents a simulation result wrapper inside of a Grasshopper parameter.
    /// </summary>
    public class SimulationResultParam : GH_PersistentParam<SimulationResult>
    {
        /// <summary>
        ///	The constructor of the parameter.
        /// </summary>
        public SimulationResultParam() : base("ZENTANOR Simulation Result", "Simulation Result", "Contains a the result of a robot process simulated in ZENTANOR.", "Params", "Primitive")
        {
        }

        /// <summary>
        ///	The plural prompt method of a simulation result wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Plural(ref System.Collections.Generic.List<SimulationResult> values)
        {
            return GH_GetterResult.cancel;
        }

        /// <summary>
        ///	The singular prompt method of a simulation result wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref SimulationResult value)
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
            get { return new Guid("98c384d7-0859-4eff-af56-2c6ca56cfb1e"); }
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
