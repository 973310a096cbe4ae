// Stand-in for Grasshopper 1's data types (Grasshopper.Kernel.Types): the goo wrapper every item travels in, and the
// standard goo of numbers, integers, booleans, text, points, vectors, planes, meshes, colours, intervals and
// materials. Each casts from the values GH_Convert can turn into its own.
using System.Drawing;
using System.Globalization;
using GH_IO.Serialization;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        bool CastFrom(object source);
        bool CastTo<Q>(out Q target);
        object ScriptVariable();
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        protected GH_Goo() { }
        protected GH_Goo(T internal_data) { m_value = internal_data; }

        public virtual T Value
        {
            get => m_value;
            set => m_value = value;
        }

        public abstract bool IsValid { get; }
        public abstract string TypeName { get; }
        public abstract string TypeDescription { get; }
        public abstract IGH_Goo Duplicate();
        public abstract override string ToString();

        /// <summary>Takes the value of source: a T, or goo holding a T.</summary>
        public virtual bool CastFrom(object source)
        {
            if (source is IGH_Goo goo && source is not T) source = goo.ScriptVariable();
            if (source is not T value) return false;
            m_value = value;
            return true;
        }

        /// <summary>Hands the value on as a Q where it is one, or where GH_Convert can make one of it.</summary>
        public virtual bool CastTo<Q>(out Q target)
        {
            if (m_value is Q same)
            {
                target = same;
                return true;
            }
            return GH_Convert.ToType(m_value, out target);
        }

        public virtual object ScriptVariable() => m_value;
        /// <summary>
        /// Stores nothing and reports success, and no goo here overrides it, so no value is
        /// written; in Grasshopper the standard goo write and read their value.
        /// </summary>
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;
    }

    /// <summary>Goo of a plain value: it casts from whatever GH_Convert turns into a T.</summary>
    public abstract class GH_ValueGoo<T> : GH_Goo<T>
    {
        protected GH_ValueGoo() { }
        protected GH_ValueGoo(T value) : base(value) { }

        public override bool IsValid => m_value != null;
        public override string TypeDescription => $"A {TypeName.ToLowerInvariant()} value";

        public override bool CastFrom(object source)
        {
            if (!GH_Convert.ToType(source is IGH_Goo goo ? goo.ScriptVariable() : source, out T value)) return false;
            m_value = value;
            return true;
        }
    }

    public class GH_Number : GH_ValueGoo<double>
    {
        public GH_Number() { }
        public GH_Number(double number) : base(number) { }
        public override string TypeName => "Number";
        public override IGH_Goo Duplicate() => new GH_Number(m_value);
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);
    }

    public class GH_Integer : GH_ValueGoo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int integer) : base(integer) { }
        public override string TypeName => "Integer";
        public override IGH_Goo Duplicate() => new GH_Integer(m_value);
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);
    }

    public class GH_Boolean : GH_ValueGoo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool boolean) : base(boolean) { }
        public override string TypeName => "Boolean";
        public override IGH_Goo Duplicate() => new GH_Boolean(m_value);
        public override string ToString() => m_value ? "True" : "False";
    }

    public class GH_String : GH_ValueGoo<string>
    {
        public GH_String() { }
        public GH_String(string text) : base(text) { }
        public override string TypeName => "Text";
        public override IGH_Goo Duplicate() => new GH_String(m_value);
        public override string ToString() => m_value ?? string.Empty;
    }

    /// <summary>
    /// A plain value goo here; in Grasshopper GH_Point is geometric goo that can also be
    /// transformed, morphed and previewed.
    /// </summary>
    public class GH_Point : GH_ValueGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d point) : base(point) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Point";
        public override IGH_Goo Duplicate() => new GH_Point(m_value);
        public override string ToString() => GH_Convert.Format(m_value);
    }

    public class GH_Vector : GH_ValueGoo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d vector) : base(vector) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Vector";
        public override IGH_Goo Duplicate() => new GH_Vector(m_value);
        public override string ToString() => GH_Convert.Format(m_value);
    }

    public class GH_Plane : GH_ValueGoo<Plane>
    {
        public GH_Plane() { m_value = Plane.WorldXY; }
        public GH_Plane(Plane plane) : base(plane) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Plane";
        public override IGH_Goo Duplicate() => new GH_Plane(m_value);
        public override string ToString() => $"O{GH_Convert.Format(m_value.Origin)} Z{GH_Convert.Format(m_value.ZAxis)}";
    }

    public class GH_Interval : GH_ValueGoo<Interval>
    {
        public GH_Interval() { }
        public GH_Interval(Interval interval) : base(interval) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Domain";
        public override IGH_Goo Duplicate() => new GH_Interval(m_value);
        public override string ToString() => $"{m_value.T0.ToString(CultureInfo.InvariantCulture)} To {m_value.T1.ToString(CultureInfo.InvariantCulture)}";
    }

    public class GH_Colour : GH_ValueGoo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color colour) : base(colour) { }
        public override string TypeName => "Colour";
        public override IGH_Goo Duplicate() => new GH_Colour(m_value);
        public override string ToString() => $"{m_value.R},{m_value.G},{m_value.B},{m_value.A}";
    }

    /// <summary>
    /// A plain value goo here; in Grasshopper GH_Mesh is geometric goo that can also be
    /// transformed, morphed and previewed.
    /// </summary>
    public class GH_Mesh : GH_ValueGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh mesh) : base(mesh) { }
        public override bool IsValid => m_value != null && m_value.IsValid;
        public override string TypeName => "Mesh";
        public override IGH_Goo Duplicate() => new GH_Mesh(m_value?.DuplicateMesh());
        public override string ToString() => m_value == null ? "Null Mesh" : $"Mesh (V:{m_value.Vertices.Count} F:{m_value.Faces.Count})";
    }

    /// <summary>Any value that has no goo of its own, as generic parameters carry it.</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object data) : base(data) { }
        public override bool IsValid => m_value != null;
        public override string TypeName => m_value == null ? "Null" : m_value.GetType().Name;
        public override string TypeDescription => "A wrapped value";
        public override IGH_Goo Duplicate() => new GH_ObjectWrapper(m_value);
        public override string ToString() => m_value?.ToString() ?? "Null";

        public override bool CastFrom(object source)
        {
            m_value = source is IGH_Goo goo ? goo.ScriptVariable() : source;
            return true;
        }
    }

    public class GH_Material : GH_Goo<DisplayMaterial>
    {
        public GH_Material() { }
        public GH_Material(DisplayMaterial material) : base(material) { }
        public override bool IsValid => m_value != null;
        public override string TypeName => "Shader";
        public override string TypeDescription => "A display material";
        public override IGH_Goo Duplicate() => new GH_Material(m_value);
        public override string ToString() => $"Shader ({m_value?.Diffuse})";

        /// <summary>The plain material Grasshopper previews with: a diffuse colour, lit, with a faint shine.</summary>
        public static DisplayMaterial CreateStandardMaterial(Color colour) => new DisplayMaterial(colour)
        {
            Specular = Color.White,
            Emission = Color.Black,
            Shine = 0.5,
            Transparency = (255 - colour.A) / 255.0,
            BackTransparency = (255 - colour.A) / 255.0,
        };
    }
}
