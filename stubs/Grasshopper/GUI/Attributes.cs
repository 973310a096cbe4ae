// Stand-in for Grasshopper 1's canvas attributes (IGH_Attributes, Grasshopper.Kernel.Attributes): the place and
// look of an object on the canvas, and which object a parameter belongs to. There is no canvas here: layout only
// computes rectangles, rendering draws plain boxes, and the mouse is never pressed.
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes Parent { get; }
        /// <summary>The attributes of the object on the document this one is part of (itself when it stands alone).</summary>
        IGH_Attributes GetTopLevel { get; }
        bool Selected { get; set; }
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        void ExpireLayout();
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public abstract class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        protected GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public virtual IGH_Attributes Parent => null;
        public IGH_Attributes GetTopLevel => Parent?.GetTopLevel ?? this;
        public bool Selected { get; set; }
        public RectangleF Bounds { get; set; }
        public PointF Pivot { get; set; }

        public void ExpireLayout() => Layout();
        protected virtual void Layout() { Bounds = new RectangleF(Pivot, new SizeF(50, 20)); }

        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) return;
            graphics.FillRectangle(Selected ? Brushes.LightGreen : Brushes.LightGray, Bounds);
            graphics.DrawRectangle(Pens.Black, Rectangle.Round(Bounds));
        }

        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
    }

    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param owner) : base(owner) { }
    }

    /// <summary>The attributes of a component's input or output: its parent is the component's.</summary>
    public class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        private readonly GH_Component component;

        public GH_LinkedParamAttributes(IGH_Param owner, GH_Component component) : base(owner) { this.component = component; }

        public override IGH_Attributes Parent => component.Attributes;
    }

    public class GH_ComponentAttributes : GH_Attributes<GH_Component>
    {
        private const float ParamHeight = 20, ParamWidth = 50, BoxWidth = 40;

        /// <summary>The component's own box, between its inputs and outputs.</summary>
        protected RectangleF m_innerBounds;

        public GH_ComponentAttributes(GH_Component owner) : base(owner) { }

        protected override void Layout()
        {
            m_innerBounds = LayoutComponentBox(Owner);
            LayoutInputParams(Owner, m_innerBounds);
            LayoutOutputParams(Owner, m_innerBounds);
            Bounds = LayoutBounds(Owner, m_innerBounds);
        }

        public static RectangleF LayoutComponentBox(GH_Component owner)
        {
            int rows = Math.Max(1, Math.Max(owner.Params.Input.Count, owner.Params.Output.Count));
            return new RectangleF(owner.Attributes.Pivot.X - BoxWidth / 2, owner.Attributes.Pivot.Y - rows * ParamHeight / 2, BoxWidth, rows * ParamHeight);
        }

        public static void LayoutInputParams(GH_Component owner, RectangleF componentBox)
        {
            for (int i = 0; i < owner.Params.Input.Count; i++)
                owner.Params.Input[i].Attributes.Bounds = new RectangleF(componentBox.Left - ParamWidth, componentBox.Top + i * ParamHeight, ParamWidth, ParamHeight);
        }

        public static void LayoutOutputParams(GH_Component owner, RectangleF componentBox)
        {
            for (int i = 0; i < owner.Params.Output.Count; i++)
                owner.Params.Output[i].Attributes.Bounds = new RectangleF(componentBox.Right, componentBox.Top + i * ParamHeight, ParamWidth, ParamHeight);
        }

        /// <summary>The box and every parameter's rectangle together.</summary>
        public static RectangleF LayoutBounds(GH_Component owner, RectangleF bounds)
        {
            foreach (var param in owner.Params.Input.Concat(owner.Params.Output)) bounds = RectangleF.Union(bounds, param.Attributes.Bounds);
            return bounds;
        }
    }
}
