/*
 * Wraps a core PolyMesh as Grasshopper data and supplies the parameter that carries it. Each
 * instance holds a Hash derived from the geometry's gRPC message, so equal content can be
 * recognised by number. The duplication constructor carries that Hash over instead of computing it
 * again. Reading and writing defer to the base type, and the parameter cancels both pick prompts,
 * so no value can be set from its menu.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ZENTANOR.Core.Geometry;
using ZENTANOR.GRPC.Converters;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZENTANOR.GH.Params
{
    /// <summary>
    /// Data type for manually configured ZENTANOR collision geometry.
    /// </summary>
    public class CollisionGeometry : GH_Goo<PolyMesh>
    {
        /// <summary>
        /// Set during construction and not changed afterwards. Geometry gives a content-based
        /// number; the parameterless constructor gives whatever ContentHash.Fallback returns.
        /// </summary>
        public int Hash { get; private set; }

        public CollisionGeometry()
        {
            // With no geometry there is no content to hash, so the fallback value stands in.
            Hash = ContentHash.Fallback();
        }
        public CollisionGeometry(PolyMesh result)
        {
            Value = result;
            Hash = ComputeContentHash(result);
        }

        /// <summary>
        /// Duplication constructor.
        /// </summary>
        /// <param name="other">ZENTANOR collision geometry to duplicate.</param>
        public CollisionGeometry(CollisionGeometry other) : base(other.Value)
        {
            // Copied instead of computed again, which avoids serialising the geometry a second
            // time.
            Hash = other.Hash;
        }

        public override IGH_Goo Duplicate()
        {
            return new CollisionGeometry(this);
        }

        /// <summary>
        /// Returns 0 for null geometry and the fallback value when conversion or hashing throws, so
        /// building an instance does not fail because of its hash.
        /// </summary>
        private static int ComputeContentHash(PolyMesh mesh)
        {
            try
            {
                return mesh == null ? 0 : ContentHash.OfMessage(mesh.ToGRPC());
            }
            catch (Exception)
            {
                return ContentHash.Fallback();
            }
        }
        public override string TypeDescription
        {
            get { return "ZENTANOR Collision Geometry"; }
        }

        public override bool Read(GH_IReader reader)
        {
            return base.Read(reader);
        }

        public override bool Write(GH_IWriter writer)
        {
            return base.Write(writer);
        }

        public override string TypeName => "ZENTANOR Collision Geometry";

        public override string ToString()
        {
            if (Value != null)
            {
                return "ZENTANOR Collision Geometry " + Value.Name;
            }
            else
            {
                // A null value shows this text, since ZENTANOR data is not written with the file.
                return "ZENTANOR Collision Geometry (not restored: ZENTANOR data is not saved with the file)";
            }
        }

        /// <summary>
        /// Only a null Value is invalid; a PolyMesh with no meshes or hulls still counts as valid.
        /// </summary>
        public override bool IsValid
        {
            get { return Value != null; }
        }
    }

    /// <summary>
    /// Grasshopper parameter for ZENTANOR Collision Geometry data.
    /// </summary>
    public class CollisionGeometryParam : GH_PersistentParam<CollisionGeometry>
    {
        public CollisionGeometryParam() : base("ZENTANOR Collision Geometry", "Collision Geometry",
            "Contains convex collision geometry used in ZENTANOR.",
            "Params", "Primitive")
        { }


        /// <summary>
        /// Both prompts return cancel, so the set-one and set-multiple menu actions yield no value.
        /// </summary>
        protected override GH_GetterResult Prompt_Plural(ref List<CollisionGeometry> values)
        {
            return GH_GetterResult.cancel;
        }

        protected override GH_GetterResult Prompt_Singular(ref CollisionGeometry value)
        {
            return GH_GetterResult.cancel;
        }

        /// <summary>
        /// The standard internalise item is replaced by the one NotPersisted appends, in line with
        /// the ToString text saying this data is not saved with the file.
        /// </summary>
        protected override void Menu_AppendInternaliseData(ToolStripDropDown menu)
        {
            NotPersisted.AppendInternaliseItem(menu);
        }

        public override Guid ComponentGuid { get { return new Guid("cca3c902-ea0c-4531-95e9-2a9b0f22c912"); } }
        public override GH_Exposure Exposure => GH_Exposure.obscure;
        protected override Bitmap Icon => ZENTANOR.GH.Properties.Resources.collisionparam_2;
    }
}
