// Stand-in for Rhino's display pipeline (Rhino.Display): conduits, their event arguments, the pipeline they draw
// through and its materials. There is no viewport here: RhinoDoc.Views.Redraw runs every enabled conduit, the
// pipeline keeps its depth and transform stacks, and its draw calls paint nothing.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public abstract class DisplayConduit
    {
        private static readonly List<DisplayConduit> enabledConduits = new();
        private bool enabled;

        /// <summary>While true the conduit takes part in every redraw.</summary>
        public bool Enabled
        {
            get => enabled;
            set
            {
                lock (enabledConduits)
                {
                    if (value == enabled) return;
                    enabled = value;
                    if (value) enabledConduits.Add(this); else enabledConduits.Remove(this);
                }
            }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }

        /// <summary>One redraw of a view: each enabled conduit extends the view's box, then draws.</summary>
        internal static void DrawAll()
        {
            DisplayConduit[] conduits;
            lock (enabledConduits) conduits = enabledConduits.ToArray();
            var bounds = new CalculateBoundingBoxEventArgs();
            foreach (var conduit in conduits) conduit.CalculateBoundingBox(bounds);
            var draw = new DrawEventArgs(new DisplayPipeline());
            foreach (var conduit in conduits) conduit.PostDrawObjects(draw);
            foreach (var conduit in conduits) conduit.DrawForeground(draw);
        }
    }

    public class DrawEventArgs : EventArgs
    {
        public DrawEventArgs(DisplayPipeline display) { Display = display; }
        public DisplayPipeline Display { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        public CalculateBoundingBoxEventArgs() : base(new DisplayPipeline()) { }

        /// <summary>The box the view has to show, grown by every IncludeBoundingBox.</summary>
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;

        public void IncludeBoundingBox(BoundingBox box)
        {
            var grown = BoundingBox;
            grown.Union(box);
            BoundingBox = grown;
        }
    }

    /// <summary>The settings of a display mode: here Rhino's Shaded mode.</summary>
    public class DisplayPipelineAttributes
    {
        public bool ShadingEnabled { get; set; } = true;
        public bool UseAssignedObjectMaterial { get; set; }
    }

    public class DisplayPipeline
    {
        private readonly Stack<bool> depthTesting = new();
        private readonly Stack<bool> depthWriting = new();
        private readonly Stack<Transform> modelTransforms = new();

        public DisplayPipelineAttributes DisplayPipelineAttributes { get; } = new DisplayPipelineAttributes();

        public bool DepthTesting => depthTesting.Count == 0 || depthTesting.Peek();
        public bool DepthWriting => depthWriting.Count == 0 || depthWriting.Peek();
        public Transform ModelTransform => modelTransforms.Count == 0 ? Transform.Identity : modelTransforms.Peek();

        public void PushDepthTesting(bool enable) => depthTesting.Push(enable);
        public void PopDepthTesting() => depthTesting.Pop();
        public void PushDepthWriting(bool enable) => depthWriting.Push(enable);
        public void PopDepthWriting() => depthWriting.Pop();
        /// <summary>Later draws are transformed by xform after the transform already in force.</summary>
        public void PushModelTransform(Transform xform) => modelTransforms.Push(xform * ModelTransform);
        public void PopModelTransform() => modelTransforms.Pop();

        public void DrawLines(IEnumerable<Line> lines, Color color) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) { }
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { }
    }

    public class DisplayMaterial
    {
        public DisplayMaterial() { }

        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }

        public DisplayMaterial(Color diffuse, double transparency) : this(diffuse)
        {
            Transparency = transparency;
            BackTransparency = transparency;
        }

        /// <summary>The display look of a document material (its legacy part, which a physically based one keeps in step).</summary>
        public DisplayMaterial(Material material)
        {
            Diffuse = material.DiffuseColor;
            Specular = material.SpecularColor;
            Emission = material.EmissionColor;
            Shine = material.Shine / Material.MaxShine;
            Transparency = material.Transparency;
            BackTransparency = material.Transparency;
        }

        public Color Diffuse { get; set; } = Color.White;
        public Color Specular { get; set; } = Color.White;
        public Color Emission { get; set; } = Color.Black;
        /// <summary>Shininess from 0 to 1.</summary>
        public double Shine { get; set; }
        /// <summary>Transparency from 0 (opaque) to 1.</summary>
        public double Transparency { get; set; }
        public double BackTransparency { get; set; }
    }
}
