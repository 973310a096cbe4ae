using ZENTANOR.Core.Classes;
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
    ///	Represents a robot wrapper inside of Grasshopper environment.
    /// </summary>
    public class Robot : GH_Goo<ZENTANOR.Core.Interfaces.IRobotProperties>
    {
        /// <summary>
        ///	Hash value of the robot.
        /// </summary>
        /// <returns> Hash value of the robot. </returns>
        public int Hash { get; set; }

        /// <summary>
        ///	The default constructor.
        /// </summary>
        public Robot()
        {
            // An empty robot wrapper gets a random identity, so two empty robots do not hash
            // alike.
            Hash = ContentHash.Fallback();
        }

        /// <summary>
        ///	The Robot Constructor.
        /// </summary>
        public Robot(ZENTANOR.Core.Interfaces.IRobotProperties robot)
        {
            Value = robot;
            // Content hash, so the same robot rebuilt in a later solve keeps its hash.
            Hash = ComputeContentHash(robot);
        }

        /// <summary>
        ///	The Copy Constructor.
        /// </summary>
        public Robot(Robot other) : base(other.Value) 
        {
            // The copy keeps the source hash instead of recomputing, so it matches the original
            // without converting again.
            Hash = other.Hash;
        }

        /// <summary>
        ///	Duplicates the robot.
        /// </summary>
        public override IGH_Goo Duplicate()
        {
            return new Robot(this);
        }

        /// <summary>
        ///	FNV-1a hash of the robot's content: instance, name, the converted
        ///	properties message, external axes, cell geometry, collision
        ///	geometry and data.
        /// </summary>
        private static int ComputeContentHash(ZENTANOR.Core.Interfaces.IRobotProperties robot)
        {
            try
            {
                // A null robot hashes to 0, which is kept apart from the random fallback used for
                // failed conversions.
                if (robot == null) return 0;

                // Instance and Name go in first. Combine depends on order, so reordering these
                // steps changes every stored hash.
                int hash = ContentHash.OfString(robot.Instance);
                hash = ContentHash.Combine(hash, ContentHash.OfString(robot.Name));

                // Only CustomRobotProperties contributes a converted properties message. Other
                // implementations are hashed from the remaining parts only.
                if (robot is CustomRobotProperties custom)
                {
                    hash = ContentHash.Combine(hash, ContentHash.OfMessage(ZENTANOR.GRPC.Converters.ToGRPCConverter.ToGRPC(custom)));
                }

                if (robot.ExternalAxes != null)
                {
                    // External axes are folded in one by one in list order, so reordering the axes
                    // changes the hash.
                    foreach (ExternalAxis axis in robot.ExternalAxes)
                    {
                        hash = ContentHash.Combine(hash, ContentHash.OfMessage(ZENTANOR.GRPC.Converters.ToGRPCConverter.ToGRPC(axis)));
                    }
                }

                if (robot.CellGeometry != null)
                {
                    hash = ContentHash.Combine(hash, ContentHash.OfMessage(ZENTANOR.GRPC.Converters.ToGRPCConverter.ToGRPC(robot.CellGeometry)));
                }

                if (robot.CollisionGeometry != null)
                {
                    // Each collision mesh is hashed separately and combined in enumeration order.
                    foreach (var polyMesh in robot.CollisionGeometry)
                    {
                        hash = ContentHash.Combine(hash, ContentHash.OfMessage(ZENTANOR.GRPC.Converters.ToGRPCConverter.ToGRPC(polyMesh)));
                    }
                }

                if (robot.Data != null)
                {
                    hash = ContentHash.Combine(hash, ContentHash.OfMessage(ZENTANOR.GRPC.Converters.ToGRPCConverter.ToGRPC(robot.Data)));
                }

                return hash;
            }
            catch (Exception)
            {
                // If any part fails to convert, the whole robot gets a fresh random hash rather
                // than a partial one.
                return ContentHash.Fallback();
            }
        }

        /// <summary>
        ///	Type description of the robot.
        /// </summary>
        public override string TypeDescription
        {
            get { return "Robot for ZENTANOR"; }
        }

        /// <summary>
        ///	The robot read method.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            return base.Read(reader);
        }

        /// <summary>
        ///	The robot write method.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            return base.Write(writer);
        }
    
        /// <summary>
        ///	Type name of the robot.
        /// </summary>
        public override string TypeName
        {
            get { return "ZENTANOR Robot"; }
        }
    
        /// <summary>
        ///	The to string method of the robot.
        /// </summary>
        public override string ToString()
        {
            // An unrestored wrapper says that ZENTANOR data is not saved, so the user knows to
            // reconnect the input.
            return Value != null ? "Robot: " + Value.Name : "Robot (not restored: ZENTANOR data is not saved with the file)";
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
    ///	Represents a robot wrapper inside of a Grasshopper parameter.
    /// </summary>
    public class RobotParam : GH_PersistentParam<Robot>
    {
        /// <summary>
        ///	The constructor of the parameter.
        /// </summary>
        public RobotParam() : base("ZENTANOR Robot", "Robot", "Contains a robot for ZENTANOR", "Params", "Primitive")
        {
        }

        /// <summary>
        ///	The plural prompt method of a robot wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Plural(ref System.Collections.Generic.List<Robot> values)
        {
            return GH_GetterResult.cancel;
        }

        /// <summary>
        ///	The singular prompt method of a robot wrapper parameter.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref Robot value)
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
            get { return new Guid("0fd4aad8-8c53-4220-b777-002268ca71a7"); }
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
