// Stand-in for Grasshopper 1's parameter managers (GH_Component.GH_InputParamManager and GH_OutputParamManager):
// what a component registers its inputs and outputs through, with the standard parameters and input defaults.
using System.Drawing;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public abstract partial class GH_Component
    {
        public abstract class GH_ParamManager
        {
            private protected readonly GH_Component owner;
            private protected GH_ParamManager(GH_Component owner) { this.owner = owner; }

            private protected abstract List<IGH_Param> List { get; }
            private protected abstract bool Register(IGH_Param param);

            public IGH_Param this[int index] => List[index];
            public int ParamCount => List.Count;
            public int Count => List.Count;

            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
            {
                parameter.Name = name;
                parameter.NickName = nickname;
                parameter.Description = description;
                parameter.Access = access;
                Register(parameter);
                return List.IndexOf(parameter);
            }

            /// <summary>Adds a parameter with the access it already has.</summary>
            public int AddParameter(IGH_Param parameter, string name, string nickname, string description)
                => AddParameter(parameter, name, nickname, description, parameter.Access);

            /// <summary>Adds a standard parameter; on inputs a default becomes its persistent data.</summary>
            private protected int Add(IGH_PersistentParam parameter, string name, string nickname, string description, GH_ParamAccess access, object[] defaults)
            {
                int index = AddParameter(parameter, name, nickname, description, access);
                if (defaults.Length > 0) parameter.SetPersistentData(defaults);
                return index;
            }

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access, Array.Empty<object>());
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Integer(), name, nickname, description, access, Array.Empty<object>());
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Boolean(), name, nickname, description, access, Array.Empty<object>());
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access, Array.Empty<object>());
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Point(), name, nickname, description, access, Array.Empty<object>());
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Vector(), name, nickname, description, access, Array.Empty<object>());
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Plane(), name, nickname, description, access, Array.Empty<object>());
            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Interval(), name, nickname, description, access, Array.Empty<object>());
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Colour(), name, nickname, description, access, Array.Empty<object>());
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Mesh(), name, nickname, description, access, Array.Empty<object>());
            /// <summary>
            /// Only these kinds of parameter can be added here; Grasshopper's managers also offer
            /// curves, breps, surfaces, lines, geometry and other types.
            /// </summary>
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, nickname, description, access, Array.Empty<object>());
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner) : base(owner) { }
            private protected override List<IGH_Param> List => owner.Params.Input;
            private protected override bool Register(IGH_Param param) => owner.Params.RegisterInputParam(param);

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(new Param_Number(), name, nickname, description, access, new object[] { @default });
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, IEnumerable<double> @default) => Add(new Param_Number(), name, nickname, description, access, @default.Cast<object>().ToArray());
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(new Param_Integer(), name, nickname, description, access, new object[] { @default });
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(new Param_Boolean(), name, nickname, description, access, new object[] { @default });
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add(new Param_String(), name, nickname, description, access, new object[] { @default });
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Point3d @default) => Add(new Param_Point(), name, nickname, description, access, new object[] { @default });
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d @default) => Add(new Param_Vector(), name, nickname, description, access, new object[] { @default });
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default) => Add(new Param_Plane(), name, nickname, description, access, new object[] { @default });
            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access, Interval @default) => Add(new Param_Interval(), name, nickname, description, access, new object[] { @default });
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access, Color @default) => Add(new Param_Colour(), name, nickname, description, access, new object[] { @default });
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner) : base(owner) { }
            private protected override List<IGH_Param> List => owner.Params.Output;
            private protected override bool Register(IGH_Param param) => owner.Params.RegisterOutputParam(param);
        }
    }
}
