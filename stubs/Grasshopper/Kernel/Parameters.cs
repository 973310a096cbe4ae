// Stand-in for Grasshopper 1's standard parameters (Grasshopper.Kernel.Parameters): one per standard goo type, and
// the generic one that carries any goo, wrapping plain values in the goo of their kind.
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters
{
    public abstract class GH_StandardParam<T> : GH_PersistentParam<T> where T : class, IGH_Goo
    {
        private readonly Guid guid;

        /// <summary>
        /// Every standard parameter lands in Params/Primitive here, while Grasshopper puts the
        /// point, vector, plane and mesh parameters under Params/Geometry.
        /// </summary>
        protected GH_StandardParam(string name, string nickname, string description, string guid)
            : base(name, nickname, description, "Params", "Primitive")
        {
            this.guid = new Guid(guid);
        }

        public override Guid ComponentGuid => guid;
        /// <summary>
        /// Never asks the user and always gives cancel, whereas Grasshopper's standard parameters
        /// prompt in Rhino for one or more values.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;
    }

    public class Param_Number : GH_StandardParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers", "8d67bd0b-13a7-44c5-8a28-94c0e7f8d7e1") { }
    }

    public class Param_Integer : GH_StandardParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers", "c2b7e0b8-2a5e-4a7e-9c3b-59a1c1a8e4f2") { }
    }

    public class Param_Boolean : GH_StandardParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values", "4f1e2d3c-8b7a-4c6d-9e0f-1a2b3c4d5e6f") { }
    }

    public class Param_String : GH_StandardParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments", "6a5b4c3d-2e1f-4a0b-8c7d-9e8f7a6b5c4d") { }
    }

    public class Param_Point : GH_StandardParam<GH_Point>
    {
        public Param_Point() : base("Point", "Pt", "Contains a collection of three-dimensional points", "1d2c3b4a-5f6e-4d7c-8b9a-0f1e2d3c4b5a") { }
    }

    public class Param_Vector : GH_StandardParam<GH_Vector>
    {
        public Param_Vector() : base("Vector", "Vec", "Contains a collection of three-dimensional vectors", "9c8b7a6f-5e4d-4c3b-2a1f-0e9d8c7b6a5f") { }
    }

    public class Param_Plane : GH_StandardParam<GH_Plane>
    {
        public Param_Plane() : base("Plane", "Pln", "Contains a collection of three-dimensional axis-systems", "3e4f5a6b-7c8d-4e9f-0a1b-2c3d4e5f6a7b") { }
    }

    public class Param_Interval : GH_StandardParam<GH_Interval>
    {
        public Param_Interval() : base("Domain", "Dom", "Contains a collection of one-dimensional domains", "7b6a5f4e-3d2c-4b1a-9f8e-7d6c5b4a3f2e") { }
    }

    public class Param_Colour : GH_StandardParam<GH_Colour>
    {
        public Param_Colour() : base("Colour", "Col", "Contains a collection of colours", "2f3e4d5c-6b7a-4f8e-9d0c-1b2a3f4e5d6c") { }
    }

    public class Param_Mesh : GH_StandardParam<GH_Mesh>
    {
        public Param_Mesh() : base("Mesh", "Mesh", "Contains a collection of polygon meshes", "5c6d7e8f-9a0b-4c1d-2e3f-4a5b6c7d8e9f") { }
    }

    public class Param_GenericObject : GH_StandardParam<IGH_Goo>
    {
        public Param_GenericObject() : base("Generic Data", "Data", "Contains a collection of generic data", "0a9b8c7d-6e5f-4a3b-2c1d-0e9f8a7b6c5d") { }

        public override string TypeName => "Generic Data";

        protected override bool CastData(object data, out IGH_Goo goo)
        {
            goo = GH_Convert.ToGoo(data);
            return true;
        }
    }
}
