// Stand-in for Grasshopper 1's conversions (Grasshopper.Kernel.GH_Convert): how a value of one kind becomes another
// when it crosses a wire or is read into a variable (text to number, integer to number, point to plane, ...).
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public static class GH_Convert
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static bool ToString(object data, out string destination, GH_Conversion conversion_level)
        {
            destination = null;
            if (data is IGH_Goo goo) data = goo.ScriptVariable();
            switch (data)
            {
                case null: return false;
                case string s: destination = s; return true;
                case bool b: destination = b ? "True" : "False"; return true;
                case IFormattable f: destination = f.ToString(null, Invariant); return true;
                default:
                    if (!conversion_level.HasFlag(GH_Conversion.Secondary)) return false;
                    destination = data is Point3d p ? Format(p) : data is Vector3d v ? Format(v) : data.ToString();
                    return true;
            }
        }

        public static Rectangle ToRectangle(this RectangleF rectangle) => Rectangle.Round(rectangle);

        /// <summary>Turns data into a T where Grasshopper would: the same value, a number of another kind, or text.</summary>
        public static bool ToType<T>(object data, out T destination)
        {
            if (data is IGH_Goo goo && data is not T) data = goo.ScriptVariable();
            if (data is T same)
            {
                destination = same;
                return true;
            }
            object converted = null;
            Type type = typeof(T);
            if (type == typeof(double)) converted = ToDouble(data);
            else if (type == typeof(int)) converted = ToDouble(data) is double d && !double.IsNaN(d) && !double.IsInfinity(d) ? (int)Math.Round(d) : null;
            else if (type == typeof(bool)) converted = ToBoolean(data);
            else if (type == typeof(string)) converted = ToString(data, out string text, GH_Conversion.Both) ? text : null;
            else if (type == typeof(Point3d)) converted = data is Point3f pf ? (Point3d)pf : data is Plane pl ? pl.Origin : data is Vector3d vp ? new Point3d(vp) : ParsePoint(data);
            else if (type == typeof(Vector3d)) converted = data is Point3d pv ? new Vector3d(pv) : data is Vector3f vf ? (Vector3d)vf : ParsePoint(data) is Point3d ps ? new Vector3d(ps) : null;
            else if (type == typeof(Plane)) converted = data is Point3d pp ? new Plane(pp, Vector3d.ZAxis) : null;
            else if (type == typeof(Interval)) converted = ToDouble(data) is double n ? new Interval(0, n) : null;
            else if (type == typeof(Color)) converted = data is int argb ? Color.FromArgb(argb) : data is string name ? ParseColour(name) : null;
            if (converted is T result)
            {
                destination = result;
                return true;
            }
            destination = default;
            return false;
        }

        /// <summary>Wraps a value in the goo of its kind; values without one in a GH_ObjectWrapper.</summary>
        public static IGH_Goo ToGoo(object data) => data switch
        {
            null => null,
            IGH_Goo goo => goo,
            double d => new GH_Number(d),
            float f => new GH_Number(f),
            int i => new GH_Integer(i),
            bool b => new GH_Boolean(b),
            string s => new GH_String(s),
            Point3d p => new GH_Point(p),
            Vector3d v => new GH_Vector(v),
            Plane pl => new GH_Plane(pl),
            Interval iv => new GH_Interval(iv),
            Color c => new GH_Colour(c),
            Mesh m => new GH_Mesh(m),
            _ => new GH_ObjectWrapper(data),
        };

        internal static string Format(Point3d p) => "{" + $"{p.X.ToString(Invariant)}, {p.Y.ToString(Invariant)}, {p.Z.ToString(Invariant)}" + "}";
        internal static string Format(Vector3d v) => Format(new Point3d(v));

        private static object ToDouble(object data) => data switch
        {
            double d => d,
            float f => (double)f,
            int i => (double)i,
            long l => (double)l,
            decimal m => (double)m,
            bool b => b ? 1.0 : 0.0,
            string s when double.TryParse(s, NumberStyles.Float, Invariant, out double parsed) => parsed,
            _ => null,
        };

        private static object ToBoolean(object data) => data switch
        {
            bool b => b,
            string s when s.Trim().ToLowerInvariant() is "true" or "yes" or "1" => true,
            string s when s.Trim().ToLowerInvariant() is "false" or "no" or "0" => false,
            string => null,
            _ => ToDouble(data) is double d ? d != 0 : null,
        };

        /// <summary>"x,y,z", with or without braces.</summary>
        private static object ParsePoint(object data)
        {
            if (data is not string s) return null;
            string[] parts = s.Trim().Trim('{', '}', '(', ')').Split(',');
            if (parts.Length != 3) return null;
            var xyz = new double[3];
            for (int i = 0; i < 3; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, Invariant, out xyz[i])) return null;
            }
            return new Point3d(xyz[0], xyz[1], xyz[2]);
        }

        /// <summary>
        /// Only a known colour name becomes a colour in this stub. Grasshopper also reads
        /// comma-separated channel text such as "255,0,0".
        /// </summary>
        private static object ParseColour(string name)
        {
            Color colour = Color.FromName(name.Trim());
            return colour.IsKnownColor ? colour : null;
        }
    }
}
