/*
 * Turns the component's link meshes, colours, collision geometry, axis planes, limits and speeds
 * into a six-axis robot definition whose solver comes from a named kinematics family. Process
 * reads and validates every input, then maps the tree inputs onto the seven links: index 0 is the
 * base and 1 to 6 are the moving links. It builds the link parts through BuildLinks and then the
 * CustomRobotProperties. Two fingerprints are kept in instance fields across runs. The geometry
 * fingerprint lets unchanged meshes, colours and collision reuse the built parts, and the
 * definition fingerprint lets an unchanged definition return the same robot object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Parameters;
using Grasshopper2.Types.Colour;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH2.Components.Abstract;
using ZENTANOR.GH2.Converters;
using ZENTANOR.GH2.Methods;
using ZENTANOR.GH2.Params;
using ZENTANOR.Library.Robots.Supervisor;
using Rhino.Geometry;
using Color = System.Drawing.Color;
using Mesh = Rhino.Geometry.Mesh;
using Plane = Rhino.Geometry.Plane;
namespace ZENTANOR.GH2.Components.Robots;

/// <summary>
/// Defines a custom six-axis robot from link meshes, axis planes and per-axis limits.
/// </summary>
[IoId("18ddded5-fd99-4d5b-af36-794a66b8fd6e")]
public sealed class CustomRobot : AutoHullComponent
{
    /// <summary>
    /// Six axes drive seven links, because the static base counts as link 0.
    /// </summary>
    private const int AxisCount = 6;
    private const int LinkCount = 7;

    /// <summary>
    /// Created on first use and then shared by every instance, so the icon shows the license state
    /// as it was when it was first requested.
    /// </summary>
    private static IIcon? _icon;
    /// <summary>
    /// The fingerprint of the inputs that built _links, compared on each run to decide whether
    /// those parts can be reused.
    /// </summary>
    private int _geometryFingerprint;
    private PolyMesh[]? _links;
    /// <summary>
    /// Covers the geometry fingerprint plus every value copied into _robot, so _robot is reused
    /// only while both fingerprints match.
    /// </summary>
    private int _definitionFingerprint;
    private CustomRobotProperties? _robot;

    protected override IIcon IconInternal => _icon ??= CreateIcon();

    /// <summary>
    /// The original robot icon, with the lock badge overlaid for unlicensed sessions.
    /// </summary>
    private static IIcon CreateIcon()
    {
        var base_ = Bitmap.FromResource("ZENTANOR.GH2.Resources.custom_robot.png", typeof(CustomRobot));
        LicenseState? license = Static.Configuration.LicenseState;
        // The plain icon is used only for a present, valid, non-community license; a missing
        // license gets the lock badge too.
        return license is not null && license.IsValid && !license.IsCommunity
            ? AbstractIcon.FromBitmap(base_)
            : AbstractIcon.FromBitmap(Static.BitmapOperations.OverlayLockBadge(base_));
    }

    public CustomRobot() : base(new Nomen("Custom Robot",
        "Defines a custom six-axis robot from link meshes, axis planes, limits and speeds. " +
        "Model the robot in its zero position with the robot root at the world origin; the " +
        "Root Plane then places it. Requires license.", "ZENTANOR", "04 | Other Robots", 6, Rank.Exotic))
    {
    }

    public CustomRobot(IReader reader) : base(reader) { }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddMesh("Link Meshes", "MESHES",
            "Robot link meshes as a tree with one branch per link, the branch index being the " +
            "link: {0} = static base, {1}…{6} = the links moved by axes 1–6 (deeper paths like " +
            "{0;3} count by their last index). A branch may hold any number of meshes, each " +
            "keeping its own colour; links without meshes may be left out. A flat list of " +
            "exactly 7 meshes is read as one mesh per link. Colours come from the mesh vertex " +
            "colours (first face) unless Link Colours is set.",
            Access.Tree, Requirement.MustExist);
        inputs.AddColour("Link Colours", "COLOURS",
            "Optional colours as a tree of the same shape as Link Meshes: per link branch either " +
            "one colour for all meshes of that link or one colour per mesh. A single colour " +
            "applies to every mesh, a flat list of 7 colours gives one per link. Overrides the " +
            "mesh vertex colours.", Access.Tree, Requirement.MayBeMissing);
        inputs.AddGeneric("Collision Geometry", "COLLISION",
            "Optional collision geometry as a tree of the same shape as Link Meshes (branch " +
            "index = link), built with the Collision Geometry Builder; several items in a " +
            "branch are merged. Links without collision geometry get convex hulls decomposed " +
            "from their meshes.", Access.Tree, Requirement.MayBeMissing);
        inputs.AddPlane("Axis Planes", "AXES",
            "Six planes, one per axis in the zero position: the origin lies on the rotation " +
            "axis and the Z axis is the positive rotation direction (right-hand rule); X and Y " +
            "are ignored. Follow the axis layout of the selected kinematics (e.g. LANDALIA: A1 " +
            "vertical through the root, A2 and A3 parallel and horizontal, A4 along the forearm, " +
            "A5 parallel to A3, A6 along the flange). The origin of the A6 plane is also the " +
            "default flange origin.",
            Access.Twig, Requirement.MustExist);
        inputs.AddNumber("Minimum Axis Limits", "MIN LIM",
            "Minimum limit of each of the six axes in degrees.",
            Access.Twig, Requirement.MustExist);
        inputs.AddNumber("Maximum Axis Limits", "MAX LIM",
            "Maximum limit of each of the six axes in degrees.",
            Access.Twig, Requirement.MustExist);
        inputs.AddNumber("Axis Speeds", "VEL",
            "Maximum speed of each of the six axes in degrees per second.",
            Access.Twig, Requirement.MustExist);
        inputs.AddPlane("Flange Plane", "FLANGE",
            "Tool mounting plane in the zero position, Z pointing out of the flange. Leave " +
            "unset to derive it from the A6 plane with the flange convention of the selected " +
            "kinematics.",
            Access.Item, Requirement.MayBeMissing);
        inputs.AddPlane("Root Plane", "ROOT",
            "Position of the robot root in the world. Leave unset for the world origin.",
            Access.Item, Requirement.MayBeMissing);
        Parameter<string> kinematics = inputs.AddText("Kinematics", "KIN",
            "Kinematic family providing the solver and the compatible drivers: " + CustomKinematics.FamilyKeys + ". " +
            string.Join(" ", CustomKinematics.Families.Select(f => f.Key + " = " + f.Description + ".")),
            Access.Item, Requirement.MayBeMissing);
        // Sets the default kinematics key, which matches the fallback value used in Process when
        // the input cannot be read.
        kinematics.Set("LANDALIA");
        Parameter<string> name = inputs.AddText("Name", "NAME",
            "Robot name.", Access.Item, Requirement.MayBeMissing);
        name.Set("Custom Robot");
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("Custom Robot", "ROBOT",
            "Custom robot definition.", Access.Item);
    }

    protected override void Process(IDataAccess access)
    {
        // Without a full license the component only reports an error and sets no output.
        if (!Static.Configuration.HasFullLicense())
        {
            access.AddError("This component requires a full ZENTANOR license.");
            return;
        }

        // --- Inputs -------------------------------------------------------------------------
        Tree<Mesh>? meshTree = null;
        access.GetTree(0, ref meshTree);
        Tree<Colour>? colourTree = null;
        // Optional inputs are read inside try blocks, so a failed read leaves the default (null or
        // Plane.Unset) in place instead of aborting the run.
        try
        {
            access.GetTree(1, ref colourTree);
        }
        catch
        {
            colourTree = null;  // optional
        }
        Tree<PolyMesh>? collisionTree = null;
        try
        {
            access.GetTree(2, ref collisionTree);
        }
        catch
        {
            collisionTree = null;  // optional
        }
        access.GetItemArray(3, out Plane[]? axisPlanes);
        access.GetItemArray(4, out double[]? minLimits);
        access.GetItemArray(5, out double[]? maxLimits);
        access.GetItemArray(6, out double[]? speeds);

        Plane flange = Plane.Unset;
        try { access.GetItem(7, out flange); } catch { flange = Plane.Unset; }
        Plane root = Plane.Unset;
        try { access.GetItem(8, out root); } catch { root = Plane.Unset; }
        string kinematics = "LANDALIA";
        // If the read fails, the preset value stays and the family lookup below still receives a
        // key.
        try { access.GetItem(9, out kinematics); } catch { }
        string name = "Custom Robot";
        try { access.GetItem(10, out name); } catch { }

        // Any missing grouped input ends the run with no output and no added message.
        if (axisPlanes is null || minLimits is null || maxLimits is null || speeds is null)
            return;

        // A null result means the key names no known family, and the error lists the accepted
        // keys.
        CustomKinematics.KinematicsFamily? family = CustomKinematics.FindFamily(kinematics);
        if (family is null)
        {
            access.AddError($"Unknown kinematics \"{kinematics}\". " +
                            $"Use one of: {CustomKinematics.FamilyKeys}.");
            return;
        }

        // --- Links: branches of one mesh tree, one branch per link (index = link) ----------
        var (paths, treeMeshes) = CustomKinematics.TreeBranches(meshTree, mesh => mesh);

        // Returns one mesh list per link, or null together with an error text that is reported as
        // is.
        var linkMeshes = CustomKinematics.MapTreeToLinks(paths!, treeMeshes!, LinkCount,
            "Link Meshes", out string? error);
        if (linkMeshes is null)
        {
            access.AddError(error ?? "Invalid link meshes.");
            return;
        }

        // Colours: a single colour applies to every mesh; otherwise the tree maps to the links
        // with one colour per link or one per mesh. No colour at all lets each part use
        // the mesh vertex colours (first face).
        Color? globalColour = null;
        // Starts with an empty colour list per link, so when no colours are given every part falls
        // back to its mesh vertex colours.
        var linkColours = Enumerable.Range(0, LinkCount).Select(_ => new List<Color>()).ToArray();
        var (colourPaths, colourMeshes) = CustomKinematics.TreeBranches(colourTree, CustomKinematics.ToGdi);
        // Counts colours across all branches. Exactly one colour in total becomes the global
        // colour, and more than one must map onto the links like the meshes do.
        int colourCount = colourMeshes!.Sum(branch => branch.Count);
        if (colourCount == 1)
        {
            globalColour = colourMeshes[0][0];
        }
        else if (colourCount > 1)
        {
            var mapped = CustomKinematics.MapTreeToLinks(colourPaths!, colourMeshes!, LinkCount,
                "Link Colours", out error);
            if (mapped is null)
            {
                access.AddError(error ?? "Invalid link colours.");
                return;
            }
            linkColours = mapped;
        }

        // Collision geometry, one tree per link; several items of a branch are merged.
        var (collisionPaths, collisionTrees) = CustomKinematics.TreeBranches(collisionTree, item => item);
        // Unlike colours, collision geometry is always mapped, and a link with no items keeps an
        // empty list.
        var linkCollision = CustomKinematics.MapTreeToLinks(collisionPaths!, collisionTrees!, LinkCount,
            "Collision Geometry", out error);
        if (linkCollision is null)
        {
            access.AddError(error ?? "Invalid collision geometry.");
            return;
        }

        // --- Validation & limits ------------------------------------------------------------
        bool ok = true;
        // The non-short-circuiting &= runs every count check, so all wrong counts are reported
        // together before returning.
        ok &= ExpectCount(access, axisPlanes.Length, AxisCount, "Axis Planes");
        ok &= ExpectCount(access, minLimits.Length, AxisCount, "Minimum Axis Limits");
        ok &= ExpectCount(access, maxLimits.Length, AxisCount, "Maximum Axis Limits");
        ok &= ExpectCount(access, speeds.Length, AxisCount, "Axis Speeds");
        // A colour list is either one colour per link or exactly one per mesh of that link;
        // anything else would silently drop trailing meshes and shift colours.
        for (int link = 0; link < LinkCount; link++)
        {
            int colourN = linkColours[link].Count;
            int meshN = linkMeshes[link].Count;
            if (colourN > 1 && colourN != meshN)
            {
                // For example, a link with 2 meshes and 3 colours fails here, while 1 colour or 2
                // colours would pass.
                access.AddError($"Link Colours: link {link} has {colourN} colours for {meshN} " +
                                $"meshes; give one colour per link or one per mesh.");
                ok = false;
            }
        }
        if (!ok)
            return;

        // Checks stop at the first failing axis. For example, limits of 90 and 90 fail because the
        // minimum must be strictly below the maximum.
        for (int axis = 0; axis < AxisCount; axis++)
        {
            if (!axisPlanes[axis].IsValid)
            {
                access.AddError($"Axis plane {axis + 1} is invalid; " +
                                "its Z axis defines the rotation axis.");
                return;
            }
            if (minLimits[axis] >= maxLimits[axis])
            {
                access.AddError($"Axis {axis + 1}: the minimum limit must be below the " +
                                "maximum limit.");
                return;
            }
            if (speeds[axis] <= 0)
            {
                access.AddError($"Axis {axis + 1}: the speed must be positive.");
                return;
            }
        }

        // --- Fingerprint & cache --------------------------------------------------------------
        var geometryHash = new HashCode();
        // A missing global colour hashes as 0, so the fingerprint still changes when one is added
        // or removed.
        geometryHash.Add(globalColour?.ToArgb() ?? 0);
        for (int link = 0; link < LinkCount; link++)
        {
            geometryHash.Add(CustomKinematics.Fingerprint(linkMeshes[link]));
            foreach (Color colour in linkColours[link])
                geometryHash.Add(colour.ToArgb());
            foreach (PolyMesh mesh in linkCollision[link])
                geometryHash.Add(mesh is not null ? ContentHash.OfPolyMesh(mesh) : 0);
        }
        int geometryFingerprint = geometryHash.ToHashCode();

        // Rebuilding the parts is skipped when the geometry fingerprint matches the cached one.
        PolyMesh[] links = _links is { } cached && geometryFingerprint == _geometryFingerprint
            ? cached
            : BuildLinks(linkMeshes, linkColours, globalColour, linkCollision, HullStore);
        _links = links;
        _geometryFingerprint = geometryFingerprint;

        // Checks the built parts rather than the inputs. With no meshes at all a warning is
        // raised; otherwise the empty links are listed, for example "Links without meshes: 0, 6 (0
        // = base)."
        var emptyLinks = Enumerable.Range(0, LinkCount).Where(i => links[i].Meshes.Count == 0).ToList();
        if (emptyLinks.Count == LinkCount)
            access.AddWarning("No link meshes: the robot will simulate but shows no geometry.");
        else if (emptyLinks.Count > 0)
            access.AddRemark("Links without meshes: " + string.Join(", ", emptyLinks) + " (0 = base).");

        for (int link = 0; link < LinkCount; link++)
            AutoHulls.Report(access, link == 0 ? "The base" : "Link " + link, links[link],
                CustomKinematics.OutcomeOf(links[link]));
        // Each link is reported on its own first, then all seven outcomes are passed together.
        AutoHulls.ReportFromFile(access, links.Select(CustomKinematics.OutcomeOf));

        MeshInputChecks.WarnHeavyMeshes(access, "Link Meshes", linkMeshes,
            i => i == 0 ? "base" : "link " + i);

        // Only each plane's origin, as a point on the axis, and its normalised Z axis are kept,
        // which is why the plane's X and Y have no effect.
        var axes = new Vector3[AxisCount];
        var directions = new Vector3[AxisCount];
        for (int axis = 0; axis < AxisCount; axis++)
        {
            axes[axis] = axisPlanes[axis].Origin.ToVector3();
            directions[axis] = Vector3.Normalize(axisPlanes[axis].ZAxis.ToVector3());
        }

        // An unset or invalid flange plane is replaced by a frame at the A6 origin, oriented by
        // the family's FlangeX and FlangeY.
        CoordinateSystem flangeCS = flange.IsValid && flange != Plane.Unset
            ? flange.ToCS()
            : new CoordinateSystem(axes[AxisCount - 1], family.FlangeX, family.FlangeY, true);

        // An unset or invalid root plane leaves the robot at the world origin through the identity
        // matrix.
        Matrix4x4 rootCS = root.IsValid && root != Plane.Unset
            ? (Matrix4x4)root.ToCS()
            : Matrix4x4.Identity;

        // --- Cache ----------------------------------------------------------------------------
        var definitionHash = new HashCode();
        // Including the geometry fingerprint means any change to meshes, colours or collision also
        // invalidates the cached robot.
        definitionHash.Add(geometryFingerprint);
        definitionHash.Add(family.Key);
        definitionHash.Add(name ?? "");
        for (int axis = 0; axis < AxisCount; axis++)
        {
            definitionHash.Add(axes[axis]);
            definitionHash.Add(directions[axis]);
            definitionHash.Add(minLimits[axis]);
            definitionHash.Add(maxLimits[axis]);
            definitionHash.Add(speeds[axis]);
        }
        definitionHash.Add(flangeCS.GetMatrix4x4);
        definitionHash.Add(rootCS);
        int definitionFingerprint = definitionHash.ToHashCode();

        // A matching fingerprint hands out the same robot instance as the previous run, so no new
        // definition object is created.
        if (_robot is { } reusable && definitionFingerprint == _definitionFingerprint)
        {
            access.SetItem(0, reusable);
            return;
        }

        // Speeds and limits are narrowed from double to float, and a blank name falls back to
        // "Custom Robot" for both Name and ShortName.
        var robot = new CustomRobotProperties(new Supervisor_Device())
        {
            Instance = "",
            Name = string.IsNullOrWhiteSpace(name) ? "Custom Robot" : name!,
            ShortName = string.IsNullOrWhiteSpace(name) ? "Custom Robot" : name!,
            KinematicsSolver = family.CreateSolver(),
            AxisMap = [],
            AxisCenter = axes,
            AxisDirection = directions,
            AxisSpeed = speeds.Select(v => (float)v).ToArray(),
            AxisRangeMin = minLimits.Select(v => (float)v).ToArray(),
            AxisRangeMax = maxLimits.Select(v => (float)v).ToArray(),
            RootCS = rootCS,
            FlangeCS = (Matrix4x4)flangeCS,
            Geometry = links,
            CollisionGeometry = [],
            ExternalAxes = [],
            ToolDictionary = new Dictionary<string, Tool> { { "0", new Tool() } },
            InitialBase = new Base(),
            Data = new MetaData(),
            RedundancyIndex = 0,
            UseMeshesFromInstance = false
        };

        // The robot and its fingerprint are stored together so the reuse check above compares them
        // as a pair.
        _robot = robot;
        _definitionFingerprint = definitionFingerprint;
        access.SetItem(0, robot);
    }

    /// <summary>
    /// Builds one part per link with its colours and merged collision geometry,
    /// named Base and Link 1 to Link 6.
    /// </summary>
    private static PolyMesh[] BuildLinks(
        List<Mesh>[] linkMeshes,
        List<Color>[] linkColours,
        Color? globalColour,
        List<PolyMesh>[] linkCollision,
        AutoHullStore? store)
    {
        var inputs = new CustomKinematics.PartInput[LinkCount];
        for (int i = 0; i < LinkCount; i++)
        {
            var colours = linkColours[i];
            int count = linkMeshes[i].Count;
            // Colour choice for a link's meshes: the global colour wins, then a single colour for
            // all meshes, then one colour per mesh when the counts match. Otherwise colourAt stays
            // null. For example, 3 meshes with [red] gives all red, and with [red, green, blue]
            // mesh 1 gets green.
            Func<int, Color?>? colourAt = null;
            if (globalColour is not null)
                colourAt = _ => globalColour;
            else if (colours.Count == 1)
                colourAt = _ => Pick(colours[0]);
            else if (colours.Count == count && count > 0)
                colourAt = index => Pick(colours[index]);  // one colour per mesh
            // All collision items of a link are merged into one part before building, as the input
            // description promises.
            PolyMesh? collision = CustomKinematics.MergeCollision(linkCollision[i]);
            inputs[i] = new CustomKinematics.PartInput(linkMeshes[i], collision, colourAt, true, "link" + i);
        }

        var parts = CustomKinematics.BuildParts(inputs, store);
        for (int i = 0; i < LinkCount; i++)
            parts[i].Name = i == 0 ? "Base" : "Link " + i;
        return parts;
    }

    /// <summary>
    /// Returns null for an empty colour, the colour otherwise.
    /// </summary>
    private static Color? Pick(Color colour) => colour.IsEmpty ? null : colour;

    /// <summary>
    /// Adds an error and returns false when a grouped input holds an unexpected number of values.
    /// </summary>
    private static bool ExpectCount(IDataAccess access, int actual, int expected, string inputName)
    {
        if (actual == expected)
            return true;
        // For example, five axis planes produce "Axis Planes expects 6 values but received 5."
        access.AddError($"{inputName} expects {expected} values but received {actual}.");
        return false;
    }
}
