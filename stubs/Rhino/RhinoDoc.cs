// Stand-in for Rhino's document (RhinoDoc, its object table and its views). The objects are kept in a model of the
// served Rhino3dm (File3dm); a redraw runs the enabled display conduits (Rhino.Display) as Rhino's views would.
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        /// <summary>The document Rhino has open; Rhino always has one.</summary>
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

        public RhinoDoc()
        {
            Objects = new ObjectTable(this);
        }

        private File3dm model;

        /// <summary>The model that holds this document's objects, made when the first one is added.</summary>
        public File3dm Model => model ??= new File3dm();
        public ObjectTable Objects { get; }
        public ViewTable Views { get; } = new ViewTable();

        public sealed class ObjectTable
        {
            private readonly RhinoDoc doc;
            internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

            /// <summary>Adds a mesh object; returns its id.</summary>
            public Guid AddMesh(Mesh mesh) => doc.Model.Objects.AddMesh(mesh);
        }

        public sealed class ViewTable
        {
            /// <summary>While false, Redraw draws nothing.</summary>
            public bool RedrawEnabled { get; set; } = true;

            /// <summary>Redraws the views: every enabled conduit computes its bounds and draws.</summary>
            public void Redraw()
            {
                if (!RedrawEnabled) return;
                DisplayConduit.DrawAll();
            }
        }
    }
}
