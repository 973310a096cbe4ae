/*
 * Builds a robot carried by a user-defined linear rail from meshes, a travel direction, a range
 * and a speed. Process checks the license first. It then reads the inputs, with optional reads
 * allowed to fail, and rejects an invalid plane, a zero-length range or a non-positive speed. It
 * gets carriage and rail geometry from two per-instance PartCache fields, each keyed by a mesh
 * fingerprint and filled by a builder delegate. Finally it wraps that geometry in a linear
 * external axis and outputs the robot with the axis appended.
 */
using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH2.Converters;
using ZENTANOR.GH2.Methods;
using static ZENTANOR.GH2.Methods.CustomKinematics;
using ZENTANOR.GH2.Params;
using ZENTANOR.GH2.Static;
using Rhino.Geometry;
using Mesh = Rhino.Geometry.Mesh;

namespace ZENTANOR.GH2.Components.ExternalAxes;

/// <summary>
/// Defines a user-provided custom linear axis (rail): the robot sits at the Frame position
/// for axis value 0, and the axis value displaces it along the Z axis of the Axis Plane.
/// The meshes are modelled in world coordinates at axis value 0.
/// </summary>
[IoId("b94aca8e-20c8-421b-8b94-261747a2c811")]
public sealed class CustomLinearAxis : ZENTANOR.GH2.Components.Abstract.AutoHullComponent
{
    /// <summary>
    /// Static and lazily created, so the first access for the process decides the icon, and every
    /// instance shares it; the license state read in CreateIcon is not read again afterwards.
    /// </summary>
    private static IIcon? _icon;
    protected override IIcon IconInternal => _icon ??= CreateIcon();

    private static IIcon CreateIcon()
    {
        var original = Bitmap.FromResource("ZENTANOR.GH2.Resources.custom_linear_axis.png", typeof(CustomLinearAxis));
        var license = Configuration.LicenseState;
        // Only a license that is non-null, valid and not community gets the plain bitmap; a
        // missing, invalid or community license gets the lock badge overlaid.
        if (license is not null && license.IsValid && !license.IsCommunity)
            return AbstractIcon.FromBitmap(original);
        return AbstractIcon.FromBitmap(BitmapOperations.OverlayLockBadge(original));
    }

    /// <summary>
    /// One cache per part, so the carriage and the rail are each looked up under their own
    /// fingerprint in Process.
    /// </summary>
    private readonly PartCache _carriageCache = new();
    private readonly PartCache _staticCache = new();

    public CustomLinearAxis() : base(new Nomen("Custom Linear Axis", "Defines a custom linear axis (rail) carrying the robot. The robot sits at the Frame position at axis value 0 and travels along the Z axis of the Axis Plane. Meshes are modelled in world coordinates at axis value 0. Requires license.", "ZENTANOR", "04 | Other Robots", 6)) { }

    public CustomLinearAxis(IReader reader) : base(reader) { }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddGeneric("Robot", "ROBOT", "Robot to be mounted on the linear axis.", Access.Item);
        inputs.AddGeneric("Frame", "FRAME", "Robot position on the rail at axis value 0. Default: world origin.", Access.Item, Requirement.MayBeMissing);
        inputs.AddPlane("Axis Plane", "AXIS", "Direction of travel: the plane's Z axis is the direction the axis value (mm) moves the robot in; the origin, X and Y are ignored.", Access.Item);
        inputs.AddInterval("Axis Range", "RANGE", "Travel range in mm, e.g. 0 to 3400.", Access.Item);
        ((Parameter<double>)inputs.AddNumber("Speed", "VEL", "Maximum speed in mm/s.", Access.Item)).Set(new[] { 1000.0 });
        inputs.AddMesh("Carriage Mesh", "CARRIAGE", "Meshes of the carriage that moves with the robot, modelled at axis value 0. Colours from the mesh vertex colours.", Access.List, Requirement.MayBeMissing);
        inputs.AddMesh("Static Mesh", "STATIC", "Meshes of the stationary rail (visual only).", Access.List, Requirement.MayBeMissing);
        inputs.AddGeneric("Carriage Collision", "COLLISION", "Optional convex collision geometry of the carriage (the rail piece the collision check evaluates). When empty, hulls are decomposed from the carriage meshes.", Access.Item, Requirement.MayBeMissing);
        ((Parameter<string>)inputs.AddText("Name", "NAME", "Axis name.")).Set(new[] { "Custom Linear Axis" });
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("Robot on Linear Axis", "ROBOT", "Robot with the custom linear axis.");
    }

    protected override void Process(IDataAccess access)
    {
        // The license check comes before any input is read, so an unlicensed run reports the error
        // and outputs nothing.
        if (!Configuration.HasFullLicense())
        {
            access.AddError("This component requires a full ZENTANOR license.");
            return;
        }

        access.GetItem(0, out IRobotProperties robot);
        // Without a robot the component returns with no message and no output.
        if (robot is null) return;

        CartesianPosition? frame = null;
        // Exceptions from optional reads are swallowed, so the value preset just above is kept
        // unless the read wrote another one: frame null, speed 1000, meshes null, the default
        // name.
        try
        {
            access.GetItem(1, out frame);
        }
        catch
        {
        }

        access.GetItem(2, out Plane plane);
        access.GetItem(3, out Interval range);
        double speed = 1000.0;
        try
        {
            access.GetItem(4, out speed);
        }
        catch
        {
        }

        Mesh[]? carriage = null;
        try
        {
            access.GetItemArray(5, out carriage);
        }
        catch
        {
        }
        Mesh[]? statik = null;
        try
        {
            access.GetItemArray(6, out statik);
        }
        catch
        {
        }

        PolyMesh? carriageCollision = null;
        try
        {
            access.GetItem(7, out carriageCollision);
        }
        catch
        {
        }

        string name = "Custom Linear Axis";
        try
        {
            access.GetItem(8, out name);
        }
        catch
        {
        }

        // The Z axis is the travel direction — an invalid plane means no direction at all.
        if (!plane.IsValid)
        {
            access.AddError("The Axis Plane is invalid; its Z axis is the direction of travel.");
            return;
        }

        // A range like 500 to 500 is rejected here, but a reversed range such as 3400 to 0 passes
        // and is turned around below.
        if (!range.IsValid || range.Length == 0)
        {
            access.AddError("The Axis Range must span a travel distance, e.g. 0 to 3400.");
            return;
        }

        if (speed <= 0)
        {
            access.AddError("The speed must be positive.");
            return;
        }

        // Ensures T0 <= T1, so 3400 to 0 becomes 0 to 3400 and the axis receives the minimum then
        // the maximum.
        range.MakeIncreasing();

        // Null mesh inputs become empty arrays, so the fingerprint and builder calls always
        // receive a list.
        var carriageList = carriage ?? System.Array.Empty<Mesh>();
        var staticList = statik ?? System.Array.Empty<Mesh>();

        // The key adds a hash of the collision geometry, or 0 when absent, to the mesh
        // fingerprint, so changing only the collision input gives a new key. The builder runs with
        // auto hulls on, using the component's HullStore under slot "carriage".
        PolyMesh carriageGeometry = _carriageCache.Get(
            CustomKinematics.Fingerprint(carriageList, new[] { carriageCollision is null ? 0 : ContentHash.OfPolyMesh(carriageCollision) }),
            () => CustomKinematics.BuildPart(carriageList, carriageCollision, null, autoHulls: true, store: HullStore, slot: "carriage"));
        // The rail is built with no collision, no auto hulls and no store, matching its
        // visual-only input.
        PolyMesh staticGeometry = _staticCache.Get(
            CustomKinematics.Fingerprint(staticList),
            () => CustomKinematics.BuildPart(staticList, collision: null, null, autoHulls: false, store: null, slot: null));

        // Both reports use the carriage outcome; the static rail's outcome is not reported.
        AutoHulls.ReportFromFile(access, CustomKinematics.OutcomeOf(carriageGeometry));
        AutoHulls.Report(access, "The carriage", carriageGeometry, CustomKinematics.OutcomeOf(carriageGeometry));

        MeshInputChecks.WarnHeavyMeshes(access, "Carriage Mesh", carriageList);
        MeshInputChecks.WarnHeavyMeshes(access, "Static Mesh", staticList);

        // A blank or whitespace-only name falls back to the default, and the same string is passed
        // as both name arguments.
        string axisName = string.IsNullOrWhiteSpace(name) ? "Custom Linear Axis" : name;
        // Only the plane's Z axis is used as the travel vector. A missing frame becomes a default
        // CartesianPosition, and the range and speed are narrowed to float.
        var axis = ExternalAxis.CreateLinearRail(
            axisName, axisName,
            frame ?? new CartesianPosition(),
            Geometry.ToVector3(plane.ZAxis),
            (float)range.T0, (float)range.T1, (float)speed,
            carriageGeometry, staticGeometry);
        access.SetItem(0, CustomKinematics.AppendExternalAxis(robot, axis));
    }
}
