/*
 * Rotates an input plane about its own Z axis so its X axis points away from a given point, and
 * outputs the result. The plane and point go through the converters into the library's coordinate
 * system and vector types, Geometry.OrientCS does the rotation there, and the result is converted
 * back to a Rhino plane.
 */
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using ZENTANOR.GH2.Converters;
using Eto.Drawing;
using GrasshopperIO;
using ZENTANOR.Library.Utility;

namespace ZENTANOR.GH2.Components.Utilities
{
   [IoId("63ace25a-228e-4d6a-b34d-a9ccc69a037c")]
   public sealed class OrientPlane : Component
   {
      private static readonly IIcon _icon = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.orienttopt.png", typeof(OrientPlane)));
      protected override IIcon IconInternal => _icon;

      public OrientPlane() : base(new Nomen(
        "Orient Plane",
        "Rotates a plane around its Z-axis so that the positive X axis faces away from a given point.",
        "ZENTANOR", "06 | Utilities",
        1, Rank.Normal))
      {
      }

      public OrientPlane(IReader reader) : base(reader) { }

      protected override void AddInputs(InputAdder inputs)
      {
         inputs.AddPlane("Plane", "PLN", "Plane to orient towards point.", Access.Item, Requirement.Optional);
         inputs.AddPoint("Orient Point", "OPOINT", "Point to orient to.", Access.Item, Requirement.Optional);
      }

      protected override void AddOutputs(OutputAdder outputs)
      {
         outputs.AddPlane("Oriented Plane", "PLN", "Oriented Plane.", Access.Item);
      }

      protected override void Process(IDataAccess access)
      {

         access.GetItem(0, out Rhino.Geometry.Plane plane);
         access.GetItem(1, out Rhino.Geometry.Point3d point);

         // The work happens in the library types: the plane becomes a coordinate system, the point
         // becomes a vector, and the oriented result is turned back into a plane.
         var oriented = ZENTANOR.Library.Utility.Geometry.OrientCS(plane.ToCS(), point.ToVector3()).ToPlane();

         access.SetItem(0, oriented);
      }
   }
}
