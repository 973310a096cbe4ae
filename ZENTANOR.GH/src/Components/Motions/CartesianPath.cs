using Grasshopper.Kernel;
using GH_IO.Serialization;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENTANOR.GH.Components.Motions
{
    using Core = ZENTANOR.Core;
    /// <summary>
    /// Defines a Cartesian Path.
    /// </summary>
    public class CartesianPath : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CartesianPath"/> class.
        /// </summary>
        public CartesianPath()
          : base("Cartesian Path", "C PATH", "A Cartesian path may only contain Cartesian movements, such as LIN or Circular.", "ZENTANOR Preview", "02 | Motion")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        /// <param name="pManager"></param>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Accepts a list of Cartesian motions; their order is kept in the resulting group.
            pManager.AddParameter(new CPMotionParam(), "Cartesian Motions", "CP MOTIONS", "This input only accepts Cartesian motions, i.e. LINear and CIRcular motions.", GH_ParamAccess.list);
            // When left unconnected, interpolation falls back to the default text "C_DIS".
            pManager.AddTextParameter("Interpolation", "INT", "Interpolation.", GH_ParamAccess.item, "C_DIS");
            // Empty by default, so a group with no tool reference carries an empty string.
            pManager.AddTextParameter("Tool ID", "TOOL ID", "ToolDictionary key referenced by this motion group. Pass a numeric value (e.g. \"6\") for a legacy numeric tool, or a friendly name (e.g. \"gripper_open\") for a named entry.", GH_ParamAccess.item, "");
            
            // Only the motion list is required; interpolation and tool ID may stay unconnected and
            // use their defaults.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new CommandParam(), "ZENTANOR Command", "CMD", "Command.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object is used to retrieve from inputs and store in outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<CPMotion> t = new List<CPMotion>();
            string interpolation = "";
            string toolID = "";

            // Return values are ignored; an empty list is caught by the count check below, and
            // optional text inputs keep their defaults.
            DA.GetDataList(0, t);
            DA.GetData(1, ref interpolation);
            DA.GetData(2, ref toolID);

            // An empty list yields a warning and no output, so no group with zero motions is ever
            // produced.
            if (t.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No Cartesian motions were collected; no motion group is output.");
                return;
            }

            // Same length as the input list, so each motion keeps its input index.
            IMotion[] motions = new IMotion[t.Count];

            for (int i = 0; i < t.Count; i++)
            {
                // Only LIN and CIRC are accepted; null is tested first so that Value is never read
                // from a null item.
                if (t[i] != null && (t[i].Value.Type == Core.Primitives.Enums.CommandType.LIN || t[i].Value.Type == Core.Primitives.Enums.CommandType.Circular))
                {
                    motions[i] = t[i].Value;
                }
                else if (t[i] == null)
                {
                    // A single null item rejects the whole path rather than dropping that entry.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Null item found.");
                    return;
                }
                else
                {
                    // Any other motion type rejects the whole group; no partial group is output.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Cartesian Path can only contain LIN and CIRC motions");
                    return;
                }
            }


            // By this point every slot of motions is filled, because every failure path returned
            // early.
            Core.Commands.Motion.Groups.CPMotionGroup command = new Core.Commands.Motion.Groups.CPMotionGroup()
            {
                CPMotions = motions,
                Interpolation = interpolation,
                ToolID = toolID
            };

            // The ID comes from the instance GUID, so it stays stable across solves.
            command.Data.ID = Static.ZentanorId.Short(InstanceGuid);

            DA.SetData(0, new Command(command));
        }

        /// <summary>
        /// Gets the exposure level for this component. The exposure level determines in which
        /// parts of the Grasshopper interface the component is visibile.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Gets the Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Resources.linMotionGroup;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("{8695ccc4-8c80-457c-828b-66d81f8d312a}");
    }
}
