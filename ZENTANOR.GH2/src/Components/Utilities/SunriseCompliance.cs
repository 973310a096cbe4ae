/*
 * Marks a PTP or LIN motion for compliant Cartesian impedance control. After a full license check,
 * the motion and the two vectors are read, each vector is formatted as a comma-separated text of
 * three floats, and both texts are stored under fixed keys in the data dictionary of a clone of
 * the motion. Any other motion type, or a missing or non-motion input, ends the run with an error
 * and no output.
 */
using System;
using System.Globalization;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GH2.Methods;
using ZENTANOR.GH2.Static;
using Eto.Drawing;
using Rhino.Geometry;

namespace ZENTANOR.GH2.Components.Utilities
{
   [IoId("9e4c2b7a-6d13-4f58-a2c0-7b8e5f1d3a91")]
   public sealed class SunriseCompliance : Component
   {
      private static Grasshopper2.UI.Icon.IIcon _icon;
      protected override Grasshopper2.UI.Icon.IIcon IconInternal => _icon ??= CreateIcon();

      private static Grasshopper2.UI.Icon.IIcon CreateIcon()
      {
         var bmp = Bitmap.FromResource("ZENTANOR.GH2.Resources.sunrise_compliance.png", typeof(SunriseCompliance));
         var licenseState = Configuration.LicenseState;
         return licenseState is { IsValid: true, IsCommunity: false }
           ? Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(bmp)
           : Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(BitmapOperations.OverlayLockBadge(bmp));
      }

      public SunriseCompliance() : base(new Nomen(
        "Motion: Set Compliance (Sunrise)",
        "Sets compliant ('soft') Cartesian impedance control for a LIN or PTP motion on a LANDALIA LBR iiwa running Sunrise: " +
        "spring stiffness in X, Y and Z (N/m) and an additional control force (N). Only the LANDALIA Sunrise core uses it. Requires license.",
        "ZENTANOR", "06 | Utilities",
        3, Rank.Normal))
      {
      }

      public SunriseCompliance(IReader reader) : base(reader) { }

      protected override void AddInputs(InputAdder inputs)
      {
         inputs.AddGeneric("Cartesian Motion", "CARTESIAN MOTION", "LIN or PTP motion to set to compliant mode.", Access.Item, Requirement.Optional);
         inputs.AddVector("Spring Stiffness", "STIFFNESS", "Stiffness in X, Y and Z in N/m (Sunrise: 0 to 5000).", Access.Item, Requirement.Optional)
           .Set(new Vector3d(5000, 5000, 5000));
         inputs.AddVector("Additional Force", "FORCE", "Additional control force in X, Y and Z in N.", Access.Item, Requirement.Optional)
           .Set(new Vector3d(0, 0, 0));
      }

      protected override void AddOutputs(OutputAdder outputs)
      {
         outputs.AddGeneric("Motion", "MOTION", "Compliant motion.", Access.Item);
      }

      protected override void Process(IDataAccess access)
      {
         if (!Configuration.HasFullLicense())
         {
            access.AddError("This component requires a full ZENTANOR license."); return;
         }

         // A missing input and an item that is not an IMotion both end up here, with the same
         // message as an unsupported motion type.
         if (!access.GetItem(0, out IMotion motion))
         {
            access.AddError("Compliance can be set on LIN and PTP motions only.");
            return;
         }
         access.GetItem(1, out Vector3d stiffness);
         access.GetItem(2, out Vector3d force);

         // Both strings are built before the type check, so they are computed even when the motion
         // turns out to be neither PTP nor LIN.
         string stiffnessStr = Vector(stiffness);
         string forceStr = Vector(force);

         // Each branch casts the clone to its concrete type to reach Data, then writes the two
         // keys on the copy rather than on the incoming motion; existing values under those keys
         // are overwritten.
         IMotion result = null;
         if (motion.Type == CommandType.PTP)
         {
            var copy = (PTP)MotionClone.Clone(motion);
            copy.Data.Data["SunriseStiffness"] = stiffnessStr;
            copy.Data.Data["SunriseAdditionalForce"] = forceStr;
            result = copy;
         }
         else if (motion.Type == CommandType.LIN)
         {
            var copy = (LIN)MotionClone.Clone(motion);
            copy.Data.Data["SunriseStiffness"] = stiffnessStr;
            copy.Data.Data["SunriseAdditionalForce"] = forceStr;
            result = copy;
         }
         else
         {
            access.AddError("Compliance can be set on LIN and PTP motions only.");
            return;
         }

         access.SetItem(0, result);
      }

      /// <summary>
      /// Each component is cast to float and written with the invariant culture, so the decimal
      /// mark is always a point and never collides with the comma separator; (5000, 5000, 5000)
      /// becomes "5000,5000,5000" and (0.5, 0, 0) becomes "0.5,0,0". The stated 0 to 5000 stiffness
      /// range is not enforced here.
      /// </summary>
      private static string Vector(Vector3d v)
          => ((float)v.X).ToString(CultureInfo.InvariantCulture) + ","
           + ((float)v.Y).ToString(CultureInfo.InvariantCulture) + ","
           + ((float)v.Z).ToString(CultureInfo.InvariantCulture);
   }
}
