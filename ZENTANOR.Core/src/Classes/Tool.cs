using System.Numerics;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Geometry;

namespace ZENTANOR.Core.Classes
{
    /// <summary>
    /// Tool object that contains its TCP and geometry.
    /// </summary>
    public class Tool : IGeneric
    {
        /// <summary> Tool tcp positions used in simulation.</summary>
        public CartesianPosition TCP;
        /// <summary> Geometry of the tool to be used in collision detection along with the robot.</summary>
        public PolyMesh ToolGeometry;
        /// <summary> Tool ID, just used for identification and readibility.</summary>
        public string ToolID;
        /// <summary> Name of the tool in the robot program.</summary>
        public string ToolRobotVariable;

        /// <summary>
        /// Metadata within this Tool.
        /// </summary>
        public MetaData Data { get; set; } = new MetaData();

        /// <summary> Type of arm, this should be deprecated </summary>
        public FrameType ToolType;

        /// <summary>
        /// New empty Tool instance.
        /// </summary>
        public Tool()
        {
            // New tools default to ID "0", no geometry and a fixed frame.
            TCP = new CartesianPosition();
            ToolGeometry = null;
            ToolID = "0";
            ToolRobotVariable = "";
            ToolType = FrameType.Fixed;
        }

        /// <summary>
        /// Get either the set custom name of a tool, or just its dictionary key if empty.
        /// </summary>
        /// <returns></returns>
        public string GetToolRobotVariable()
        {
            if (!string.IsNullOrEmpty(ToolRobotVariable))
                return ToolRobotVariable;

            return ToolID;
        }
    }
}
