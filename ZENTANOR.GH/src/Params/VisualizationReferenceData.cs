using ZENTANOR.Core.Classes;
using System.Drawing;
using System.Collections.Concurrent;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino.DocObjects;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;
using System;
using Rhino.Geometry;
using System.Collections.Generic;
using ZENTANOR.GRPC.Client;

namespace ZENTANOR.GH.Params
{
    /// <summary>
    /// Holds the reference data for a visualization reference.
    /// </summary>
    public class VisualizationReferenceData
    {
        /// <summary>
        /// Gets the client reference.
        /// </summary>
        public Client ClientReference { get; }

        /// <summary>
        /// Gets the robot mesh buffer reference.
        /// </summary>
        public List<List<List<Mesh>>> RobotMeshBufferReference { get; }

        /// <summary>
        /// Gets the tool dictionary reference.
        /// </summary>
        public Dictionary<string, List<Mesh>> ToolDictionaryReference { get; }

        /// <summary>
        /// Gets the external axes reference.
        /// </summary>
        public ExternalAxis[] ExternalAxesReference { get; }

        /// <summary>
        /// The Visualization Reference Data Constructor.
        /// </summary>
        public VisualizationReferenceData(Client clientReference, List<List<List<Mesh>>> robotMeshBufferReference, Dictionary<string, List<Mesh>> toolDictionaryReference, ExternalAxis[] externalAxesReference)
        {
            // All four references are stored as given, not copied. Changes to the lists,
            // dictionary or array are seen through this object.
            ClientReference = clientReference;
            RobotMeshBufferReference = robotMeshBufferReference;
            ToolDictionaryReference = toolDictionaryReference;
            ExternalAxesReference = externalAxesReference;
        }
    }

    /// <summary>
    ///	Represents a visualization reference wrapper inside of Grasshopper environment.
    /// </summary>
    public class VisualizationReference : GH_Goo<VisualizationReferenceData>
    {
        /// <summary>
        ///	Hash value of the visualization reference.
        /// </summary>
        /// <returns> Hash value of the visualization reference. </returns>
        public int Hash { get; private set; }

        /// <summary>
        ///	The default constructor.
        /// </summary>
        public VisualizationReference()
        {
            // An empty link hashes to 0, the same value as a null reference.
            Hash = 0;
        }

        /// <summary>
        ///	The Visualization Reference Constructor.
        /// </summary>
        public VisualizationReference(VisualizationReferenceData result)
        {
            Value = result;
            // The link is hashed by object identity, so only the same data instance gives the same
            // hash.
            Hash = ContentHash.OfReference(result);
        }

        /// <summary>
        ///	The Copy Constructor.
        /// </summary>
        public VisualizationReference(VisualizationReference other) : base(other.Value) 
        {
            // The copy shares the same data instance, so its identity hash matches the original.
            Hash = ContentHash.OfReference(other.Value);
        }

        /// <summary>
        ///	Duplicates the visualization reference.
        /// </summary>
        public override IGH_Goo Duplicate()
        {
            // The duplicate shares the client, mesh buffers and axes of the original.
            return new VisualizationReference(Value);
        }

        /// <summary>
        ///	Type description of the visualization reference.
        /// </summary>
        public override string TypeDescription
        {
            get { return "ZENTANOR Visualization Link"; }
        }

        /// <summary>
        ///	The visualization reference read method.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            return base.Read(reader);
        }

        /// <summary>
        ///	The visualization reference write method.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            return base.Write(writer);
        }
    
        /// <summary>
        ///	Type name of the visualization reference.
        /// </summary>
        public override string TypeName
        {
            get { return "ZENTANOR Visualization Link"; }
        }
    
        /// <summary>
        ///	The to string method of the visualization reference.
        /// </summary>
        public override string ToString()
        {
            // Reads ClientReference.clientID with no null check on the client, so a link built
            // with a null client throws here.
            return Value != null ? "ZENTANOR Visualization Link for " + Value.ClientReference.clientID + "." : "ZENTANOR Visualization Link (not restored: ZENTANOR data is not saved with the file)";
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
    ///	Represents a visualization reference wrapper inside of a Grasshopper parameter.
    /// </summary>
    public class VisualizationReferenceParam : GH_PersistentParam<VisualizationReference>
    {
        /// <summary>
        ///	The constructor of the parameter.
        /// </summary>
        public VisualizationReferenceParam() : base("ZENTANOR Visualization Link", "Visualization Link", "Allows you to subscribe to robot updates for visualization.", "Params", "Primitive")
        {
        }

        /// <summary>
        ///	The plural prompt method of a visualization reference wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Plural(ref System.Collections.Generic.List<VisualizationReference> values)
        {
            return GH_GetterResult.cancel;
        }

        /// <summary>
        ///	The singular prompt method of a visualization reference wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref VisualizationReference value)
        {
            return GH_GetterResult.cancel;
        }

        /// <summary>
        /// Replaces the base class's Internalise data item with a disabled note,
        /// since the value is not saved with the file.
        /// </summary>
        protected override void Menu_AppendInternaliseData(System.Windows.Forms.ToolStripDropDown menu)
        {
            // A link holds live client and mesh references, which cannot be restored from a file,
            // so internalising is disabled.
            NotPersisted.AppendInternaliseItem(menu);
        }

        /// <summary>
        /// The ComponentGuid of the parameter.
        /// </summary>
        public override Guid ComponentGuid
        {
            // This GUID identifies the parameter in saved files, so changing it breaks existing
            // definitions.
            get { return new Guid("10b5b130-960c-4a25-abbb-de606eff94e6"); }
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
