/*
 * Builds a six-axis robot definition from per-link meshes, colours, optional collision geometry,
 * six axis planes, limits, speeds, a flange plane, a root plane and a named kinematic family.
 * SolveInstance reads and validates the inputs and maps each input tree onto seven links through
 * CustomKinematics. It then builds the link colliders in BuildLinks and wraps everything in
 * CustomRobotProperties inside a Robot goo. Two fingerprints kept in fields carry work across
 * solutions: the geometry one keeps the built links, and the definition one keeps the output goo
 * and its solver. The license check runs first, and a failing check ends the solution without any
 * output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GH.Components.Abstract;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Methods;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Properties;
using ZENTANOR.GH.Static;
using ZENTANOR.Library.Robots.Supervisor;
using Rhino.Geometry;
using Mesh = Rhino.Geometry.Mesh;
using Plane = Rhino.Geometry.Plane;
using Tool = ZENTANOR.Core.Classes.Tool;
// ReSharper disable PossibleMultipleEnumeration

namespace ZENTANOR.GH.Components.Robots;

/// <summary>
/// Derives from AutoHullComponent, whose HullStore is handed to BuildLinks so that links without
/// explicit collision geometry get hulls decomposed from their meshes.
/// </summary>
public class CustomRobot : AutoHullComponent
{
    /// <summary>Number of rotational axes of a six-axis robot.</summary>
    private const int AxisCount = 6;

    /// <summary>Number of links: the static base plus one per axis.</summary>
    private const int LinkCount = AxisCount + 1;

    /// <summary>Fingerprint of the part geometry; the bodies are rebuilt only when it changes.</summary>
    private int _geometryFingerprint;

    /// <summary>Built colliders of the links of <c>_geometryFingerprint</c>.</summary>
    private PolyMesh[] _links;

    /// <summary>Fingerprint of the inputs; the robot values are recomputed only when it changes.</summary>
    private int _definitionFingerprint;

    /// <summary>Robot goo of <c>_definitionFingerprint</c>, output as is while the inputs are unchanged.</summary>
    private Params.Robot _robotGoo;

    /// <summary>Icon shown while the license is invalid.</summary>
    private Bitmap _cachedIcon;
    
    public CustomRobot() : base("Custom Robot", "CUSTOM ROBOT", "Defines a custom six-axis robot from link meshes, axis planes, limits and speeds. Model the robot in its zero position with the robot root at the world origin; the Root Plane then places it. Requires license.",
        "ZENTANOR Preview", "04 | Other Robots")
    {
    }

    #region Inputs and Outputs

    /// <summary>
    /// Registers eleven inputs whose indices 0 to 10 are read by position in SolveInstance and in
    /// the Optional flags below, so inserting or reordering an input shifts every index after it.
    /// </summary>
    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddMeshParameter("Link Meshes", "MESHES",
            "Robot link meshes as a tree with one branch per link, the branch index being the link: {0} = static base, {1}…{6} = the links moved by axes 1–6 (deeper paths like {0;3} count by their last index). A branch may hold any number of meshes, each keeping its own colour; links without meshes may be left out. A flat list of exactly 7 meshes is read as one mesh per link. Colours come from the mesh vertex colours (first face) unless Link Colours is set.",
            GH_ParamAccess.tree);
        pManager.AddColourParameter("Link Colours", "COLOURS",
            "Optional colours as a tree of the same shape as Link Meshes: per link branch either one colour for all meshes of that link or one colour per mesh. A single colour applies to every mesh, a flat list of 7 colours gives one per link. Overrides the mesh vertex colours.",
            GH_ParamAccess.tree);
        pManager.AddParameter(new CollisionGeometryParam(), "Collision Geometry", "COLLISION",
            "Optional collision geometry as a tree of the same shape as Link Meshes (branch index = link), built with the Collision Geometry Builder; several items in a branch are merged. Links without collision geometry get convex hulls decomposed from their meshes.",
            GH_ParamAccess.tree);
        pManager.AddPlaneParameter("Axis Planes", "AXES",
            "Six planes, one per axis in the zero position: the origin lies on the rotation axis and the Z axis is the positive rotation direction (right-hand rule); X and Y are ignored. Follow the axis layout of the selected kinematics (e.g. LANDALIA: A1 vertical through the root, A2 and A3 parallel and horizontal, A4 along the forearm, A5 parallel to A3, A6 along the flange). The origin of the A6 plane is also the default flange origin.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Minimum Axis Limits", "MIN LIM", "Minimum limit of each of the six axes in degrees.",
            GH_ParamAccess.list);
        pManager.AddNumberParameter("Maximum Axis Limits", "MAX LIM", "Maximum limit of each of the six axes in degrees.",
            GH_ParamAccess.list);
        pManager.AddNumberParameter("Axis Speeds", "VEL", "Maximum speed of each of the six axes in degrees per second.",
            GH_ParamAccess.list);
        pManager.AddPlaneParameter("Flange Plane", "FLANGE",
            "Tool mounting plane in the zero position, Z pointing out of the flange. Leave unset to derive it from the A6 plane with the flange convention of the selected kinematics.",
            GH_ParamAccess.item, Plane.Unset);
        pManager.AddPlaneParameter("Root Plane", "ROOT",
            "Position of the robot root in the world. Leave unset for the world origin.", GH_ParamAccess.item, Plane.Unset);
        pManager.AddTextParameter("Kinematics", "KIN", "Kinematic family providing the solver and the compatible drivers: " + CustomKinematics.FamilyKeys + ". " +
            string.Join(" ", CustomKinematics.Families.Select(f => $"{f.Key} = {f.Description}.")), GH_ParamAccess.item, "LANDALIA");
        pManager.AddTextParameter("Name", "NAME", "Robot name.", GH_ParamAccess.item, "Custom Robot");
        // Colours, collision geometry, flange plane and root plane may stay unconnected; the
        // indices refer to the registration order above.
        pManager[1].Optional = true;
        pManager[2].Optional = true;
        pManager[7].Optional = true;
        pManager[8].Optional = true;
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new RobotParam(), "Custom Robot", "ROBOT", "Custom robot definition.", GH_ParamAccess.item);
    }

    #endregion

    #region Solution

    /// <summary>
    /// Validates every input before building anything and returns early on the first fatal error.
    /// It then reuses the cached links or goo when the fingerprints match, and otherwise rebuilds
    /// them and stores the new fingerprints.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        if (!Configuration.HasFullLicense())
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
            return;
        }

        var meshesTree = new GH_Structure<GH_Mesh>();
        var coloursTree = new GH_Structure<GH_Colour>();
        var collisionGeometryTree = new GH_Structure<CollisionGeometry>();
        var axisPlanes = new List<Plane>();
        var minimumLimits = new List<double>();
        var maximumLimits = new List<double>();
        var speeds = new List<double>();
        var flangePlane = Plane.Unset;
        var rootPlane = Plane.Unset;
        var kinematics = "LANDALIA";
        var name = "Custom Robot";

        // Only the mesh tree is required here; the colour and collision trees are read without a
        // check and may stay empty.
        if (!DA.GetDataTree(0, out meshesTree)) return;
        DA.GetDataTree(1, out coloursTree);
        DA.GetDataTree(2, out collisionGeometryTree);
        // A collision item whose Value is null stops the solution with an error before any later
        // input is read.
        if (collisionGeometryTree != null && collisionGeometryTree.AllData(true).OfType<CollisionGeometry>().Any(goo => goo.Value is null))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, NotPersisted.CollisionMessage("The Collision Geometry input"));
            return;
        }
        // The four per-axis lists are required; their lengths are checked against AxisCount
        // further down.
        if (!DA.GetDataList(3, axisPlanes)) return;
        if (!DA.GetDataList(4, minimumLimits)) return;
        if (!DA.GetDataList(5, maximumLimits)) return;
        if (!DA.GetDataList(6, speeds)) return;
        DA.GetData(7, ref flangePlane);
        DA.GetData(8, ref rootPlane);
        DA.GetData(9, ref kinematics);
        DA.GetData(10, ref name);

        // FindFamily returns null for a key it does not know, which ends the solution with the
        // list of valid keys.
        var family = CustomKinematics.FindFamily(kinematics);
        if (family is null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                $"Unknown kinematics \"{kinematics}\". Use one of: {CustomKinematics.FamilyKeys}.");
            return;
        }

        (var meshPaths, var meshBranches) = CustomKinematics.TreeBranches(meshesTree, goo => goo?.Value);
        // MapTreeToLinks yields one list per link, LinkCount lists in all, or null together with
        // an error text in treeError.
        var linkMeshes = CustomKinematics.MapTreeToLinks(meshPaths, meshBranches, LinkCount, "Link Meshes", out var treeError);
        if (linkMeshes is null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, treeError ?? "Invalid link meshes."); return; }

        Color? globalColour = null;
        var linkColours = Enumerable.Range(0, LinkCount).Select(_ => new List<Color>()).ToArray();
        // Exactly one colour becomes globalColour and applies to every mesh of every link. More
        // than one colour is mapped per link, and no colour leaves the seven lists empty. Null
        // colour goo maps to Color.Empty, which Pick later turns into no colour.
        if (coloursTree is not null && coloursTree.DataCount == 1) globalColour = coloursTree.AllData(true).OfType<GH_Colour>().Select(goo => goo.Value).FirstOrDefault();
        else if (coloursTree is not null && coloursTree.DataCount > 1)
        {
            (var colourPaths, var colourBranches) = CustomKinematics.TreeBranches(coloursTree, goo => goo?.Value ?? Color.Empty);
            var mapped = CustomKinematics.MapTreeToLinks(colourPaths, colourBranches, LinkCount, "Link Colours", out treeError);
            if (mapped is null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, treeError ?? "Invalid link colours."); return; }
            linkColours = mapped;
        }
        (var collisionPaths, var collisionBranches) = CustomKinematics.TreeBranches(collisionGeometryTree, goo => goo);
        var linkCollision = CustomKinematics.MapTreeToLinks(collisionPaths, collisionBranches, LinkCount,
            "Collision Geometry", out treeError);
        if (linkCollision is null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, treeError ?? "Invalid collision geometry."); return; }

        // The results are combined with &= instead of returning early, so every count error is
        // reported in the same solution.
        var valid = true;
        valid &= ExpectCount(axisPlanes.Count, AxisCount, "Axis Planes");
        valid &= ExpectCount(minimumLimits.Count, AxisCount, "Minimum Axis Limits");
        valid &= ExpectCount(maximumLimits.Count, AxisCount, "Maximum Axis Limits");
        valid &= ExpectCount(speeds.Count, AxisCount, "Axis Speeds");
        for (var i = 0; i < LinkCount; i++)
        {
            var colourCount = linkColours[i].Count;
            var meshCount = linkMeshes[i].Count;
            // A link accepts zero colours, one colour for all its meshes, or one per mesh. For
            // example, a link with 3 meshes passes with 0, 1 or 3 colours and fails with 2.
            if (colourCount != 0 && colourCount != 1 && colourCount != meshCount)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Link Colours: link {i} has {colourCount} colours for {meshCount} meshes; give one colour per link or one per mesh.");
                valid = false;
            }
        }
        if (!valid) return;

        // These checks stop at the first failing axis. The minimum must be strictly below the
        // maximum, so equal limits such as -90 and -90 are rejected, and a speed of 0 is rejected.
        for (var i = 0; i < AxisCount; i++)
        {
            if (!axisPlanes[i].IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Axis plane {i + 1} is invalid; its Z axis defines the rotation axis.");
                return;
            }
            if (minimumLimits[i] >= maximumLimits[i])
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Axis {i + 1}: the minimum limit must be below the maximum limit.");
                return;
            }
            if (speeds[i] <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Axis {i + 1}: the speed must be positive.");
                return;
            }
        }

        /* The part bodies depend only on the geometry, so edits of the limits and axes keep them. */
        var geometryHash = new HashCode();
        // The global colour is hashed so that changing it rebuilds the bodies; 0 stands for no
        // global colour.
        geometryHash.Add(globalColour?.ToArgb() ?? 0);
        for (var i = 0; i < LinkCount; i++)
        {
            // Per link, the mesh fingerprint, each colour's ARGB value and each collision item's
            // Hash (0 for a null item) enter the hash.
            geometryHash.Add(CustomKinematics.Fingerprint(linkMeshes[i], Array.Empty<int>()));
            foreach (var colour in linkColours[i]) geometryHash.Add(colour.ToArgb());
            foreach (var collision in linkCollision[i]) geometryHash.Add(collision?.Hash ?? 0);
        }
        var geometryFingerprint = geometryHash.ToHashCode();
        // The cached links are reused only when a build already exists and the geometry
        // fingerprint matches. The fields are written either way, so they always describe the
        // links used in this solution.
        var links = geometryFingerprint == _geometryFingerprint && _links is not null
            ? _links
            : BuildLinks(linkMeshes, linkColours, globalColour, linkCollision, HullStore);
        _links = links;
        _geometryFingerprint = geometryFingerprint;

        // Collects the indices of the links whose built collider holds no meshes. All seven give a
        // warning, and some of them give a remark that lists their indices.
        var empty = Enumerable.Range(0, LinkCount).Where(i => links[i].Meshes.Count == 0).ToList();
        if (empty.Count == LinkCount)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No link meshes: the robot will simulate but shows no geometry.");
        else if (empty.Count > 0)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Links without meshes: {string.Join(", ", empty)} (0 = base).");

        // Reports the hull outcome of each link under a readable label, then the outcome read from
        // file across all links, then a warning for heavy input meshes.
        for (var i = 0; i < LinkCount; i++) AutoHulls.Report(this, i == 0 ? "The base" : $"Link {i}", links[i], CustomKinematics.OutcomeOf(links[i]));
        AutoHulls.ReportFromFile(this, links.Select(CustomKinematics.OutcomeOf));
        MeshInputChecks.WarnHeavyMeshes(this, "Link Meshes", linkMeshes, i => i == 0 ? "base" : $"link {i}");

        // Converts each axis plane to System.Numerics vectors: the origin becomes the axis centre
        // and the normalised Z axis the rotation direction, while X and Y are dropped.
        var axisCentres = new Vector3[AxisCount];
        var axisDirections = new Vector3[AxisCount];
        for (var i = 0; i < AxisCount; i++)
        {
            axisCentres[i] = Geometry.ToVector3(axisPlanes[i].Origin);
            axisDirections[i] = Vector3.Normalize(Geometry.ToVector3(axisPlanes[i].ZAxis));
        }
        // A set and valid flange plane is used as given. Otherwise the flange sits at the A6
        // origin with the family's FlangeX and FlangeY directions.
        var flangeCS = flangePlane != Plane.Unset && flangePlane.IsValid
            ? Geometry.ToCS(flangePlane)
            : new CoordinateSystem(axisCentres[AxisCount - 1], family.FlangeX, family.FlangeY, true);
        // An unset or invalid root plane gives the identity matrix, which places the root at the
        // world origin.
        var rootCS = rootPlane != Plane.Unset && rootPlane.IsValid
            ? (Matrix4x4)Geometry.ToCS(rootPlane)
            : Matrix4x4.Identity;

        /* The robot wrapper holds the IK solver, so it is rebuilt only when an input changes and reused
           (the same reference) otherwise. */
        var definitionHash = new HashCode();
        // The geometry fingerprint is part of the definition hash, so any geometry change also
        // rebuilds the robot and its solver.
        definitionHash.Add(geometryFingerprint);
        definitionHash.Add(family.Key);
        definitionHash.Add(name ?? "");
        for (var i = 0; i < AxisCount; i++)
        {
            definitionHash.Add(axisCentres[i]);
            definitionHash.Add(axisDirections[i]);
            definitionHash.Add(minimumLimits[i]);
            definitionHash.Add(maximumLimits[i]);
            definitionHash.Add(speeds[i]);
        }
        definitionHash.Add(flangeCS.GetMatrix4x4);
        definitionHash.Add(rootCS);
        var definitionFingerprint = definitionHash.ToHashCode();
        // With unchanged inputs the same goo reference is output again, and the new properties and
        // solver are never built.
        if (_robotGoo is not null && definitionFingerprint == _definitionFingerprint)
        {
            DA.SetData(0, _robotGoo);
            return;
        }

        // A blank name falls back to "Custom Robot". Limits and speeds are narrowed to float. The
        // colliders go into Geometry while CollisionGeometry stays empty, and the tool dictionary
        // holds one default tool under the key "0".
        var properties = new CustomRobotProperties(new Supervisor_Device())
        {
            Instance = string.Empty,
            Name = string.IsNullOrWhiteSpace(name) ? "Custom Robot" : name,
            ShortName = string.IsNullOrWhiteSpace(name) ? "Custom Robot" : name,
            KinematicsSolver = family.CreateSolver(),
            AxisMap = Array.Empty<AxisName>(),
            AxisCenter = axisCentres,
            AxisDirection = axisDirections,
            AxisSpeed = speeds.Select(v => (float)v).ToArray(),
            AxisRangeMin = minimumLimits.Select(v => (float)v).ToArray(),
            AxisRangeMax = maximumLimits.Select(v => (float)v).ToArray(),
            RootCS = rootCS,
            FlangeCS = (Matrix4x4)flangeCS,
            Geometry = links,
            CollisionGeometry = Array.Empty<PolyMesh>(),
            ExternalAxes = Array.Empty<ExternalAxis>(),
            ToolDictionary = new Dictionary<string, Tool> { { "0", new Tool() } },
            InitialBase = new Base(),
            Data = new MetaData(),
            RedundancyIndex = 0,
            UseMeshesFromInstance = false,
        };

        // The cache fields are updated only here, after every check has passed, so a failed
        // solution leaves the previous goo cached.
        _robotGoo = new Params.Robot(properties);
        _definitionFingerprint = definitionFingerprint;
        DA.SetData(0, _robotGoo);
    }

    /// <summary>
    /// Decomposes the colliders of the per-link meshes with their per-mesh colours, then overrides the
    /// colliders of the links whose collision geometry was given explicitly.
    /// </summary>
    /// <param name="linkMeshes">The meshes of each link.</param>
    /// <param name="linkColours">The colours of each link's meshes.</param>
    /// <param name="globalColour">A colour applied to every mesh, or <see langword="null"/>.</param>
    /// <param name="linkCollision">The collision geometry of each link; several items in one list are merged.</param>
    /// <param name="store">The store of the decomposed hulls.</param>
    /// <returns>The colliders of the links.</returns>
    private static PolyMesh[] BuildLinks(List<Mesh>[] linkMeshes, List<Color>[] linkColours, Color? globalColour, List<CollisionGeometry>[] linkCollision, AutoHullStore store)
    {
        // For each link, one part input is built that pairs its meshes with a colour function and
        // its merged collision geometry, and CustomKinematics.BuildParts then turns all seven into
        // colliders.
        var parts = new CustomKinematics.PartInput[LinkCount];
        for (var i = 0; i < LinkCount; i++)
        {
            var colours = linkColours[i];
            var meshCount = linkMeshes[i].Count;
            Func<int, Color?> colourOf = null;
            // The global colour wins over everything else. Otherwise one colour applies to every
            // mesh, and a matching count gives each mesh its own colour. Any other case, such as
            // zero colours, leaves colourOf null, so no colour override is applied.
            if (globalColour is not null) colourOf = _ => globalColour;
            else if (colours.Count == 1) colourOf = _ => Pick(colours[0]);
            else if (colours.Count == meshCount && meshCount > 0) colourOf = index => Pick(colours[index]);

            // All collision items of a link are merged into one mesh, and null goo is passed on as
            // null.
            var mesh = CustomKinematics.MergeCollision(linkCollision[i].Select(goo => goo?.Value));
            parts[i] = new CustomKinematics.PartInput(linkMeshes[i], mesh, colourOf,
                true, $"link{i}");
        }

        var links = CustomKinematics.BuildParts(parts, store);
        // The colliders are named "Base" and "Link 1" to "Link 6" after building.
        for (var i = 0; i < LinkCount; i++) links[i].Name = i == 0 ? "Base" : $"Link {i}";
        return links;
    }

    /// <summary>Converts a non-empty colour into a nullable one.</summary>
    private static Color? Pick(Color colour) => colour.IsEmpty ? null : colour;

    /// <summary>Adds a runtime message when a list does not have the expected number of values.</summary>
    /// <param name="actual">The actual count.</param>
    /// <param name="expected">The expected count.</param>
    /// <param name="inputName">The input name.</param>
    /// <returns><see langword="true"/> when the count matches.</returns>
    private bool ExpectCount(int actual, int expected, string inputName)
    {
        // Used by SolveInstance to accumulate count errors; for example 5 axis planes give "Axis
        // Planes expects 6 values but received 5."
        if (actual == expected) return true;
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{inputName} expects {expected} values but received {actual}.");
        return false;
    }

    #endregion

    #region Assets

    public override GH_Exposure Exposure => GH_Exposure.senary;
    /// <summary>
    /// Without a full license, the icon with the lock badge overlay is built once and kept in
    /// _cachedIcon for later calls.
    /// </summary>
    protected override Bitmap Icon => Configuration.HasFullLicense() ? Resources.custom_robot : (_cachedIcon ??= BitmapOperations.OverlayLockBadge(Resources.custom_robot, Resources.member_watermark));
    public override Guid ComponentGuid => new Guid("{18ddded5-fd99-4d5b-af36-794a66b8fd6e}");

    #endregion
}
