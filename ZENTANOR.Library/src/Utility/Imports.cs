/*
 * Converts toolpaths into an ImportResult of motions and inserted commands, from four inputs:
 * extrusion-printer G-code, an XML NC format, generic NC G-code, and robot .src programs or .dat
 * data lists. Each importer takes either a file path or the raw text. The three G-code and XML
 * importers first parse the input into an ordered list of events (movements or commands) while
 * tracking modal state. They then optionally thin straight runs with ReduceSections and emit LIN,
 * Circular, PTP or Axis motions, turning arcs into three-point Circular motions or sampled LIN
 * moves. Read and parse failures are caught and reported as errors or warnings on the result.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Extensions;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Axis = ZENTANOR.Core.Commands.Motion.Axis;
using TransformExtensions = ZENTANOR.Core.Geometry.Extensions.Extensions;

namespace ZENTANOR.Library.Utility;

/// <summary>
/// Provides static methods for importing robot or machine paths from external file formats.
/// </summary>
public class Imports
{
    /// <summary>
    /// Warning text for LIN, PTP and CIRC lines whose target is not a braced aggregate.
    /// ParseSrcFile uses it as a key in its skip groups, so all such lines are counted under one
    /// message.
    /// </summary>
    private const string NamedPointReason =
        "motion to a named point (e.g. PTP XP1, as taught inline forms write it): not imported; the .dat file declares the points";

    /// <summary>
    /// Dictionary key under which ParseKrlAggregate stores the type written before a colon, such as
    /// E6POS in {E6POS: X 1}. Component names are built only from letters, digits and underscores,
    /// so this key can never collide with one.
    /// </summary>
    private const string TypeKey = ":";
    /// <summary>
    /// Key for the first component that is a bare name with no blank and value, such as X100.
    /// Readable rejects any aggregate that holds it.
    /// </summary>
    private const string UnsplitKey = "?";

    /// <summary>
    /// Used as the skip reason in ParseSrcFile and as the warning text in ParseDatFile whenever
    /// Readable rejects an aggregate.
    /// </summary>
    private const string UnreadableReason =
        "motion literal with a component that is not a name, a blank and a number (X100 for X 100, a variable, an unknown name): not imported";

    /// <summary>
    /// Posture string CartesianBuffer reports until an aggregate supplies an S component.
    /// </summary>
    private const string DefaultPosture = "010";

    /// <summary>
    /// Imports FDM toolpath from an 3DP file (Ultimaker Cura, Prusa Slicer..).
    /// </summary>
    /// <param name="data">The 3DP string path or content to import.</param>
    /// <param name="orientPt">The reference point used to determine tool orientation.</param>
    /// <param name="xyzTolerance">Max. distance of middle point of three points to be removed from segment</param>
    /// <param name="extrudeTolerance">Max. extrude value difference between two movements (one of the movements should have the same feedrate, preferably the most current one)</param>
    /// <param name="speedMultiplier">Speed multiplier for robot velocity (1.0 = same as in the imported file, 0.5 = 50% speed).</param>
    /// <param name="extAxisIndex">Index of the non-printing external axis that carries the relative extruder position E (1 to 4).</param>
    /// <param name="boolVariableName">If not empty, the extruder state (extruding or not) is stored in this $CAPTURE_BOOL_GLOBAL variable before each movement.</param>
    /// <param name="floatVariableName">If not empty, the relative extruder position E is stored in this $CAPTURE_FLOAT_GLOBAL variable before each movement.</param>
    /// <returns>An <see cref="ImportResult"/> containing the imported commands or errors.</returns>
    public static ImportResult Import3DP(string data, Vector3 orientPt, float xyzTolerance = 0.0f,
        float extrudeTolerance = 0.0f, float speedMultiplier = 1.0f / 60000,
        int extAxisIndex = 1, string? boolVariableName = null, string? floatVariableName = null)
    {
        // Works in three passes: parse lines into events while tracking printer state, split the
        // movement points into sections and optionally reduce them, then emit commands and LIN
        // motions.
        var result = new ImportResult();

        if (string.IsNullOrWhiteSpace(data))
        {
            result.AddError("Input data is empty.");
            return result;
        }

        string[] lines;
        // The argument is read as a path when such a file exists, and otherwise as the G-code text
        // itself.
        if (File.Exists(data))
        {
            try
            {
                lines = File.ReadAllLines(data);
            }
            catch (Exception ex)
            {
                result.AddError($"Failed to read file: {ex.Message}");
                return result;
            }
        }
        else
        {
            // Splitting on all three line-break forms while keeping empty entries keeps warning
            // line numbers equal to the line numbers of the text.
            lines = data.Split(["\r\n", "\r", "\n"], StringSplitOptions.None);
        }

        // Only one channel carries the extruder state. A bool variable name wins over a float
        // variable name, and the external axis is used only when neither name is given and
        // extAxisIndex is 1 to 4.
        var sendBool = !string.IsNullOrEmpty(boolVariableName);
        var sendFloat = !sendBool && !string.IsNullOrEmpty(floatVariableName);
        var sendExt = !sendBool && !sendFloat && extAxisIndex is >= 1 and <= 4;

        // Ordered list of inserted commands and movements. Passes two and three walk it by index,
        // so its order is the program order.
        var events = new List<PrintEvent>();
        var x = 0.0f;
        var y = 0.0f;
        var z = 0.0f;
        var e = 0.0f; // extruder position
        var eOffset = 0.0f; // extruder offset from G92 resets
        // -1 means no feed word has been seen. feedRateSet marks that the next movement must carry
        // the feed and is cleared once a movement takes it.
        var feedRate = -1.0f;
        var feedRateSet = false;
        // relativeExtrusion follows M82/M83 and relativeMode follows G90/G91. Either one makes E
        // words increments.
        var relativeExtrusion = false;
        var relativeMode = false;
        // Scale applied to every X, Y, Z, E, F, I, J and R value read afterwards, and to G92 E.
        // G20 sets 25.4, so X1 then reads as 25.4.
        var feedRateMultiplier = 1.0f;

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (string.IsNullOrEmpty(line)) continue;

            // PrintWords drops comments and any leading N line number, so words[0] is the command
            // word.
            var words = PrintWords(line);
            if (words.Length == 0) continue;

            var cmd = words[0].ToUpperInvariant();

            // Handled M-codes become comment InsertCode commands carrying their S or P value, and
            // M82/M83 also switch extrusion mode. Unknown M-codes give null, match neither the
            // switch nor the motion test, and are dropped.
            var mCmd = GetMCodeComment(cmd, words);
            if (mCmd != null)
            {
                events.Add(PrintEvent.AsCommand(new InsertCode([mCmd])));
                if (cmd == "M82") relativeExtrusion = false;
                else if (cmd == "M83") relativeExtrusion = true;
                continue;
            }

            switch (cmd)
            {
                // Only E is honoured. The jump from the old E to the new one is added to eOffset
                // so the reported total stays continuous. Example: e = 10 and G92 E0 give eOffset
                // 10 and e 0; a later absolute G1 E2 then reports E 12.
                case "G92": // set position
                    foreach (var p in words)
                    {
                        if (p.Length < 2) continue;
                        switch (char.ToUpperInvariant(p[0]))
                        {
                            case 'E' when TryParsePrintValue(p, p[0], out var ev):
                                ev *= feedRateMultiplier;
                                eOffset += e - ev;
                                e = ev;
                                break;
                            // Resetting X, Y or Z is not modelled, so it only produces a warning.
                            case 'X' or 'Y' or 'Z':
                                result.AddWarning($"G92 {p} on line {i + 1} (set position) is not supported and was ignored.");
                                break;
                        }
                    }

                    // A comment command is inserted for every G92, even one that set nothing.
                    events.Add(PrintEvent.AsCommand(new InsertCode(["G92: Reset extruder"])));
                    continue;
                case "G28":
                    events.Add(PrintEvent.AsCommand(new InsertCode(["G28: Home all axes"])));
                    continue;
                case "G90":
                    relativeMode = false;
                    events.Add(PrintEvent.AsCommand(new InsertCode(["G90: Absolute positioning"])));
                    continue;
                case "G91":
                    relativeMode = true;
                    events.Add(PrintEvent.AsCommand(new InsertCode(["G91: Relative positioning"])));
                    continue;
                case "G21":
                    feedRateMultiplier = 1;
                    events.Add(PrintEvent.AsCommand(new InsertCode(["G21: Units in millimeters"])));
                    continue;
                case "G20":
                    feedRateMultiplier = 25.4f;
                    events.Add(PrintEvent.AsCommand(new InsertCode(["G20: Units in inches"])));
                    continue;
                // S gives seconds and P milliseconds. An S value always wins, while P counts only
                // while pause is still zero, so G4 P500 gives 0.5 s and G4 P500 S2 gives 2 s. A
                // zero or non-finite pause adds nothing.
                case "G4" or "G04":
                {
                    var pause = 0.0f;
                    foreach (var p in words)
                    {
                        if (p.Length < 2) continue;
                        if (char.ToUpperInvariant(p[0]) == 'S' && TryParsePrintValue(p, p[0], out var s))
                            pause = s;
                        else if (char.ToUpperInvariant(p[0]) == 'P' && TryParsePrintValue(p, p[0], out var ms) &&
                                 pause == 0)
                            pause = ms / 1000;
                    }


                    if (pause > 0 && float.IsFinite(pause))
                        events.Add(PrintEvent.AsCommand(new Hold(pause)));
                    continue;
                }
            }

            // G0 and G1 are both straight moves here. G0 gets no rapid speed; it only takes
            // whatever F is pending.
            var isLin = cmd is "G0" or "G1" or "G00" or "G01";
            var isArc = cmd is "G2" or "G3" or "G02" or "G03";
            // Any other command word is dropped without a warning.
            if (!isLin && !isArc) continue;

            // The start point is kept for arc linearisation, because the word loop below
            // overwrites x, y and z.
            var prevX = x;
            var prevY = y;
            var prevZ = z;
            var hasXYZ = false;
            var hasE = false;
            var eArg = 0.0f;
            var hasI = false;
            var hasJ = false;
            var hasR = false;
            var arcI = 0.0f;
            var arcJ = 0.0f;
            var rArg = 0.0f;

            // Words are read in any order. A word whose number fails to parse matches no case and
            // leaves the previous value. I, J and R are read only on arc commands.
            foreach (var p in words)
            {
                if (p.Length < 2) continue;
                switch (char.ToUpperInvariant(p[0]))
                {
                    case 'X' when TryParsePrintValue(p, p[0], out var xv):
                        // In relative mode the scaled increment is added: with G91 and G20, X1
                        // moves 25.4 further.
                        x = relativeMode ? x + xv * feedRateMultiplier : xv * feedRateMultiplier;
                        hasXYZ = true;
                        continue;
                    case 'Y' when TryParsePrintValue(p, p[0], out var yv):
                        y = relativeMode ? y + yv * feedRateMultiplier : yv * feedRateMultiplier;
                        hasXYZ = true;
                        continue;
                    case 'Z' when TryParsePrintValue(p, p[0], out var zv):
                        z = relativeMode ? z + zv * feedRateMultiplier : zv * feedRateMultiplier;
                        hasXYZ = true;
                        continue;
                    case 'F' when TryParsePrintValue(p, p[0], out var fv):
                        feedRate = fv * feedRateMultiplier;
                        // feedRateSet stays true past lines without XYZ, so an F on such a line
                        // still reaches the next emitted movement.
                        feedRateSet = true;
                        continue;
                    case 'E' when TryParsePrintValue(p, p[0], out var ev):
                        eArg = ev * feedRateMultiplier;
                        hasE = true;
                        continue;
                    case 'I' when isArc && TryParsePrintValue(p, p[0], out var iv):
                        arcI = iv * feedRateMultiplier;
                        hasI = true;
                        continue;
                    case 'J' when isArc && TryParsePrintValue(p, p[0], out var jv):
                        arcJ = jv * feedRateMultiplier;
                        hasJ = true;
                        continue;
                    case 'R' when isArc && TryParsePrintValue(p, p[0], out var rv):
                        rArg = rv * feedRateMultiplier;
                        hasR = true;
                        continue;
                }
            }

            // E is an increment when either M83 or G91 is active; otherwise it is an absolute
            // position.
            var extrude = relativeExtrusion || relativeMode;
            var ePrev = e;
            if (hasE)
            {
                if (extrude) e += eArg;
                else e = eArg;
            }

            // A move extrudes only if it has an E word that increases E; a retraction or an
            // unchanged E counts as travel. Example, absolute mode: e from 5 to 5.2 extrudes, E4.8
            // does not.
            var doesExtrude = hasE && (extrude ? eArg > 0.0f : e > ePrev);
            // The totals add the G92 offset, so output E values keep rising across resets.
            var ePrevTotal = eOffset == 0.0f ? ePrev : ePrev + eOffset;
            var eTotal = eOffset == 0.0f ? e : e + eOffset;

            var arcHasWords = isArc && (hasXYZ || hasI || hasJ);
            // A line with neither XYZ nor I/J is dropped after its E and F have entered the state.
            // A pure retraction such as G1 E-2 therefore changes e without a movement, and its F
            // carries over to the next move.
            if (!hasXYZ && !arcHasWords) continue;

            // Without I, J or R no centre can be found, so the arc is treated as a straight line
            // to its end point.
            if (isArc && !hasI && !hasJ && !hasR)
            {
                result.AddWarning($"{cmd} on line {i + 1} has no I, J or R; it was imported as a straight move.");
                isArc = false;
            }

            if (!isArc)
            {
                // The feed is attached only to the first movement after an F word; the others
                // carry -1.
                events.Add(PrintEvent.AsMovement(new PrintMovement
                {
                    X = x,
                    Y = y,
                    Z = z,
                    E = eTotal,
                    IsExtruding = doesExtrude,
                    FeedRate = feedRateSet ? feedRate : -1.0f
                }));
                feedRateSet = false;
            }
            else
            {
                // LinearizeArc yields the intermediate points and the exact end. E is spread over
                // them by the swept fraction, and the pending feed goes on the first sample only.
                foreach (var (px, py, pz, frac) in LinearizeArc(prevX, prevY, prevZ, x, y, z,
                             clockwise: cmd is "G2" or "G02", hasCentre: hasI || hasJ, i: arcI, j: arcJ, r: rArg))
                {
                    // Example: ePrevTotal 10, eTotal 12 and frac 0.25 give E 10.5. The final point
                    // takes eTotal exactly.
                    events.Add(PrintEvent.AsMovement(new PrintMovement
                    {
                        X = px,
                        Y = py,
                        Z = pz,
                        E = frac >= 1.0f ? eTotal : ePrevTotal + (eTotal - ePrevTotal) * frac,
                        IsExtruding = doesExtrude,
                        FeedRate = feedRateSet ? feedRate : -1.0f
                    }));
                    feedRateSet = false;
                }
            }
        }

        /* Path points, split into sections at dwells and at extrusion changes */
        List<Vector3> origins = [];
        // Indices into origins of the last point of each section. ReduceSections thins each
        // section separately, so points on both sides of a break are reduced apart.
        List<int> sectionEnds = [];

        // Closes the current section at the latest point, unless there is no point yet or the
        // section already ends there. Two breaks in a row therefore add only one end.
        void EndSection()
        {
            if (origins.Count > 0 && (sectionEnds.Count == 0 || sectionEnds[^1] != origins.Count - 1))
                sectionEnds.Add(origins.Count - 1);
        }

        PrintMovement? prevMovement = null;
        // Each movement adds exactly one origin, so origin i is the i-th movement in events. Pass
        // three relies on this to index keepPattern.
        for (var i = 0; i < events.Count; i++)
        {
            var movement = events[i].Movement;
            if (movement == null)
            {
                // Only Hold commands break sections; inserted comments do not.
                if (events[i].Command is Hold) EndSection();
            }
            else
            {
                // A switch between extruding and travel ends the section before the new point, so
                // the two sides are reduced separately.
                if (prevMovement != null && movement.IsExtruding != prevMovement.IsExtruding) EndSection();
                origins.Add(new Vector3(movement.X, movement.Y, movement.Z));
                prevMovement = movement;
            }
        }

        if (origins.Count > 0)
        {
            // The first coordinate system uses the first point with a Z-up normal, like every
            // emitted print target, passed through OrientCS with orientPt.
            var csAbs = new CoordinateSystem(origins[0], new Vector3(0.0f, 0.0f, 1.0f));
            result.FirstCoordinateSystem = Geometry.OrientCS(csAbs, orientPt);
        }

        // keepPattern has one flag per origin. It stays null unless xyzTolerance is positive;
        // while it is null, every movement counts that keep reason as met.
        List<bool>? keepPattern = null;
        if (xyzTolerance > 0.0f && origins.Count > 0)
            keepPattern = ReduceSections(origins, sectionEnds, xyzTolerance);

        // prevE tracks the E of the last movement seen, kept or not. boolState is the last value
        // written to the bool variable. boolInitialized stays true until the first movement is
        // emitted, which forces that movement to be kept and to write the variable.
        var prevE = 0.0f;
        var boolState = false;
        var boolInitialized = true;
        var emittedCount = 0;
        for (var i = 0; i < events.Count; i++)
        {
            var evt = events[i];

            if (evt.Command != null)
            {
                // Before a dwell, an extrusion flag left true is written as false, so the variable
                // reads false during the hold. Nothing is written if no movement has been emitted
                // yet.
                if (evt.Command is Hold && sendBool && !boolInitialized && boolState)
                {
                    result.AddCommand(new SetVariable(new Variable(boolVariableName!, false)));
                    boolState = false;
                }

                result.AddCommand(evt.Command);
                continue;
            }

            var movement = evt.Movement!;

            // incReason counts reasons to keep the movement: a new feed, being the first emitted
            // movement, an E change beyond extrudeTolerance, and a true keepPattern flag. The
            // movement is dropped only when all are absent.
            var incReason = 0;
            if (movement.FeedRate > 0.0f) incReason++;
            // When extrudeTolerance is zero or less, the E test alone keeps every movement, so
            // keepPattern thins the path only together with a positive extrudeTolerance.
            if (boolInitialized) incReason++;
            else if (extrudeTolerance > 0.0f)
            {
                // Example with tolerance 0.5: E 10.0 then 10.3 gives no reason to keep, while 10.0
                // then 10.6 does.
                if (MathF.Abs(movement.E - prevE) > extrudeTolerance) incReason++;
            }
            else incReason++;

            // Movements beyond the end of the pattern, or with no pattern at all, count as kept.
            if (keepPattern != null && emittedCount < keepPattern.Count)
            {
                if (keepPattern[emittedCount]) incReason++;
            }
            else
            {
                incReason++;
            }

            // emittedCount advances for dropped movements too, which keeps it aligned with the
            // origin index.
            emittedCount++;

            if (incReason == 0)
            {
                // prevE moves on even for a dropped movement, so the E test compares neighbours,
                // not the last kept movement.
                prevE = movement.E;
                continue;
            }

            // The variable command is added before the LIN it belongs to, in the same command
            // list.
            if (sendBool)
            {
                // The bool is written on the first kept movement and on changes only, not before
                // every move.
                if (boolInitialized || movement.IsExtruding != boolState)
                {
                    result.AddCommand(new SetVariable(new Variable(boolVariableName!, movement.IsExtruding)));
                    boolState = movement.IsExtruding;
                }
            }
            else if (sendFloat)
            {
                // The float variable receives the total E before every kept movement.
                result.AddCommand(new SetVariable(new Variable(floatVariableName!, movement.E)));
            }

            prevE = movement.E;
            boolInitialized = false;

            // NaN marks external axes that carry no value. Unless sendExt is true all four stay
            // NaN, and BuildExtAxes then returns an empty array.
            var e01 = float.NaN;
            var e02 = float.NaN;
            var e03 = float.NaN;
            var e04 = float.NaN;
            if (sendExt)
                switch (extAxisIndex)
                {
                    case 1: e01 = movement.E; break;
                    case 2: e02 = movement.E; break;
                    case 3: e03 = movement.E; break;
                    case 4: e04 = movement.E; break;
                }

            // Example with the default multiplier 1/60000: F1800 gives speed 0.03. A movement
            // without a feed gets -1.
            var speed = movement.FeedRate > 0.0f ? movement.FeedRate * speedMultiplier : -1.0f;

            // Every print target has a Z-up normal, so its orientation comes only from OrientCS
            // with orientPt.
            var cs = new CoordinateSystem(new Vector3(movement.X, movement.Y, movement.Z), new Vector3(0, 0, 1));
            cs = Geometry.OrientCS(cs, orientPt);
            var t = new CartesianTarget
            {
                Position = new CartesianPosition(cs),
                Speed = [speed],
                ExternalAxisValues = BuildExtAxes(e01, e02, e03, e04)
            };
            result.AddCPMotion(new LIN(t));
        }

        return result;
    }

    /// <summary>
    /// Maps the handled M-codes to comment text. Temperature and fan codes append their first S or
    /// P word, e.g. M104 S210 gives "M104: Set nozzle temperature (210°C)". Bed codes look at S
    /// only.
    /// </summary>
    private static string? GetMCodeComment(string cmd, string[] words) => cmd switch
    {
        "M82" => "M82: Absolute extrusion mode",
        "M83" => "M83: Relative extrusion mode",
        "M104" => "M104: Set nozzle temperature" + ExtractMCodeParam(words, 'S', 'P', "°C"),
        "M109" => "M109: Wait for nozzle temperature" + ExtractMCodeParam(words, 'S', 'P', "°C"),
        "M140" => "M140: Set bed temperature" + ExtractMCodeParam(words, 'S', '\0', "°C"),
        "M190" => "M190: Wait for bed temperature" + ExtractMCodeParam(words, 'S', '\0', "°C"),
        "M106" => "M106: Fan on" + ExtractMCodeParam(words, 'S', 'P', ""),
        "M107" => "M107: Fan off",
        "M84" => "M84: Disable motors",
        _ => null
    };

    /// <summary>
    /// Returns the first word after the command word whose letter is primary or the optional
    /// fallback, formatted as " (value unit)". A '\0' fallback is disabled, and no match gives an
    /// empty string. The first matching word wins whichever letter it has, so a P written before S
    /// is used.
    /// </summary>
    private static string ExtractMCodeParam(string[] words, char primary, char fallback, string unit)
    {
        for (var i = 1; i < words.Length; i++)
        {
            if (words[i].Length <= 1) continue;
            var prefix = char.ToUpperInvariant(words[i][0]);
            if (prefix == primary || (fallback != '\0' && prefix == fallback))
                return " (" + words[i][1..] + unit + ")";
        }

        return "";
    }

    /// <summary>
    /// Returns no external axis values when all four are NaN; otherwise returns all four, NaN
    /// included.
    /// </summary>
    private static float[] BuildExtAxes(float e01, float e02, float e03, float e04)
    {
        if (float.IsNaN(e01) && float.IsNaN(e02) && float.IsNaN(e03) && float.IsNaN(e04))
            return [];
        return [e01, e02, e03, e04];
    }

    /// <summary>
    /// Yields points along an XY arc from start to end, with Z and the radius changing linearly,
    /// and frac as the share of the sweep reached. The last item is always the exact end with frac
    /// 1. The centre comes from the I/J offsets or from the radius R.
    /// </summary>
    private static IEnumerable<(float x, float y, float z, float frac)> LinearizeArc(
        float sx, float sy, float sz, float ex, float ey, float ez,
        bool clockwise, bool hasCentre, float i, float j, float r)
    {
        double cx, cy;
        if (hasCentre)
        {
            cx = (double)sx + i;
            cy = (double)sy + j;
        }
        else
        {
            // Without I/J, the centre lies on the perpendicular bisector of the chord, at distance
            // h from its midpoint. (mx, my) is half the chord and d is its length.
            var mx = (ex - (double)sx) * 0.5;
            var my = (ey - (double)sy) * 0.5;
            var d = Math.Sqrt(mx * mx + my * my);
            // Start and end coincide, so R cannot fix a centre and only the end point is returned.
            if (d == 0.0)
            {
                yield return (ex, ey, ez, 1.0f);
                yield break;
            }

            // Since < binds before ^, sign is -1 for a clockwise arc with positive R or a
            // counterclockwise arc with negative R, and +1 otherwise. It picks the side of the
            // chord for the centre.
            var sign = clockwise ^ r < 0 ? -1 : 1;
            var under = (r - d) * (r + d);
            // When R is shorter than half the chord no circle fits. h then falls to 0 and the
            // centre sits at the chord midpoint.
            var h = under >= 0 ? Math.Sqrt(under) : 0.0;
            // Example: start (0,0), end (10,0), R 10, counterclockwise. Then d = 5, h = √75 ≈
            // 8.66, sign +1, and the centre is (5, 8.66).
            cx = sx + mx - my / d * sign * h;
            cy = sy + my + mx / d * sign * h;
        }

        var a0 = Math.Atan2(sy - cy, sx - cx);
        var a = Math.Atan2(ey - cy, ex - cx);
        // The sweep is forced into [−2π, 0) for clockwise arcs and (0, 2π] for counterclockwise
        // ones. Equal start and end angles, as in a full circle given by I/J, become a whole turn.
        var sweep = a - a0;
        if (clockwise)
        {
            if (sweep >= 0.0) sweep -= 2.0 * Math.PI;
        }
        else if (sweep <= 0.0) sweep += 2.0 * Math.PI;

        // Start and end radii may differ for inexact input; the points blend between the two
        // radii.
        var rs = Math.Sqrt((sx - cx) * (sx - cx) + (sy - cy) * (sy - cy));
        var re = Math.Sqrt((ex - cx) * (ex - cx) + (ey - cy) * (ey - cy));
        var rMax = Math.Max(rs, re);
        // Step angle for a chord sag of at most 0.01. With rMax 10, acos(0.999) ≈ 0.0447, so steps
        // are about 0.0894 rad and a quarter circle needs 18 segments. Radii up to 0.01 take the
        // whole sweep in one step.
        var maxStep = rMax <= 1e-2 ? Math.Abs(sweep) : 2.0 * Math.Acos(1.0 - 1e-2 / rMax);

        // Between 1 and 10000 segments. The loop yields steps − 1 inner points, and the exact end
        // follows.
        var steps = (int)Math.Min(10000, Math.Max(1, Math.Ceiling(Math.Abs(sweep) / maxStep)));
        for (var k = 1; k < steps; k++)
        {
            var frac = (double)k / steps;
            var ang = a0 + sweep * frac;
            var rr = rs + (re - rs) * frac;
            yield return ((float)(cx + rr * Math.Cos(ang)), (float)(cy + rr * Math.Sin(ang)),
                (float)(sz + (ez - (double)sz) * frac), (float)frac);
        }

        yield return (ex, ey, ez, 1.0f);
    }

    /// <summary>
    /// One printer G-code word: a letter and a plain number with an optional sign, e.g. X-12.5 or
    /// E.3. There is no exponent, so X1e5 yields X1 and e5.
    /// </summary>
    private static readonly Regex PrintWord =
        new(@"[A-Za-z][-+]?(?:\d+\.?\d*|\.\d+)", RegexOptions.Compiled);

    /// <summary>
    /// Parenthesised comments, removed before words are matched. They do not nest.
    /// </summary>
    private static readonly Regex PrintComment = new(@"\([^)]*\)", RegexOptions.Compiled);

    /// <summary>
    /// Checks that a whole upper-cased token is only address words run together, such as
    /// G1X10Y-2.5. An exponent needs an explicit sign (X1.5E-3), and the lookahead keeps X1E-2.5
    /// from taking E-2 as an exponent, so it reads as X1 and E-2.5.
    /// </summary>
    private static readonly Regex FullWords =
        new(@"^(?:[A-Z][-+]?(?:\d+\.?\d*|\.\d+)(?:E[-+]\d+(?![\d.]))?)+$", RegexOptions.Compiled);

    /// <summary>
    /// The same word pattern without anchors, used to split a token that FullWords accepted into
    /// its words.
    /// </summary>
    private static readonly Regex OneWord =
        new(@"[A-Z][-+]?(?:\d+\.?\d*|\.\d+)(?:E[-+]\d+(?![\d.]))?", RegexOptions.Compiled);

    /// <summary>
    /// Blanks between the words of a .dat declaration or after a motion's aggregate.
    /// </summary>
    private static readonly char[] ClauseDelimiters = [' ', '\t'];
    /// <summary>
    /// CIRC arguments after the aggregates are split on blanks and commas, so both CA 90 and ,CA 90
    /// are found.
    /// </summary>
    private static readonly char[] ArgumentDelimiters = [' ', '\t', ','];

    /// <summary>
    /// Statement keywords IsKrlDataList looks for to tell a program from a data list. ParseSrcFile
    /// imports the LIN, PTP and CIRC forms and skips the spline and relative forms with a warning.
    /// </summary>
    private static readonly string[] MotionKeywords =
    [
        "PTP", "LIN", "CIRC", "SPTP", "SLIN", "SCIRC", "PTP_REL", "LIN_REL", "CIRC_REL", "SPTP_REL", "SLIN_REL",
        "SCIRC_REL", "SPLINE", "PTP_SPLINE", "SPL"
    ];

    /// <summary>
    /// Component names allowed in a Cartesian aggregate. Readable skips the number check for S and
    /// T.
    /// </summary>
    private static readonly string[] PoseNames = ["X", "Y", "Z", "A", "B", "C", "S", "T"];
    private static readonly string[] AxisNames = ["A1", "A2", "A3", "A4", "A5", "A6"];
    private static readonly string[] ExternalAxisNames = ["E1", "E2", "E3", "E4", "E5", "E6"];
    /// <summary>
    /// Approximation keywords ParseApproximation accepts after a motion's aggregate.
    /// </summary>
    private static readonly string[] ApproximationKeywords = ["C_DIS", "C_PTP", "C_VEL", "C_ORI", "C_SPL"];

    /// <summary>
    /// Example: "N10 G1 X5 (fast) E.2 ; move" gives G1, X5 and E.2. The ';' comment is cut first,
    /// and parentheses are replaced by a blank so the words around them stay apart.
    /// </summary>
    private static string[] PrintWords(string raw)
    {
        var comment = raw.IndexOf(';');
        var stripped = PrintComment.Replace(comment >= 0 ? raw[..comment] : raw, " ");

        var words = new List<string>();
        foreach (Match m in PrintWord.Matches(stripped)) words.Add(m.Value);

        // A leading N word is a line number. It is dropped only when more words follow, so a line
        // holding only N5 keeps it.
        if (words.Count > 1 && (words[0][0] == 'N' || words[0][0] == 'n')) words.RemoveAt(0);
        return words.ToArray();
    }

    /// <summary>
    /// Strips every leading copy of the prefix letter in either case and parses the rest with the
    /// invariant culture, so x10 and X10 both give 10. A word with nothing after the letter fails
    /// with value 0.
    /// </summary>
    private static bool TryParsePrintValue(string word, char prefix, out float value)
    {
        var number = word.TrimStart(char.ToUpperInvariant(prefix), char.ToLowerInvariant(prefix));
        if (!string.IsNullOrEmpty(number))
            return float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        value = 0;
        return false;
    }

    /// <summary>
    /// Imports robot path from a Fusion 360 NC file (.xml) for Thermwood and LANDALIA CAM posts.
    /// </summary>
    /// <param name="data">The NC string path or content to import.</param>
    /// <param name="orientPt">The reference point used to determine tool orientation.</param>
    /// <param name="xyzTolerance">Max. distance of middle point of three points to be removed from segment</param>
    /// <param name="angleTolerance">Max. change of normals of three points to be removed from segment</param>
    /// <param name="rapidSpeed">Rapid Movement Speed in mm/sec</param>
    /// <param name="speedMultiplier">Speed multiplier for robot velocity (0.5 = 50% speed).</param>
    /// <returns>An <see cref="ImportResult"/> containing the imported commands or errors.</returns>
    public static ImportResult ImportFusionNC(string data, Vector3 orientPt, float xyzTolerance = 0.0f,
        float angleTolerance = 0.0f, float rapidSpeed = 50000.0f,
        float speedMultiplier = 1.0f / 60000)
    {
        // Reads the XML, collects movements and their interleaved commands in two lists, and hands
        // both to BuildFusionMotions.
        var result = new ImportResult();

        if (string.IsNullOrWhiteSpace(data))
        {
            result.AddError("Input data is empty.");
            return result;
        }

        /* Load XML */
        XDocument document;
        try
        {
            // The argument is read as a path when such a file exists, and otherwise as XML text.
            // Any load or parse exception becomes an error.
            if (File.Exists(data))
            {
                document = XDocument.Load(data);
            }
            else
            {
                document = XDocument.Parse(data);
            }
        }
        catch (Exception ex)
        {
            result.AddError($"Failed to parse XML: {ex.Message}");
            return result;
        }

        if (document.Root == null)
        {
            result.AddError("XML file has no root element.");
            return result;
        }

        /* Accept only NC files written by a current post-processor */
        const float minimalPostVersion = 2.0f;
        // postVersion on the root must parse as a number of at least 2.0; otherwise nothing is
        // imported.
        var postVersionAttribute = document.Root.Attribute("postVersion")?.Value;
        if (postVersionAttribute == null ||
            !float.TryParse(postVersionAttribute, NumberStyles.Float, CultureInfo.InvariantCulture,
                out var postVersion) ||
            postVersion < minimalPostVersion)
        {
            result.AddError(
                $"This NC file was generated with an outdated LANDALIA|zentanor post-processor (postVersion {postVersionAttribute ?? "missing"}, required {minimalPostVersion.ToString("0.0", CultureInfo.InvariantCulture)} or newer). Save the current post-processor via right-click on the Import: Fusion NC component, install it in Fusion 360, and post the toolpath again.");
            return result;
        }

        /* List of raw movements */
        var movements = new List<FusionMovement>();
        // Each command records movements.Count when it was seen, so it is emitted just before the
        // movement that followed it in the file.
        var commands = new List<(int beforeMovement, ICommand cmd)>();

        /* Cumulative values */
        float x = 0, y = 0, z = 0;
        // A NaN normal means none has been read yet; ParseFusionPosition takes the first one it
        // sees without comparing.
        float a = float.NaN, b = float.NaN, c = float.NaN;
        // feedRate is the last scaled feed. feedRateFound says it must be attached to the next
        // movement and is cleared when one takes it.
        float feedRate = 0;
        float iCoord = 0, jCoord = 0, kCoord = 0;
        var feedRateFound = false;
        // Counts arcs replaced by straight moves, for one summary warning.
        var numberSkippedLin = 0;

        /* Program's root */
        List<XNode> topLevel = [];
        // Children of top-level group elements are lifted one level so they are read in document
        // order with the other nodes. Deeper groups are not unpacked.
        foreach (var node in document.Root.Nodes())
        {
            if (node is XElement programNode &&
                programNode.Name.LocalName == "group")
            {
                foreach (var inner in programNode.Nodes())
                    topLevel.Add(inner);
            }
            else
            {
                topLevel.Add(node);
            }
        }

        foreach (var node in topLevel)
        {
            // XML comments become comment commands, except one fixed banner text that is dropped.
            if (node is XComment comment)
            {
                var text = comment.Value.Trim();
                if (text == "http://cam.autodesk.com for LANDALIA|zentanor http://www.ixviro.org/kukaprc")
                    continue;

                var cmdInsert = new InsertCode([text], isComment: true);
                commands.Add((movements.Count, cmdInsert));
                continue;
            }

            // Text and other non-element nodes are ignored.
            if (node is not XElement element) continue;

            var eType = element.Name.LocalName;

            // A failing element becomes a warning and parsing continues with the next one. State
            // it already changed stays changed.
            try
            {
                switch (eType)
                {
                    // Rapids always carry rapidSpeed × speedMultiplier; with the defaults that is
                    // 50000/60000 ≈ 0.833.
                    case "rapid5d":
                    {
                        var noLowAngChangeRapid =
                            ParseFusionPosition(element, ref x, ref y, ref z, ref a, ref b, ref c, angleTolerance);
                        var rapidFeedRate = rapidSpeed * speedMultiplier;
                        movements.Add(new FusionMovement
                        {
                            Type = FusionMoveType.LIN, X = x, Y = y, Z = z, A = a, B = b, C = c, FeedRate = rapidFeedRate,
                            LowAngChange = noLowAngChangeRapid, HasFeedRate = true
                        });

                        // After a rapid, a known cutting feed is flagged again so that the next
                        // linear or arc move restates it.
                        if (feedRate > 0)
                            feedRateFound = true;
                        break;
                    }
                    case "linear5d":
                    {
                        var noLowAngChangeLin =
                            ParseFusionPosition(element, ref x, ref y, ref z, ref a, ref b, ref c, angleTolerance);
                        // A feed attribute updates the modal feed. The movement gets a speed only
                        // when a feed was newly set or flagged again by a rapid.
                        var linFeedRateAttr = element.Attribute("feed")?.Value;
                        if (linFeedRateAttr != null && float.TryParse(linFeedRateAttr, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out var lfv))
                        {
                            feedRate = lfv * speedMultiplier;
                            feedRateFound = true;
                        }

                        var comFeed = -1.0f;
                        var hasFeed = false;
                        if (feedRateFound)
                        {
                            comFeed = feedRate;
                            feedRateFound = false;
                            hasFeed = true;
                        }

                        movements.Add(new FusionMovement
                        {
                            Type = FusionMoveType.LIN, X = x, Y = y, Z = z, A = a, B = b, C = c, FeedRate = comFeed,
                            HasFeedRate = hasFeed, LowAngChange = noLowAngChangeLin
                        });
                        break;
                    }
                    // The to attribute gives the end point and center gives the absolute centre;
                    // the start is the position before this element.
                    case "arc":
                    {
                        float helpCenterX = 0, helpCenterY = 0, helpCenterZ = 0;
                        var arcDir = "";

                        // The start is saved before ParseFusionPosition moves x, y and z to the
                        // end point.
                        var startX = x;
                        var startY = y;
                        var startZ = z;
                        var noLowAngChangeArc =
                            ParseFusionPosition(element, ref x, ref y, ref z, ref a, ref b, ref c, angleTolerance);
                        var arcToAttr = element.Attribute("to")?.Value;
                        if (arcToAttr != null)
                        {
                            var xyzTar = ParseXYZFusion(arcToAttr);
                            if (xyzTar != null)
                            {
                                helpCenterX = xyzTar.Value.X;
                                helpCenterY = xyzTar.Value.Y;
                                helpCenterZ = xyzTar.Value.Z;
                            }
                        }

                        arcDir = element.Attribute("dir")?.Value ?? "";
                        // Centre values persist in iCoord, jCoord and kCoord, so an arc without a
                        // parsable center reuses the last one.
                        var arcCenterAttr = element.Attribute("center")?.Value;
                        if (arcCenterAttr != null)
                        {
                            var arcCenter = ParseXYZFusion(arcCenterAttr);
                            if (arcCenter != null)
                            {
                                iCoord = arcCenter.Value.X;
                                jCoord = arcCenter.Value.Y;
                                kCoord = arcCenter.Value.Z;
                            }
                        }

                        var arcFeedAttr = element.Attribute("feed")?.Value;
                        if (arcFeedAttr != null && float.TryParse(arcFeedAttr, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out var af))
                        {
                            feedRate = af * speedMultiplier;
                            feedRateFound = true;
                        }

                        /* Tiny or degenerate arcs are handled separately */
                        var startPt = new Vector3(startX, startY, startZ);
                        var endPt = new Vector3(helpCenterX, helpCenterY, helpCenterZ);
                        var intCen = new Vector3(iCoord, jCoord, kCoord);

                        // By their values: lenStartInt is start to end, lenEndInt is start to
                        // centre, and lenStartEnd is end to centre.
                        var lenStartInt = Vector3.Distance(startPt, endPt);
                        var lenEndInt = Vector3.Distance(startPt, intCen);
                        var lenStartEnd = Vector3.Distance(endPt, intCen);

                        // Start and end closer than 0.002 with both radii at least 0.5 mean a full
                        // circle.
                        var isCollinear = lenEndInt >= 0.5f && lenStartEnd >= 0.5f && lenStartInt < 0.002f;

                        // Otherwise, any of the three distances under 0.5 makes the arc tiny, and
                        // it is replaced by a straight move to its end.
                        var isTiny = !isCollinear && (lenEndInt < 0.5f || lenStartEnd < 0.5f || lenStartInt < 0.5f);

                        /* If the feedrate is not set, default it to -1 */
                        var comFeed = -1.0f;
                        var hasFeed = false;
                        if (feedRateFound)
                        {
                            comFeed = feedRate;
                            feedRateFound = false;
                            hasFeed = true;
                        }

                        // Any dir other than cw is read as counterclockwise.
                        var type = arcDir == "cw" ? FusionMoveType.ArcCW : FusionMoveType.ArcCCW;

                        // A full circle is split into two arcs through detour = 2 × centre −
                        // start, the point opposite the start. BuildFusionMotions turns an arc
                        // whose start and end lie in the same direction from the centre into a
                        // straight move. Example: start (10,0,0), centre origin, detour (−10,0,0).
                        if (isTiny)
                        {
                            numberSkippedLin++;

                            /* Straight line from start to toTar */
                            movements.Add(new FusionMovement
                            {
                                Type = FusionMoveType.LIN, X = helpCenterX, Y = helpCenterY, Z = helpCenterZ, A = a,
                                B = b, C = c, FeedRate = comFeed, HasFeedRate = hasFeed, LowAngChange = noLowAngChangeArc
                            });
                        }
                        else if (isCollinear)
                        {
                            /* Detour */
                            var detourPt = intCen + (intCen - startPt);

                            /* Start to detour */
                            movements.Add(new FusionMovement
                            {
                                Type = type, X = startX, Y = startY, Z = startZ, A = a, B = b, C = c,
                                I = iCoord, J = jCoord, K = kCoord, XTar = detourPt.X, YTar = detourPt.Y, ZTar = detourPt.Z,
                                FeedRate = comFeed, HasFeedRate = hasFeed, LowAngChange = noLowAngChangeArc
                            });

                            /* Detour to end */
                            movements.Add(new FusionMovement
                            {
                                Type = type, X = detourPt.X, Y = detourPt.Y, Z = detourPt.Z, A = a, B = b, C = c,
                                I = iCoord, J = jCoord, K = kCoord, XTar = helpCenterX, YTar = helpCenterY,
                                ZTar = helpCenterZ,
                                FeedRate = comFeed, HasFeedRate = hasFeed, LowAngChange = false
                            });
                        }
                        else
                        {
                            // An ordinary arc records its start in X, Y, Z and its end in XTar,
                            // YTar, ZTar.
                            movements.Add(new FusionMovement
                            {
                                Type = type, X = startX, Y = startY, Z = startZ, A = a, B = b, C = c,
                                I = iCoord, J = jCoord, K = kCoord, XTar = helpCenterX, YTar = helpCenterY,
                                ZTar = helpCenterZ,
                                FeedRate = comFeed, HasFeedRate = hasFeed, LowAngChange = noLowAngChangeArc
                            });
                        }

                        /* Endpoint is start for next one in xml */
                        x = helpCenterX;
                        y = helpCenterY;
                        z = helpCenterZ;
                        break;
                    }
                    // A drill element becomes three linear moves: to the hole's X and Y at the
                    // current Z, to the Z of to at the in-feed, and back to the current Z at the
                    // out-feed.
                    case "drill":
                    {
                        // In- and out-feeds default to the modal feed when feedin or feedout is
                        // missing or does not parse.
                        float inFeed = feedRate, outFeed = feedRate;
                        Vector3 retractPt = Vector3.Zero;

                        var drillDepthZ = z;
                        var drillNoLowAng =
                            ParseFusionPosition(element, ref x, ref y, ref drillDepthZ, ref a, ref b, ref c, angleTolerance);
                        var toAttr = element.Attribute("to")?.Value;
                        if (toAttr != null)
                        {
                            var xyzP = ParseXYZFusion(toAttr);
                            if (xyzP != null)
                            {
                                retractPt = xyzP.Value;
                                // Only X and Y come from "to"; Z keeps the height from before this element.
                                // The three moves go to the hole position, down to retractPt.Z,
                                // and back.
                                x = retractPt.X;
                                y = retractPt.Y;
                            }
                        }

                        var feedInAttr = element.Attribute("feedin")?.Value;
                        if (feedInAttr != null && float.TryParse(feedInAttr, NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out var fin))
                            inFeed = fin * speedMultiplier;
                        var feedOutAttr = element.Attribute("feedout")?.Value;
                        if (feedOutAttr != null && float.TryParse(feedOutAttr, NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out var fout))
                            outFeed = fout * speedMultiplier;

                        // The first move uses the modal feed, or -1 when none has been set.
                        float comFeedRate = feedRate != 0 ? feedRate : -1;
                        float facingFeed = inFeed, retractFeed = outFeed;

                        movements.Add(new FusionMovement
                        {
                            Type = FusionMoveType.LIN, X = x, Y = y, Z = z, A = a, B = b, C = c, FeedRate = comFeedRate,
                            HasFeedRate = true, LowAngChange = drillNoLowAng
                        });
                        movements.Add(new FusionMovement
                        {
                            Type = FusionMoveType.LIN, X = x, Y = y, Z = retractPt.Z, A = a, B = b, C = c,
                            FeedRate = facingFeed, HasFeedRate = true, LowAngChange = false
                        });
                        movements.Add(new FusionMovement
                        {
                            Type = FusionMoveType.LIN, X = x, Y = y, Z = z, A = a, B = b, C = c, FeedRate = retractFeed,
                            HasFeedRate = true, LowAngChange = false
                        });
                        break;
                    }
                    // A dwell becomes a Hold placed before the next movement. A missing or
                    // unparsable seconds attribute adds nothing.
                    case "dwell":
                    {
                        var dwellAttr = element.Attribute("seconds")?.Value;
                        if (dwellAttr != null && float.TryParse(dwellAttr, NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out var dwell))
                            commands.Add((movements.Count, new Hold(dwell)));
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                result.AddWarning($"Failed to parse <{eType}> element: {ex.Message}");
            }
        }

        // One summary warning stands for all tiny arcs replaced by lines.
        if (numberSkippedLin > 0)
            result.AddWarning($"Replaced {numberSkippedLin} tiny arc segment(s) (<0.5mm) with linear movements.");

        /* Build native LANDALIA commands from raw XML movements */
        var nMoveCount = movements.Count;
        BuildFusionMotions(movements, commands, orientPt, xyzTolerance, angleTolerance, result);

        /* Got simplified? */
        if (xyzTolerance > 0 || angleTolerance > 0)
        {
            // Example: 1000 raw movements emitted as 250 items report a reduction of 75.0 %.
            var numberSimplifiedMoves = result.ItemCount;
            if (nMoveCount > 0)
            {
                var reduction = 1.0 - (double)numberSimplifiedMoves / nMoveCount;
                result.AddWarning($"Path reduced by {reduction:P1} ({nMoveCount} → {numberSimplifiedMoves} motions).");
            }
        }

        return result;
    }

    /// <summary>
    /// Turns raw movements into LIN and Circular motions and merges the queued commands back into
    /// their original positions. Linear moves can be dropped; arcs are always emitted.
    /// </summary>
    private static void BuildFusionMotions(
        List<FusionMovement> movements,
        List<(int beforeMovement, ICommand cmd)> commands,
        Vector3 orientPt,
        float xyzTolerance, float angleTolerance,
        ImportResult result)
    {
        /* First coordinate system of the path */
        if (movements.Count > 0)
        {
            // The first coordinate system comes from the first movement's position and normal,
            // whatever its type.
            var firstMov = movements[0];
            var csAbs = new CoordinateSystem(new Vector3(firstMov.X, firstMov.Y, firstMov.Z),
                new Vector3(firstMov.A, firstMov.B, firstMov.C));
            result.FirstCoordinateSystem = Geometry.OrientCS(csAbs, orientPt);
        }

        /* Dwells split the linear moves into sections that are reduced separately */
        List<bool>? keepPattern = null;
        if (xyzTolerance > 0.0f)
        {
            // A Hold queued before movement bm closes a section at movement bm − 1. Holds before
            // the first movement split nothing.
            var boundaryCommands = new HashSet<int>();
            foreach (var (bm, c) in commands)
                if (c is Hold && bm > 0) boundaryCommands.Add(bm - 1);

            var sectionPoints = new List<Vector3>();
            var sectionEnds = new List<int>();
            for (var i = 0; i < movements.Count; i++)
            {
                var mov = movements[i];
                // Only linear moves enter the point list, so arcs in between do not break sections
                // and keepPattern is indexed by the count of linear moves. A Hold right after an
                // arc ends no section.
                if (mov.Type != FusionMoveType.LIN) continue;
                sectionPoints.Add(new Vector3(mov.X, mov.Y, mov.Z));
                if (boundaryCommands.Contains(i)) sectionEnds.Add(sectionPoints.Count - 1);
            }

            if (sectionPoints.Count > 0)
                keepPattern = ReduceSections(sectionPoints, sectionEnds, xyzTolerance);
        }

        var keepIdx = 0;
        var nextCommand = 0;

        // Emits queued commands up to the given movement index. Commands are queued in file order
        // with non-decreasing indices, so one forward cursor is enough.
        void EmitCommandsBefore(int movementIndex)
        {
            while (nextCommand < commands.Count && commands[nextCommand].beforeMovement <= movementIndex)
            {
                result.AddCommand(commands[nextCommand].cmd);
                nextCommand++;
            }
        }

        for (var i = 0; i < movements.Count; i++)
        {
            EmitCommandsBefore(i);

            var mv = movements[i];
            if (mv.Type == FusionMoveType.LIN)
            {
                // Same keep rule as ShouldKeepLinear: a set feed, a normal change beyond the
                // tolerance, a true keep flag, or no reduction at all keeps the move. With
                // xyzTolerance zero every linear move is kept, so angleTolerance alone drops none.
                var incReason = 0;
                if (mv.HasFeedRate && mv.FeedRate != -1.0f) incReason++;
                if (!mv.LowAngChange) incReason++;
                if (xyzTolerance > 0.0f && keepPattern != null && keepIdx < keepPattern.Count)
                {
                    if (keepPattern[keepIdx]) incReason++;
                }
                else incReason++;

                // keepIdx advances for every linear move, kept or not, matching the order in which
                // the points were collected.
                keepIdx++;

                if (incReason == 0) continue;

                var speed = mv.HasFeedRate ? mv.FeedRate : -1.0f;
                var orient = new Vector3(mv.A, mv.B, mv.C);
                var cs = new CoordinateSystem(new Vector3(mv.X, mv.Y, mv.Z), orient);
                cs = Geometry.OrientCS(cs, orientPt);
                var t = new CartesianTarget { Position = new CartesianPosition(cs), Speed = [speed] };
                result.AddCPMotion(new LIN(t));
            }
            else if (mv.Type == FusionMoveType.ArcCW || mv.Type == FusionMoveType.ArcCCW)
            {
                var speed = mv.HasFeedRate ? mv.FeedRate : -1.0f;

                var orient = new Vector3(mv.A, mv.B, mv.C);
                var start = new Vector3(mv.X, mv.Y, mv.Z);
                var center = new Vector3(mv.I, mv.J, mv.K);
                var target = new Vector3(mv.XTar, mv.YTar, mv.ZTar);

                // The unsigned angle between the radius vectors comes from the cross and dot
                // products. The sign of cross.Z against the arc direction then chooses the short
                // or the long way round.
                var vStart = start - center;
                var vEnd = target - center;
                var cross = Vector3.Cross(vStart, vEnd);
                var cLen = cross.Length();
                var dotP = Vector3.Dot(vStart, vEnd);

                /* Define a passing point for LANDALIA for the 180 (and 360) deg case */
                var passPt = start;

                // A near-zero cross product with a positive dot means start and end lie in the
                // same direction from the centre. Only the negative-dot half circle goes on, where
                // atan2 gives π.
                if (cLen > 0.0001f || dotP < 0)
                {
                    var arcAngle = MathF.Atan2(cLen, dotP);

                    var counterClockwise = mv.Type == FusionMoveType.ArcCCW;
                    // Example: start (10,0), centre at the origin, end (0,10): arcAngle π/2 and
                    // cross.Z > 0. ArcCCW keeps π/2 and rotates the start by π/4; ArcCW takes 3π/2
                    // and rotates it by −3π/4.
                    var angle = (cross.Z >= 0) == counterClockwise ? arcAngle : 2.0f * MathF.PI - arcAngle;

                    // The pass point comes from rotating the start about world Z through the
                    // centre, i.e. within the plane parallel to XY through the start.
                    var passRotation = Transform.Rotation(
                        counterClockwise ? angle / 2f : -angle / 2f, new Vector3(0, 0, 1), center);
                    passPt = TransformExtensions.Transform(passPt, passRotation);
                }
                else
                {
                    /* Start and end point in the same direction from the centre: move straight to the target */
                    var csStart360 = new CoordinateSystem(target, orient);
                    csStart360 = Geometry.OrientCS(csStart360, orientPt);
                    var t360 = new CartesianTarget { Position = new CartesianPosition(csStart360), Speed = [speed] };
                    result.AddCPMotion(new LIN(t360));
                    continue;
                }

                // All three targets share the movement's normal.
                var orientStart = start;
                var orientPass = passPt;
                var orientEnd = target;
                var csStart = new CoordinateSystem(orientStart, orient);
                csStart = Geometry.OrientCS(csStart, orientPt);
                var csPass = new CoordinateSystem(orientPass, orient);
                csPass = Geometry.OrientCS(csPass, orientPt);
                var csEnd = new CoordinateSystem(orientEnd, orient);
                csEnd = Geometry.OrientCS(csEnd, orientPt);

                var cts = new CartesianTarget[3];
                cts[0] = new CartesianTarget { Position = new CartesianPosition(csStart), Speed = [speed] };
                cts[1] = new CartesianTarget { Position = new CartesianPosition(csPass), Speed = [speed] };
                cts[2] = new CartesianTarget { Position = new CartesianPosition(csEnd), Speed = [speed] };

                result.AddCPMotion(new Circular(cts));
            }
        }

        // Commands queued after the last movement, or all of them when there are no movements, are
        // emitted at the end.
        EmitCommandsBefore(movements.Count);
    }

    /// <summary>
    /// Runs ReduceSegments on each section and joins the keep flags into one list with exactly one
    /// flag per point. Sections share their boundary point: section n runs from the previous end to
    /// sectionEnds[n], and the last one runs to the final point.
    /// </summary>
    private static List<bool> ReduceSections(List<Vector3> points, List<int> sectionEnds, float tolerance)
    {
        var keep = new List<bool>(points.Count);
        var from = 0;
        // Example: 10 points and ends [4] give ranges 0–4 and 4–9. The 5 + 6 flags, less the
        // shared point, make 10. An end at the last point leaves a final one-point range whose
        // flag is skipped.
        for (var section = 0; section <= sectionEnds.Count; section++)
        {
            var to = section < sectionEnds.Count ? sectionEnds[section] : points.Count - 1;
            var part = points.GetRange(from, to - from + 1).ReduceSegments(tolerance);

            /* ReduceSegments() always keeps the first point, even when it is
               simplified away; that point is the end of an earlier section. */
            for (var k = keep.Count > 0 ? 1 : 0; k < part.Count; k++)
                keep.Add(part[k]);
            // The next section starts at this end point, so the boundary belongs to both ranges.
            from = to;
        }

        return keep;
    }

    /// <summary>
    /// Updates the position from to and the buffered tool normal from normal. Returns true when the
    /// new normal is within angleTolerance, in radians, of the buffered one; the buffer is then
    /// kept, so small steps are measured against the last stored normal and add up until one
    /// exceeds the tolerance. Missing or bad attributes leave the buffers unchanged.
    /// </summary>
    private static bool ParseFusionPosition(XElement element, ref float xBuffer, ref float yBuffer,
        ref float zBuffer, ref float aBuffer, ref float bBuffer, ref float cBuffer, float angleTolerance)
    {
        var lowAngChange = false;

        var toAttr = element.Attribute("to")?.Value;
        if (toAttr != null)
        {
            var xyzTar = ParseXYZFusion(toAttr);
            if (xyzTar != null)
            {
                xBuffer = xyzTar.Value.X;
                yBuffer = xyzTar.Value.Y;
                zBuffer = xyzTar.Value.Z;
            }
        }

        var normalAttr = element.Attribute("normal")?.Value;
        if (normalAttr != null)
        {
            var xyzNor = ParseXYZFusion(normalAttr);
            if (xyzNor != null)
            {
                if (float.IsNaN(aBuffer) || float.IsNaN(bBuffer) || float.IsNaN(cBuffer))
                {
                    aBuffer = xyzNor.Value.X;
                    bBuffer = xyzNor.Value.Y;
                    cBuffer = xyzNor.Value.Z;
                }
                else
                {
                    var currentNormal = new Vector3(xyzNor.Value.X, xyzNor.Value.Y, xyzNor.Value.Z);
                    var bufferNormal = new Vector3(aBuffer, bBuffer, cBuffer);

                    var currentNormalized = Vector3.Normalize(currentNormal);
                    var bufferNormalized = Vector3.Normalize(bufferNormal);

                    var dot = Vector3.Dot(currentNormalized, bufferNormalized);

                    // A zero-length normal normalizes to NaN, and the new value is stored without
                    // comparison.
                    if (!float.IsFinite(dot))
                    {
                        /* Just reassign point */
                        aBuffer = xyzNor.Value.X;
                        bBuffer = xyzNor.Value.Y;
                        cBuffer = xyzNor.Value.Z;
                    }
                    else
                    {
                        dot = Math.Clamp(dot, -1.0f, 1.0f);

                        var deltaRad = MathF.Acos(dot);

                        // Exactly opposite normals never count as a small change. With tolerance
                        // 0, an identical normal (angle 0) still returns true.
                        if (deltaRad <= angleTolerance && dot != -1.0f)
                        {
                            lowAngChange = true;
                        }
                        else
                        {
                            /* Update buffer */
                            aBuffer = xyzNor.Value.X;
                            bBuffer = xyzNor.Value.Y;
                            cBuffer = xyzNor.Value.Z;
                        }
                    }
                }
            }
        }

        return lowAngChange;
    }

    /// <summary>
    /// Needs exactly three parts separated by single spaces. "1 2 3" parses, while a double space
    /// or comma-separated values return null.
    /// </summary>
    private static Vector3? ParseXYZFusion(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var parts = value.Split(' ');
        if (parts.Length != 3) return null;
        if (float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
            float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) &&
            float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
        {
            return new Vector3(x, y, z);
        }

        return null;
    }

    /// <summary>
    /// Imports generic NC (.nc, .sbp, .tap) file.
    /// AC (A and C axes) and AB (A and B axes) rotary setups are supported.
    /// </summary>
    /// <param name="data">The NC string path or content to import.</param>
    /// <param name="orientPt">The reference point used to determine tool orientation.</param>
    /// <param name="xyzTolerance">Max. distance of middle point of three points to be removed from segment</param>
    /// <param name="angleTolerance">Max. change of normals of three points to be removed from segment</param>
    /// <param name="speedMultiplier">Speed multiplier for robot velocity (1.0 = same as in the imported file, 0.5 = 50% speed).</param>
    /// <param name="rapidSpeed">Rapid Movement Speed in mm/sec</param>
    /// <returns>An <see cref="ImportResult"/> containing the imported commands or errors.</returns>
    public static ImportResult ImportGenericNC(string data, Vector3 orientPt, float xyzTolerance = 0,
        float angleTolerance = 0,
        float speedMultiplier = 1.0f / 60000, float rapidSpeed = 50000)
    {
        // Pass one turns lines into NCEvents while tracking modal state in NCParseState and local
        // flags; lines that cannot be converted are grouped by reason and reported once per
        // reason. Pass two picks the arc centre mode, reduces linear runs and emits the motions.
        var result = new ImportResult();

        if (string.IsNullOrWhiteSpace(data))
        {
            result.AddError("Input data is empty.");
            return result;
        }

        string[] lines;
        if (File.Exists(data))
        {
            try
            {
                lines = File.ReadAllLines(data);
            }
            catch (Exception ex)
            {
                result.AddError($"Failed to read file: {ex.Message}");
                return result;
            }
        }
        else
        {
            lines = data.Split(["\r\n", "\r", "\n"], StringSplitOptions.None);
        }

        /* Preparse */
        var events = new List<NCEvent>();
        // Scale starts in millimetres and the plane at XY. Position, offsets and feed start at
        // zero.
        var state = new NCParseState
        {
            Scale = 1.0f,
            Plane = 17 /* G17: XY plane */
        };
        // Per-axis G92 and G52 offsets. SetNCOffsets copies their sum into the state, where it is
        // added to every X, Y and Z read afterwards.
        var g92 = new float[3];
        var g52 = new float[3];

        // Unknown until the first move line that names A, B or C, then fixed for the whole file.
        var axisMode = NCAxisMode.Unknown;

        /* Modal motion state */
        var modalMotion = (string?)null;
        // Set by a canned-cycle code and cleared by G80 or a G0–G3 word. Move lines in between are
        // skipped.
        var pendingCanned = false;

        /* Modal interpretation */
        var incremental = false;
        // motionStarted turns true at the first emitted move. rapidHeld marks G0 positions
        // gathered before it.
        var motionStarted = false;
        var rapidHeld = false;

        /* Frame-changing G-codes that are active; moves are skipped while any is */
        var framesActive = new List<string>();

        // Used only to warn once; F is still read as a normal feed.
        var inverseTimeFeed = false;

        // Set by G90.1 or G91.1. It stays null until the file says, and each arc records the value
        // current when it was read.
        bool? absoluteCentre = null;

        /* One bucket per reason for skipping, with its line numbers */
        var skippedGroups = new Dictionary<string, List<int>>();

        // Groups line numbers by reason, 1-based, so one warning per reason can be written at the
        // end.
        void Skip(string reason, int i)
        {
            if (!skippedGroups.TryGetValue(reason, out var lineNumbers))
            {
                lineNumbers = [];
                skippedGroups[reason] = lineNumbers;
            }

            lineNumbers.Add(i + 1);
        }

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (string.IsNullOrWhiteSpace(line)) continue;

            // Comments are removed before splitting so that words inside parentheses or after ';'
            // are never read.
            line = StripNCComments(line);
            if (string.IsNullOrEmpty(line)) continue;

            var lineWords = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (lineWords.Length == 0) continue;

            try
            {
                // An M-code as first word, or as second after a sequence number, turns the whole
                // line into a comment command and its other words are ignored. Example: M3 S12000
                // gives "M3: M-code".
                var mcodeCmd = GetNCMCodeComment(lineWords[lineWords.Length > 1 && IsNCSequenceNumber(lineWords[0])
                    ? 1
                    : 0]);
                if (mcodeCmd != null)
                {
                    events.Add(NCEvent.AsCommand(new InsertCode([mcodeCmd])));
                    continue;
                }

                var wordsList = new List<string>();
                foreach (var word in lineWords)
                {
                    /* Only tokens made up entirely of address words are read */
                    var upperWord = word.ToUpperInvariant();
                    // Tokens holding anything else, such as a variable, are dropped whole.
                    // Accepted ones are split, so G1X5 becomes G1 and X5.
                    if (!FullWords.IsMatch(upperWord)) continue;

                    foreach (Match m in OneWord.Matches(upperWord))
                        wordsList.Add(m.Value);
                }

                var words = wordsList.ToArray();
                if (words.Length == 0) continue;

                string? lineMotion = null;
                string? nonMoveWord = null;
                string? unconvertedWord = null;
                string? lineFrame = null;
                var startsCanned = false;
                var cancelsCanned = false;
                var dwell = false;
                var offsetCode = 0;

                /* G words set the modal state or flag the line */
                foreach (var word in words)
                {
                    // Each G word is read as a number, so G01 and G1 are the same code. The first
                    // matching branch decides, so G92 and G52 reach their own branch before
                    // NCNonMove, which would also claim them.
                    if (word[0] != 'G' ||
                        !double.TryParse(word[1..], NumberStyles.Float, CultureInfo.InvariantCulture, out var code))
                        continue;

                    // Integer part, so decimal forms fall into the same group (G81.1 counts as
                    // 81).
                    var major = Math.Floor(code);
                    // A line may carry several G words; the last motion word wins.
                    if (code is 0 or 1 or 2 or 3)
                        lineMotion = code == 0 ? "G00" : code == 1 ? "G01" : code == 2 ? "G02" : "G03";
                    else if (major is 73 or 74 or 76 || major is >= 81 and <= 89)
                        startsCanned = true;
                    else if (code == 80)
                        cancelsCanned = true;
                    else if (code == 4)
                        dwell = true;
                    else if (code == 92 || code == 52)
                        offsetCode = (int)code;
                    else if (code == 92.1)
                    {
                        /* No offset */
                        for (var k = 0; k < 3; k++)
                        {
                            g92[k] = 0;
                        }

                        // G92.1 clears the G92 offsets at once and keeps G52.
                        SetNCOffsets(ref state, g92, g52);
                    }
                    else if (NCNonMove(code))
                        nonMoveWord ??= word;
                    else if (code == 90) incremental = false;
                    else if (code == 91) incremental = true;
                    else if (code == 20) state.Scale = 25.4f;
                    else if (code == 21) state.Scale = 1.0f;
                    else if (code == 17 || code == 18 || code == 19) state.Plane = (int)code;
                    else if (code == 90.1) absoluteCentre = true;
                    else if (code == 91.1) absoluteCentre = false;
                    else if (code == 51 && NCToolPreselectOnly(words))
                    {
                        /* Tool pre-select */
                    }
                    else if (NCFrameMode(code, true) is { } frame)
                    {
                        // The on code adds its label to framesActive and the off code removes it
                        // again. This works because NCFrameMode returns identical text for both
                        // codes of a pair.
                        if (!framesActive.Contains(frame))
                            framesActive.Add(frame);
                        lineFrame = frame;
                    }
                    else if (NCFrameMode(code, false) is { } unFrame)
                        framesActive.Remove(unFrame);
                    else if (major == 2 || major == 3 || code == 6.2 || major == 33 || major == 34)
                        lineMotion = "?" + word;
                    else if (code == 93)
                    {
                        if (!inverseTimeFeed)
                        {
                            /* Log. only first occurrence */
                            result.AddWarning(
                                $"Line {i + 1}: inverse-time feed (G93) is not converted; F is read as mm/min.");
                        }

                        inverseTimeFeed = true;
                    }
                    else if (!NCHarmless(code)) unconvertedWord ??= word;
                }

                // A dwell line is handled wholly here; other words on it have no effect.
                if (dwell)
                {
                    var seconds = DwellSeconds(words);
                    if (!seconds.HasValue)
                        Skip("G4 dwell without a time in X, U, F or P (S counts spindle turns)", i);
                    else if (seconds > 0.0f)
                        events.Add(NCEvent.AsCommand(new Hold(seconds.Value)));

                    continue;
                }

                // Example: G92 X10 with state.X 50 and no G52 sets the G92 X offset to 40, so a
                // later X10 reads as 50 again. G52 X5 stores 5 as given. Axes not named keep their
                // offsets.
                if (offsetCode != 0)
                {
                    /* G92 or G52 */
                    foreach (var word in words)
                    {
                        var part = word[0] switch
                        {
                            'X' => 0,
                            'Y' => 1,
                            'Z' => 2,
                            _ => -1
                        };

                        if (part == -1) continue;

                        var coordinate = 0.0f;
                        TryParseNCValue(word, ref coordinate, state.Scale);
                        var modalPos = part switch
                        {
                            0 => state.X,
                            1 => state.Y,
                            _ => state.Z
                        };

                        if (offsetCode == 92) g92[part] = modalPos - coordinate - g52[part];
                        else g52[part] = coordinate;
                    }

                    SetNCOffsets(ref state, g92, g52);
                    continue;
                }

                // Order matters: G80 cancels first, a motion word then cancels a pending cycle,
                // and a cycle word on the same line turns it on again.
                if (cancelsCanned) pendingCanned = false;

                if (lineMotion != null)
                {
                    modalMotion = lineMotion;
                    pendingCanned = false;
                }

                if (startsCanned) pendingCanned = true;

                // hasMoveWords covers coordinates and rotary axes, hasCoord covers centre and
                // radius words, and hasZ decides the held-rapid handling below.
                var hasCoord = false;
                var hasMoveWords = false;
                var hasZ = false;
                foreach (var word in words)
                {
                    var c = word[0];
                    if (c is 'X' or 'Y' or 'Z' or 'A' or 'B' or 'C') hasMoveWords = true;
                    if (c == 'Z') hasZ = true;
                    if (c is 'I' or 'J' or 'K' or 'R') hasCoord = true;
                }

                // A line with only I, J, K or R under modal G2/G3 still counts as a move. Its
                // target is the current point, so it describes a full circle.
                var isIJOnlyArc = !hasMoveWords && hasCoord && modalMotion is "G02" or "G03";

                // The skip checks run in this order, so a line gets only the first matching
                // reason. A line that matches a check but has no move words is dropped without a
                // warning.
                if (unconvertedWord != null)
                {
                    if (hasMoveWords || hasCoord)
                        Skip(unconvertedWord + " is not converted", i);
                    continue;
                }

                if (nonMoveWord != null)
                {
                    if (hasMoveWords)
                        Skip(nonMoveWord + " line (not a toolpath move)", i);
                    continue;
                }

                if (lineFrame != null)
                {
                    if (hasMoveWords || hasCoord)
                        Skip($"{lineFrame} not converted (its centre line)", i);
                    continue;
                }

                // Only the first active frame is named in the message.
                if (framesActive.Count > 0 && (hasMoveWords || isIJOnlyArc))
                {
                    Skip($"{framesActive[0]} not converted: moves skipped until it is cancelled", i);
                    continue;
                }

                // Lines without movement still update the modal feed, so an F on its own line
                // applies to the next feed move.
                if (!hasMoveWords && !isIJOnlyArc)
                {
                    foreach (var word in words)
                        if (word[0] == 'F')
                            TryParseNCFeed(word, ref state.Feed, ref state.FeedChanged, state.Scale);
                    continue;
                }

                if (pendingCanned)
                {
                    Skip("canned cycle (G73/G74/G76/G81-G89) not converted", i);
                    continue;
                }

                if (modalMotion == null)
                {
                    Skip("coordinates before any G0-G3", i);
                    continue;
                }

                if (modalMotion[0] == '?')
                {
                    Skip(modalMotion[1..] + " motion not converted", i);
                    continue;
                }

                if (incremental)
                {
                    Skip("incremental (G91) motion not converted", i);
                    continue;
                }

                var mot = modalMotion;
                // wordStart is always 0 here, so every word on the line is read by the helpers.
                var wordStart = 0;

                /* The rotary axis pair is taken from the first move that names a rotary axis */
                if (axisMode == NCAxisMode.Unknown)
                    axisMode = DetectAxisMode(words, wordStart);

                // Before any move carries Z, G0 lines without Z only update the state. Their X and
                // Y become part of the first move that does carry Z; they are emitted on their own
                // only when a move without Z starts the motion or the file ends.
                if (!motionStarted && !hasZ && mot == "G00")
                {
                    /* Rapids before the first Z word are held until a move needs them */
                    ParseLinearWords(words, wordStart, ref state, angleTolerance, axisMode);
                    rapidHeld = true;
                    continue;
                }

                // A G1, G2 or G3 before any Z word is imported at Z 0. A held rapid is emitted
                // first so the path starts at the rapid's position.
                if (!motionStarted && !hasZ)
                {
                    result.AddWarning(
                        $"Line {i + 1}: a {mot} move before any Z word; the path is imported at Z 0 until a Z word sets it.");
                    if (rapidHeld)
                    {
                        events.Add(NCEvent.AsMovement(HeldRapid(state, rapidSpeed * speedMultiplier)));
                        // A rapid makes the next feed move restate its feed.
                        if (state.Feed > 0) state.FeedChanged = true;
                    }
                }

                motionStarted = true;

                if (mot is "G00" or "G01")
                {
                    ParseLinearWords(words, wordStart, ref state, angleTolerance, axisMode);

                    var speedLin = -1.0f;
                    var hasSpeed = false;
                    // G0 always gets the rapid speed; G1 gets a speed only when F changed since
                    // the last speed was attached.
                    if (mot == "G00")
                    {
                        speedLin = rapidSpeed * speedMultiplier;
                        hasSpeed = true;
                        if (state.Feed > 0) state.FeedChanged = true;
                    }
                    else if (state.FeedChanged)
                    {
                        speedLin = state.Feed * speedMultiplier;
                        hasSpeed = true;
                        state.FeedChanged = false;
                    }

                    events.Add(NCEvent.AsMovement(new NCMovement
                    {
                        Type = NCMoveType.Linear,
                        X = state.X, Y = state.Y, Z = state.Z, Angle1 = state.Angle1, Angle2 = state.Angle2,
                        Speed = speedLin, HasSpeed = hasSpeed,
                        LowAngleChange = state.LowAngleChange
                    }));
                    // LowAngleChange applies to one move only and is cleared once recorded.
                    state.LowAngleChange = false;
                }
                else if (mot is "G02" or "G03")
                {
                    ParseCircularWords(words, wordStart, ref state, angleTolerance, axisMode);

                    var speedArc = -1.0f;
                    var hasSpeedArc = false;
                    if (state.FeedChanged)
                    {
                        speedArc = state.Feed * speedMultiplier;
                        hasSpeedArc = true;
                        state.FeedChanged = false;
                    }

                    events.Add(NCEvent.AsMovement(new NCMovement
                    {
                        Type = mot == "G02" ? NCMoveType.ArcCW : NCMoveType.ArcCCW,
                        X = state.X, Y = state.Y, Z = state.Z, Angle1 = state.Angle1, Angle2 = state.Angle2,
                        I = state.I, J = state.J, K = state.K, R = state.R, HasR = state.HasR, Plane = state.Plane,
                        CentreAbsolute = absoluteCentre, OffsetX = state.OffsetX, OffsetY = state.OffsetY,
                        OffsetZ = state.OffsetZ, XTar = state.XTar, YTar = state.YTar, ZTar = state.ZTar,
                        Speed = speedArc, HasSpeed = hasSpeedArc, LowAngleChange = state.LowAngleChange
                    }));
                    // The arc's end becomes the current position for the next line.
                    state.X = state.XTar;
                    state.Y = state.YTar;
                    state.Z = state.ZTar;
                    state.LowAngleChange = false;
                }
            }
            catch (Exception ex)
            {
                result.AddWarning($"Line {i + 1}: Failed to parse '{line}': {ex.Message}");
            }
        }

        // A file whose rapids never met a Z word still yields their last position once.
        if (!motionStarted && rapidHeld)
        {
            result.AddWarning("No Z word in the file: its rapids are imported at Z 0.");
            events.Add(NCEvent.AsMovement(HeldRapid(state, rapidSpeed * speedMultiplier)));
        }

        // One warning per skip reason, with its count and first line number.
        foreach (var kv in skippedGroups) result.AddWarning($"{kv.Key}: {kv.Value.Count} line(s) skipped, first at line {kv.Value[0]}.");

        /* Continue with arc geometry */
        var resolvedCentre = DecideArcCentreMode(events, result);
        // Files that never name a rotary axis use AC. With both angles at 0 the frame then stays
        // at WorldXY.
        if (axisMode == NCAxisMode.Unknown) axisMode = NCAxisMode.AC;

        // The first coordinate system comes from the first movement, linear or arc.
        foreach (var evt in events)
        {
            if (evt.Movement != null)
            {
                var mov0 = evt.Movement;
                result.FirstCoordinateSystem =
                    BuildOrientedPlane(mov0.X, mov0.Y, mov0.Z, mov0.Angle1, mov0.Angle2, axisMode, orientPt);
                break;
            }
        }

        List<bool>? keepNcLinear = null;
        if (xyzTolerance > 0)
        {
            var ncPts = new List<Vector3>();
            var ncEnds = new List<int>();
            var prevWasLinear = false;
            // Linear points are split into sections at a Hold that directly follows a linear move.
            // The check on the last end keeps the ends unique when several Holds follow.
            foreach (var evt in events)
            {
                if (evt.Movement != null)
                {
                    prevWasLinear = evt.Movement.Type == NCMoveType.Linear;
                    if (prevWasLinear) ncPts.Add(new Vector3(evt.Movement.X, evt.Movement.Y, evt.Movement.Z));
                    continue;
                }

                if (evt.Command is not Hold || !prevWasLinear) continue;
                if (ncEnds.Count == 0 || ncEnds[^1] != ncPts.Count - 1)
                    ncEnds.Add(ncPts.Count - 1);
            }

            if (ncPts.Count > 0)
                keepNcLinear = ReduceSections(ncPts, ncEnds, xyzTolerance);
        }

        // linearIdx counts every linear move, kept or not, to stay aligned with keepNcLinear.
        // origCount counts all movements, arcs included.
        var linearIdx = 0;
        var origCount = 0;
        foreach (var evt in events)
        {
            if (evt.Command != null)
            {
                result.AddCommand(evt.Command);
                continue;
            }

            var mov = evt.Movement!;
            origCount++;

            if (mov.Type == NCMoveType.Linear)
            {
                var keep = ShouldKeepLinear(mov, keepNcLinear, linearIdx, xyzTolerance);
                linearIdx++;
                if (keep)
                {
                    var speed = mov.HasSpeed ? mov.Speed : -1.0f;
                    var cs = BuildOrientedPlane(mov.X, mov.Y, mov.Z, mov.Angle1, mov.Angle2, axisMode, orientPt);
                    var t = new CartesianTarget { Position = new CartesianPosition(cs), Speed = [speed] };
                    result.AddCPMotion(new LIN(t));
                }
            }
            else
            {
                // An explicit G90.1/G91.1 recorded on the arc wins over the mode guessed for the
                // whole file.
                BuildCircularMotion(mov, axisMode, orientPt, result, mov.CentreAbsolute ?? resolvedCentre);
            }
        }

        // The reduction report appears only when a tolerance was given.
        if (xyzTolerance <= 0 && angleTolerance <= 0) return result;

        if (origCount <= 0) return result;

        var reducedCount = result.ItemCount;
        var reduction = 1.0 - (double)reducedCount / origCount;
        result.AddWarning($"Path reduced by {reduction:P1} ({origCount} → {reducedCount} motions).");

        return result;
    }

    /// <summary>
    /// Known M-codes get a fixed text. Any other M followed by a digit gets "&lt;word&gt;: M-code",
    /// so M3 written without the zero is reported generically. Other words return null.
    /// </summary>
    private static string? GetNCMCodeComment(string word) =>
        word.ToUpperInvariant() switch
        {
            "M00" => "M00: Program stop",
            "M01" => "M01: Optional stop",
            "M02" => "M02: End of program",
            "M03" => "M03: Spindle on (CW)",
            "M04" => "M04: Spindle on (CCW)",
            "M05" => "M05: Spindle off",
            "M06" => "M06: Tool change",
            "M07" => "M07: Mist coolant on",
            "M08" => "M08: Flood coolant on",
            "M09" => "M09: Coolant off",
            "M30" => "M30: End of program",
            { Length: >= 2 } x when x[0] == 'M' && char.IsDigit(x[1]) => x + ": M-code",
            _ => null
        };

    /// <summary>
    /// Any B word selects AB, even beside C; A or C alone selects AC. No rotary word returns
    /// Unknown, so the next move line tries again.
    /// </summary>
    private static NCAxisMode DetectAxisMode(string[] words, int startIdx)
    {
        var hasA = false;
        var hasB = false;
        var hasC = false;

        for (var i = startIdx; i < words.Length; i++)
        {
            if (words[i].Length < 2) continue;
            var code = char.ToUpperInvariant(words[i][0]);

            switch (code)
            {
                case 'A':
                    hasA = true;
                    break;
                case 'B':
                    hasB = true;
                    break;
                case 'C':
                    hasC = true;
                    break;
            }
        }

        if (hasB) return NCAxisMode.AB;
        if (hasA || hasC) return NCAxisMode.AC;
        return NCAxisMode.Unknown;
    }

    /// <summary>
    /// Reads the words of a straight move into the state; missing words keep their modal value. In
    /// AB mode B feeds Angle2 and C is ignored; otherwise C feeds Angle2 and B is ignored. D and E
    /// words are passed over.
    /// </summary>
    private static void ParseLinearWords(string[] words, int startIdx, ref NCParseState state, float angleTolerance,
        NCAxisMode axisMode)
    {
        for (var i = startIdx; i < words.Length; i++)
        {
            if (words[i].Length < 2) continue;
            var code = char.ToUpperInvariant(words[i][0]);

            switch (code)
            {
                case 'D':
                    continue;
                case 'E':
                    continue;

                /* Coordinate */
                case 'X':
                    TryParseNCValue(words[i], ref state.X, state.Scale, state.OffsetX);
                    continue;
                case 'Y':
                    TryParseNCValue(words[i], ref state.Y, state.Scale, state.OffsetY);
                    continue;
                case 'Z':
                    TryParseNCValue(words[i], ref state.Z, state.Scale, state.OffsetZ);
                    continue;

                /* Speed */
                case 'F':
                    TryParseNCFeed(words[i], ref state.Feed, ref state.FeedChanged, state.Scale);
                    continue;

                /* Angle */
                case 'A':
                    TryParseNCAngle(words[i], ref state.Angle1, ref state.LowAngleChange, angleTolerance);
                    continue;
                case 'B' when axisMode == NCAxisMode.AB:
                    TryParseNCAngle(words[i], ref state.Angle2, ref state.LowAngleChange, angleTolerance);
                    continue;
                case 'C':
                    if (axisMode != NCAxisMode.AB)
                        TryParseNCAngle(words[i], ref state.Angle2, ref state.LowAngleChange, angleTolerance);
                    continue;
            }
        }
    }

    /// <summary>
    /// Clears centre and radius and sets the target to the current point at the start of every arc,
    /// so only this line's words define it. I, J, K and R are scaled but get no offset; ArcCentre
    /// adds the offsets only for absolute centres.
    /// </summary>
    private static void ParseCircularWords(string[] words, int startIdx, ref NCParseState state, float angleTolerance,
        NCAxisMode axisMode)
    {
        state.I = 0;
        state.J = 0;
        state.K = 0;
        state.R = 0;
        state.HasR = false;
        state.XTar = state.X;
        state.YTar = state.Y;
        state.ZTar = state.Z;

        for (var i = startIdx; i < words.Length; i++)
        {
            if (words[i].Length < 2) continue;
            var code = char.ToUpperInvariant(words[i][0]);

            switch (code)
            {
                case 'D' or 'E' or 'G' or 'H':
                    continue;

                /* Coordinate */
                case 'X':
                    TryParseNCValue(words[i], ref state.XTar, state.Scale, state.OffsetX);
                    continue;
                case 'Y':
                    TryParseNCValue(words[i], ref state.YTar, state.Scale, state.OffsetY);
                    continue;
                case 'Z':
                    TryParseNCValue(words[i], ref state.ZTar, state.Scale, state.OffsetZ);
                    continue;
                case 'I':
                    TryParseNCValue(words[i], ref state.I, state.Scale);
                    continue;
                case 'J':
                    TryParseNCValue(words[i], ref state.J, state.Scale);
                    continue;
                case 'K':
                    TryParseNCValue(words[i], ref state.K, state.Scale);
                    continue;
                case 'R':
                    var rValue = 0.0f;
                    TryParseNCValue(words[i], ref rValue, state.Scale);
                    state.R = rValue;
                    state.HasR = true;
                    continue;

                /* Speed */
                case 'F':
                    TryParseNCFeed(words[i], ref state.Feed, ref state.FeedChanged, state.Scale);
                    continue;

                /* Angle */
                case 'A':
                    TryParseNCAngle(words[i], ref state.Angle1, ref state.LowAngleChange, angleTolerance);
                    continue;
                case 'B' when axisMode == NCAxisMode.AB:
                    TryParseNCAngle(words[i], ref state.Angle2, ref state.LowAngleChange, angleTolerance);
                    continue;
                case 'C':
                    if (axisMode != NCAxisMode.AB)
                        TryParseNCAngle(words[i], ref state.Angle2, ref state.LowAngleChange, angleTolerance);
                    continue;
            }
        }
    }

    /// <summary>
    /// Example: with G20 and OffsetX 5, X10 stores 10 × 25.4 + 5 = 259. On a parse failure the
    /// buffer keeps its value.
    /// </summary>
    private static void TryParseNCValue(string word, ref float buffer, float scale, float offset = 0.0f)
    {
        if (float.TryParse(word[1..], NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
            buffer = val * scale + offset;
    }

    /// <summary>
    /// The G92 and G52 offsets add up per axis.
    /// </summary>
    private static void SetNCOffsets(ref NCParseState state, float[] g92, float[] g52)
    {
        state.OffsetX = g92[0] + g52[0];
        state.OffsetY = g92[1] + g52[1];
        state.OffsetZ = g92[2] + g52[2];
    }

    /// <summary>
    /// With a positive tolerance, an angle closer than the tolerance to the stored one is not
    /// taken: the old angle stays and lowAngleChange is set. Example with tolerance 0.5: stored 30,
    /// A30.3 keeps 30 and flags, A31 stores 31. The comparison uses the word's own units, which
    /// BuildOrientedPlane treats as degrees.
    /// </summary>
    private static void TryParseNCAngle(string word, ref float buffer, ref bool lowAngleChange, float tolerance)
    {
        if (!float.TryParse(word[1..], NumberStyles.Float, CultureInfo.InvariantCulture, out var val)) return;

        if (tolerance > 0 && MathF.Abs(val - buffer) < tolerance)
        {
            lowAngleChange = true;
            return;
        }

        buffer = val;
    }

    /// <summary>
    /// Any parsed F, even an unchanged value, marks the feed as changed, so the next feed move
    /// carries it.
    /// </summary>
    private static void TryParseNCFeed(string word, ref float buffer, ref bool changed, float scale)
    {
        if (!float.TryParse(word[1..], NumberStyles.Float, CultureInfo.InvariantCulture, out var val)) return;

        buffer = val * scale;
        changed = true;
    }

    /// <summary>
    /// Removes parenthesised text at any nesting depth and everything after a ';' outside
    /// parentheses. Example: "G1 X1 (a (b) c) Y2 ; end" gives "G1 X1  Y2". A stray ')' is dropped,
    /// and an unclosed '(' hides the rest of the line.
    /// </summary>
    private static string StripNCComments(string line)
    {
        var sb = new System.Text.StringBuilder(line.Length);
        var depth = 0;
        foreach (var c in line)
        {
            if (c == '(')
            {
                depth++;
                continue;
            }

            if (c == ')')
            {
                if (depth > 0) depth--;
                continue;
            }

            if (depth > 0) continue;

            if (c == ';') break;

            sb.Append(c);
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// True for N followed only by digits, e.g. N120. N alone or N12A is not a sequence number.
    /// </summary>
    private static bool IsNCSequenceNumber(string word)
    {
        if (word.Length < 2 || (word[0] != 'N' && word[0] != 'n')) return false;
        return word[1..].All(char.IsDigit);
    }

    /// <summary>
    /// True when the words include T and none of P, I, J, K, X, Y or Z.
    /// </summary>
    private static bool NCToolPreselectOnly(string[] words)
    {
        var hasT = false;
        foreach (var word in words)
            switch (word[0])
            {
                case 'T':
                    hasT = true;
                    break;
                case 'P' or 'I' or 'J' or 'K' or 'X' or 'Y' or 'Z':
                    return false;
            }

        return hasT;
    }

    /// <summary>
    /// G codes that mark a line as not being a toolpath move. The integer part decides, so decimal
    /// forms count too.
    /// </summary>
    private static bool NCNonMove(double g)
    {
        var major = Math.Floor(g);
        if (major is 10 or 11 or 22 or 23 or >= 27 and <= 31 or 37 or 38 or 52 or 53 or 65 or 92) return true;
        return false;
    }

    /// <summary>
    /// G codes treated as leaving the converted path unchanged. Between 94 and 99 only whole codes
    /// count, so G95 qualifies and G95.1 does not.
    /// </summary>
    private static bool NCHarmless(double g)
    {
        var major = Math.Floor(g);
        if (g == 5 || g == 5.1 || g == 8 || g == 9) return true;
        if (major is >= 40 and <= 44) return true;
        if (g == 49) return true;
        if (major is >= 54 and <= 59) return true;
        if (major is >= 61 and <= 64) return true;
        if (g >= 94 && g <= 99 && g == major) return true;
        return false;
    }

    /// <summary>
    /// Returns the same label for the code that turns a mode on and the code that turns it off, so
    /// framesActive can remove by label. null means the code is neither.
    /// </summary>
    private static string? NCFrameMode(double g, bool on)
    {
        if (on)
        {
            if (Math.Floor(g) is 68) return "coordinate rotation (G68, G68.2)";
            if (g == 51) return "scaling (G51)";
            if (g == 51.1) return "mirror image (G51.1)";
            if (g == 16) return "polar coordinates (G16)";
            if (g == 12.1) return "polar interpolation (G12.1)";
            if (g == 66) return "modal macro call (G66)";
            return null;
        }

        if (g == 69) return "coordinate rotation (G68, G68.2)";
        if (g == 50) return "scaling (G51)";
        if (g == 50.1) return "mirror image (G51.1)";
        if (g == 15) return "polar coordinates (G16)";
        if (g == 13.1) return "polar interpolation (G12.1)";
        if (g == 67) return "modal macro call (G66)";
        return null;
    }

    /// <summary>
    /// The first X, U, F or P word with a finite, non-negative number gives the time. A P without a
    /// decimal point is taken as milliseconds: P500 gives 0.5 s, P1.5 gives 1.5 s, X2 gives 2 s.
    /// null means no such word was found.
    /// </summary>
    private static float? DwellSeconds(string[] words)
    {
        foreach (var word in words)
        {
            var prefix = word[0];
            if (prefix is not ('X' or 'U' or 'F' or 'P')) continue;
            if (!float.TryParse(word[1..], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) continue;
            if (!float.IsFinite(value) || value < 0.0f) continue;
            return prefix == 'P' && !word.Contains('.') ? value / 1000.0f : value;
        }

        return null;
    }

    /// <summary>
    /// Builds a linear move at the current state with the given speed, used to emit gathered rapids
    /// once.
    /// </summary>
    private static NCMovement HeldRapid(NCParseState state, float speed)
    {
        return new NCMovement
        {
            Type = NCMoveType.Linear,
            X = state.X, Y = state.Y, Z = state.Z, Angle1 = state.Angle1, Angle2 = state.Angle2,
            Speed = speed, HasSpeed = true
        };
    }

    /// <summary>
    /// Normal of the arc plane: G18 gives Y, G19 gives X, and any other plane gives Z.
    /// </summary>
    private static Vector3 PlaneNormal(int plane) =>
        plane switch
        {
            19 => new Vector3(1, 0, 0), /* G19: axes Y, Z */
            18 => new Vector3(0, 1, 0), /* G18: axes Z, X */
            _ => new Vector3(0, 0, 1) /* G17 */
        };

    /// <summary>
    /// Incremental centres add the offsets to the start. In G18 and G19 the coordinate across the
    /// plane comes from the start; in G17 K is added too. Absolute centres take I, J, K plus the
    /// active offsets. Example, G17 incremental: start (10,0,5) with I-10 J0 gives (0,0,5).
    /// </summary>
    private static Vector3 ArcCentre(NCMovement mov, bool absolute)
    {
        if (!absolute)
            return mov.Plane switch
            {
                18 => new Vector3(mov.X + mov.I, mov.Y, mov.Z + mov.K),
                19 => new Vector3(mov.X, mov.Y + mov.J, mov.Z + mov.K),
                _ => new Vector3(mov.X + mov.I, mov.Y + mov.J, mov.Z + mov.K)
            };
        return mov.Plane switch
        {
            18 => new Vector3(mov.I + mov.OffsetX, mov.Y, mov.K + mov.OffsetZ),
            19 => new Vector3(mov.X, mov.J + mov.OffsetY, mov.K + mov.OffsetZ),
            _ => new Vector3(mov.I + mov.OffsetX, mov.J + mov.OffsetY, mov.Z)
        };
    }

    /// <summary>
    /// Projects both radius vectors into the arc plane and accepts the centre when they differ by
    /// at most 0.01 + 0.0001 × radius. Example: radius 100 allows 0.02. A radius under 0.0001 never
    /// fits.
    /// </summary>
    private static bool ArcCentreFits(NCMovement mov, Vector3 centre)
    {
        var normal = PlaneNormal(mov.Plane);
        var vStart = new Vector3(mov.X, mov.Y, mov.Z) - centre;
        var vEnd = new Vector3(mov.XTar, mov.YTar, mov.ZTar) - centre;

        /* Radii are compared in the arc plane */
        vStart -= normal * Vector3.Dot(vStart, normal);
        vEnd -= normal * Vector3.Dot(vEnd, normal);
        var rsActual = vStart.Length();
        var reActual = vEnd.Length();
        if (rsActual < 0.0001f || reActual < 0.0001f) return false;
        return MathF.Abs(rsActual - reActual) <= 0.01f + 0.0001f * MathF.Max(rsActual, reActual);
    }

    /// <summary>
    /// Tests every I/J/K arc without an explicit mode under both readings and counts the arcs only
    /// one reading fits. The larger count wins; a tie, or no arcs, means offsets. Files with mixed
    /// or undecided results get a warning.
    /// </summary>
    private static bool DecideArcCentreMode(List<NCEvent> events, ImportResult result)
    {
        var arcs = 0;
        var absoluteFit = 0;
        var incrementalFit = 0;
        foreach (var evt in events)
        {
            var mov = evt.Movement;
            if (mov == null || mov.Type == NCMoveType.Linear || mov.HasR || mov.CentreAbsolute != null) continue;
            arcs++;
            var absFits = ArcCentreFits(mov, ArcCentre(mov, true));
            var incFits = ArcCentreFits(mov, ArcCentre(mov, false));
            if (absFits && !incFits) absoluteFit++;
            else if (incFits && !absFits) incrementalFit++;
        }

        if (arcs == 0) return false;
        var absolute = absoluteFit > incrementalFit;
        if (absoluteFit > 0 && incrementalFit > 0)
            result.AddWarning(
                $"Arc centres: {absoluteFit} arc(s) read as absolute centres (G90.1) and {incrementalFit} as offsets from the start (G91.1); all were read as {(absolute ? "absolute centres" : "offsets")}.");
        else if (absoluteFit == 0 && incrementalFit == 0)
            result.AddWarning(
                "Arc centres: the file does not say (no G90.1/G91.1) and no arc tells; I/J/K were read as offsets from the start (G91.1).");
        return absolute;
    }

    /// <summary>
    /// Centre of a radius arc, as in LinearizeArc but in any plane. Example: start origin, end
    /// (10,0,0), R 10, normal Z, counterclockwise: mid (5,0,0), d 5, h ≈ 8.66, perp (0,1,0), centre
    /// (5, 8.66, 0). Equal start and end return the start itself.
    /// </summary>
    private static Vector3 CentreFromRadius(Vector3 start, Vector3 end, float r, Vector3 normal, bool ccw)
    {
        var mid = (end - start) * 0.5f;
        mid -= normal * Vector3.Dot(mid, normal); /* planar: ignore the height */
        var d = mid.Length();
        if (d == 0.0f) return start; /* Full circle */
        var underSqrt = (r - d) * (r + d);
        var h = underSqrt >= 0.0f ? MathF.Sqrt(underSqrt) : 0.0f;
        var sign = (!ccw) ^ r < 0.0f ? -1.0f : 1.0f;
        var perp = Vector3.Cross(normal, mid) / d; // unit vector perpendicular to mid in the plane
        return start + mid + perp * (sign * h);
    }

    /// <summary>
    /// Keeps a linear move when it carries a speed, when its angle change was not small, when its
    /// keep flag is set, or when no reduction runs. It is dropped only when none of these holds.
    /// </summary>
    private static bool ShouldKeepLinear(NCMovement mov, List<bool>? keepPattern, int linearIdx, float xyzTolerance)
    {
        var reason = 0;

        if (mov.HasSpeed) reason++;
        if (!mov.LowAngleChange) reason++;
        if (xyzTolerance > 0 && keepPattern != null && linearIdx < keepPattern.Count)
        {
            if (keepPattern[linearIdx]) reason++;
        }
        else
        {
            reason++;
        }

        return reason > 0;
    }

    /// <summary>
    /// Starts from WorldXY and rotates about its origin, with angles converted from degrees, e.g.
    /// 90 gives π/2. In AB mode A turns about X and then B about the turned Y; otherwise C turns
    /// about Z and then A about the turned X. The position is set after the rotations, and OrientCS
    /// with orientPt is applied last.
    /// </summary>
    private static CoordinateSystem BuildOrientedPlane(float x, float y, float z, float angle1, float angle2,
        NCAxisMode axisMode, Vector3 orientPt)
    {
        var cs = CoordinateSystem.WorldXY;

        var radA1 = angle1 * MathF.PI / 180.0f;
        var radA2 = angle2 * MathF.PI / 180.0f;

        if (axisMode == NCAxisMode.AB)
        {
            /* A rotates the part around the machine X axis, B around Y */
            var rotA1 = Transform.Rotation(radA1, cs.XAxis, cs.Origin);
            cs.Transform(rotA1);

            var rotA2 = Transform.Rotation(radA2, cs.YAxis, cs.Origin);
            cs.Transform(rotA2);
        }
        else
        {
            /* C rotates the table in the XY plane, A tilts the table around its X axis */
            var rotA2Vec = Transform.Rotation(radA2, cs.ZAxis, cs.Origin);
            cs.Transform(rotA2Vec);

            var rotA1 = Transform.Rotation(radA1, cs.XAxis, cs.Origin);
            cs.Transform(rotA1);
        }

        cs.Origin = new Vector3(x, y, z);
        return Geometry.OrientCS(cs, orientPt);
    }

    /// <summary>
    /// Emits a planar arc as one or two Circular motions through computed pass points. Helical arcs
    /// become sampled LIN moves, and arcs whose centre lies on the line through start and end
    /// become a half circle, a full circle or a straight move. An R word decides the centre when
    /// present.
    /// </summary>
    private static void BuildCircularMotion(NCMovement mov, NCAxisMode axisMode, Vector3 orientPt,
        ImportResult result, bool absoluteCentre)
    {
        var speed = mov.HasSpeed ? mov.Speed : -1.0f;
        var start = new Vector3(mov.X, mov.Y, mov.Z);
        var target = new Vector3(mov.XTar, mov.YTar, mov.ZTar);

        var normal = PlaneNormal(mov.Plane);
        var ccw = mov.Type != NCMoveType.ArcCW;
        var center = mov.HasR
            ? CentreFromRadius(start, target, mov.R, normal, ccw)
            : ArcCentre(mov, absoluteCentre);

        /* LANDALIA supports only planar circular motion; helical ones are imported as sampled LIN */
        if (MathF.Abs(Vector3.Dot(target - start, normal)) > 0.001f)
        {
            // Helical arcs are those whose end lies more than 0.001 off the start's plane along
            // the normal.
            BuildLinearizedArc(mov, start, target, center, normal, ccw, speed, axisMode, orientPt, result);
            return;
        }

        var centreToEnd = center - target;
        var centreToStart = center - start;
        if (Vector3.Cross(centreToStart, centreToEnd).Length() <= 0.0001f)
        {
            // Start and target collinear with the centre: a nonzero radius with equal start and
            // target means a full circle, emitted as two half circles through the quarter and
            // three-quarter points.
            var hasRadius = centreToStart.Length() > 0.0001f && centreToEnd.Length() > 0.0001f;
            if (hasRadius && Vector3.Distance(start, target) <= 0.0001f)
            {
                /* Full circle: two half circles */
                var halfPt = QuarterTurns(start, center, normal, 2);
                AddArc(start, QuarterTurns(start, center, normal, ccw ? 1 : 3), halfPt, mov, speed, axisMode,
                    orientPt, result);
                AddArc(halfPt, QuarterTurns(start, center, normal, ccw ? 3 : 1), target, mov, speed, axisMode,
                    orientPt, result);
                return;
            }

            // Opposite directions from the centre mean a half circle. Its pass point is a quarter
            // turn from the start, taken in the arc's direction.
            if (hasRadius && Vector3.Dot(centreToEnd, centreToStart) < 0)
            {
                /* Half circle: the passing point is a quarter turn from the start */
                AddArc(start, QuarterTurns(start, center, normal, ccw ? 1 : 3), target, mov, speed, axisMode,
                    orientPt, result);
                return;
            }

            /* Degenerate arc: move straight to the target */
            var csTarget = BuildOrientedPlane(mov.XTar, mov.YTar, mov.ZTar, mov.Angle1, mov.Angle2, axisMode,
                orientPt);
            var tTarget = new CartesianTarget { Position = new CartesianPosition(csTarget), Speed = [speed] };
            result.AddCPMotion(new LIN(tTarget));
            return;
        }

        // The pass point comes from rotating the start by half the arc angle about the plane
        // normal through the centre. The sign of the cross product along the normal decides
        // between the short and the long way.
        var vStart = start - center;
        var vEnd = target - center;
        var cross = Vector3.Cross(vStart, vEnd);
        var arcAngle = MathF.Atan2(cross.Length(), Vector3.Dot(vStart, vEnd));

        /* Define a passing point for LANDALIA halfway along the arc */
        var passPt = start;
        // Example in G17: start (10,0,0), centre at the origin, end (0,10,0). A counterclockwise
        // arc keeps π/2 and rotates by π/4; a clockwise one takes 3π/2 and rotates by −3π/4.
        var angle = (Vector3.Dot(cross, normal) >= 0) == ccw ? arcAngle : 2.0f * MathF.PI - arcAngle;

        var passRotation = Transform.Rotation(ccw ? angle / 2.0f : -angle / 2.0f, normal, center);
        passPt = TransformExtensions.Transform(passPt, passRotation);

        AddArc(start, passPt, target, mov, speed, axisMode, orientPt, result);
    }

    /// <summary>
    /// Rotates the start about the normal through the centre by whole quarter turns,
    /// counterclockwise seen from the normal, at the start's height. Example with normal Z, centre
    /// at the origin, start (5,0,0): 1 gives (0,5,0), 2 gives (−5,0,0), 3 gives (0,−5,0); any other
    /// count returns the start.
    /// </summary>
    private static Vector3 QuarterTurns(Vector3 start, Vector3 centre, Vector3 normal, int quarters)
    {
        var planeCentre = centre + normal * Vector3.Dot(start - centre, normal);
        var vStart = start - planeCentre;
        var perp = Vector3.Cross(normal, vStart);
        return quarters switch
        {
            1 => planeCentre + perp,
            2 => planeCentre - vStart,
            3 => planeCentre - perp,
            _ => start
        };
    }

    /// <summary>
    /// Three targets with the movement's rotary angles and one shared speed make up one Circular
    /// motion.
    /// </summary>
    private static void AddArc(Vector3 startPt, Vector3 midPt, Vector3 endPt, NCMovement mov, float robVel,
        NCAxisMode axisMode, Vector3 orientPt, ImportResult result)
    {
        var cs1 = BuildOrientedPlane(startPt.X, startPt.Y, startPt.Z, mov.Angle1, mov.Angle2, axisMode, orientPt);
        var cs2 = BuildOrientedPlane(midPt.X, midPt.Y, midPt.Z, mov.Angle1, mov.Angle2, axisMode, orientPt);
        var cs3 = BuildOrientedPlane(endPt.X, endPt.Y, endPt.Z, mov.Angle1, mov.Angle2, axisMode, orientPt);

        var cts = new CartesianTarget[3];
        cts[0] = new CartesianTarget { Position = new CartesianPosition(cs1), Speed = [robVel] };
        cts[1] = new CartesianTarget { Position = new CartesianPosition(cs2), Speed = [robVel] };
        cts[2] = new CartesianTarget { Position = new CartesianPosition(cs3), Speed = [robVel] };
        result.AddCPMotion(new Circular(cts));
    }

    /// <summary>
    /// Samples the arc with the same 0.01-sag step rule as LinearizeArc, rotating the start about
    /// the normal through the centre and rising linearly along the normal. Only the first LIN
    /// carries the speed; the rest get -1.
    /// </summary>
    private static void BuildLinearizedArc(NCMovement mov, Vector3 startPt, Vector3 endPt, Vector3 centerPt,
        Vector3 normal, bool ccw, float robVel, NCAxisMode axisMode, Vector3 orientPt, ImportResult result)
    {
        var a0 = startPt - centerPt;
        var a1 = endPt - centerPt;
        a0 -= normal * Vector3.Dot(a0, normal);
        a1 -= normal * Vector3.Dot(a1, normal);
        var zSpan = Vector3.Dot(endPt - startPt, normal);

        /* Signed sweep between the radius vectors in the direction of the arc */
        var signed = Math.Atan2(Vector3.Dot(Vector3.Cross(a0, a1), normal), Vector3.Dot(a0, a1));
        // The signed sweep is forced into (0, 2π] for counterclockwise arcs and [−2π, 0) for
        // clockwise ones, so equal directions give a full turn.
        var sweep = ccw
            ? (signed <= 0.0 ? signed + 2.0 * Math.PI : signed)
            : (signed >= 0.0 ? signed - 2.0 * Math.PI : signed);
        var rMax = Math.Max(a0.Length(), a1.Length());
        /* <=10 µm of sag per segment */
        var maxStep = rMax <= 1e-2 ? Math.Abs(sweep) : 2.0 * Math.Acos(1.0 - 1e-2 / rMax);

        var steps = (int)Math.Min(10000, Math.Max(1, Math.Ceiling(Math.Abs(sweep) / maxStep)));
        // The last point is the exact end; the inner points keep the start's radius.
        for (var i = 1; i <= steps; i++)
        {
            var pt = endPt; /* The last point is the exact end point */
            if (i < steps)
            {
                var progress = (float)i / steps;
                pt = TransformExtensions.Transform(startPt,
                         Transform.Rotation((float)(sweep * progress), normal, centerPt)) +
                     normal * (zSpan * progress);
            }

            var cs = BuildOrientedPlane(pt.X, pt.Y, pt.Z, mov.Angle1, mov.Angle2, axisMode, orientPt);
            var t = new CartesianTarget { Position = new CartesianPosition(cs), Speed = [i == 1 ? robVel : -1.0f] };
            result.AddCPMotion(new LIN(t));
        }
    }

    /// <summary>
    /// Imports a LANDALIA robot program (.src) or its data list (.dat).
    /// </summary>
    /// <param name="data">The KRL file path or content to import.</param>
    /// <returns>An <see cref="ImportResult"/> containing the imported commands or errors.</returns>
    public static ImportResult ImportKRL(string data)
    {
        // This method only picks the parser; ParseSrcFile or ParseDatFile fills the result.
        var result = new ImportResult();

        if (string.IsNullOrWhiteSpace(data))
        {
            result.AddError("Input data is empty.");
            return result;
        }

        string[] lines;
        bool isSource;
        if (File.Exists(data))
        {
            // For files, the extension decides: only .src and .dat are accepted.
            var extension = Path.GetExtension(data).ToLowerInvariant();
            if (extension != ".src" && extension != ".dat")
            {
                result.AddError($"Unsupported file extension '{extension}'. Expected '.src' or '.dat'.");
                return result;
            }

            try
            {
                lines = File.ReadAllLines(data);
            }
            catch (Exception ex)
            {
                result.AddError($"Failed to read file: {ex.Message}");
                return result;
            }

            isSource = extension == ".src";
        }
        else
        {
            lines = data.Split(["\r\n", "\r", "\n"], StringSplitOptions.None);
            // For raw text, IsKrlDataList inspects the content instead.
            isSource = !IsKrlDataList(lines);
        }

        if (isSource) ParseSrcFile(lines, result);
        else ParseDatFile(lines, result);

        return result;
    }

    /// <summary>
    /// The first line that is not empty and not an &amp; header decides. DEFDAT means a data list,
    /// DECL means a data list unless some line anywhere is a motion statement, and anything else
    /// means a program.
    /// </summary>
    private static bool IsKrlDataList(string[] lines)
    {
        foreach (var raw in lines)
        {
            var line = StripKrlComment(raw).Trim();
            if (line.Length == 0 || line[0] == '&') continue;

            if (line.StartsWith("DEFDAT", StringComparison.OrdinalIgnoreCase)) return true;
            if (line.StartsWith("DECL", StringComparison.OrdinalIgnoreCase))
                return !Array.Exists(lines, IsMotionStatement);
            return false;
        }

        return false;
    }

    /// <summary>
    /// True when the line's leading keyword, after its comment is removed, is in MotionKeywords.
    /// </summary>
    private static bool IsMotionStatement(string line)
    {
        return Array.IndexOf(MotionKeywords, KrlKeyword(StripKrlComment(line).Trim())) >= 0;
    }

    /// <summary>
    /// Cuts at the first ';' wherever it appears on the line.
    /// </summary>
    private static string StripKrlComment(string line)
    {
        var comment = line.IndexOf(';');
        return comment < 0 ? line : line[..comment];
    }

    /// <summary>
    /// Walks the program line by line and turns LIN, PTP and CIRC statements with literal
    /// aggregates into motions. Pending speeds and the last Cartesian and joint values are carried
    /// between lines. Unsupported statements are grouped by reason and reported once per reason at
    /// the end.
    /// </summary>
    private static void ParseSrcFile(string[] lines, ImportResult result)
    {
        var cpSpeed = -1.0f;
        var ptpSpeed = -1.0f;
        // Cartesian components carry over between motions: an aggregate that names only some of
        // them keeps the rest from the last Cartesian target. joints does the same for A1 to A6.
        var position = new CartesianBuffer();
        var joints = new float[6];
        var hasCartesian = false;
        // afterAxisMotion marks that the robot last moved by joints, so a CIRC's start may not be
        // the buffered position. inSpline skips lines until ENDSPLINE.
        var afterAxisMotion = false;
        var inSpline = false;

        var skipped = new Dictionary<string, List<int>>();

        void Skip(string reason, int line)
        {
            if (!skipped.TryGetValue(reason, out var lineNumbers))
            {
                lineNumbers = [];
                skipped[reason] = lineNumbers;
            }

            lineNumbers.Add(line + 1);
        }

        // A speed set by $VEL.CP or BAS applies only to the next motion of its kind, then falls
        // back to -1.
        float TakeCpSpeed()
        {
            var speed = cpSpeed;
            cpSpeed = -1.0f;
            return speed;
        }

        float TakePtpSpeed()
        {
            var speed = ptpSpeed;
            ptpSpeed = -1.0f;
            return speed;
        }

        for (var i = 0; i < lines.Length; i++)
        {
            var line = StripKrlComment(lines[i]).Trim();
            if (line.Length == 0) continue;

            var keyword = KrlKeyword(line);
            try
            {
                // Every line inside a spline block is ignored until ENDSPLINE.
                if (inSpline)
                {
                    if (keyword == "ENDSPLINE") inSpline = false;
                    continue;
                }

                switch (keyword)
                {
                    // Example: $VEL.CP=0.2 stores 0.2. Values outside (0, 2] are ignored.
                    case "$VEL.CP":
                    {
                        var equals = line.IndexOf('=');
                        if (equals > 0 &&
                            float.TryParse(line[(equals + 1)..].Trim(), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out var velocity) &&
                            velocity > 0.0f && velocity <= 2.0f)
                            cpSpeed = velocity;
                        break;
                    }
                    // Example: BAS(#VEL_PTP, 50) sets the next PTP speed to 50 (valid range (0,
                    // 100]). VEL_CP or CP_PARAMS values in (0, 2] become the next CP speed. Other
                    // BAS modes are ignored.
                    case "BAS":
                    {
                        var open = line.IndexOf('(');
                        var close = line.LastIndexOf(')');
                        if (open < 0 || close < open) break;

                        var arguments = line.Substring(open + 1, close - open - 1).Split(',');
                        if (arguments.Length < 2) break;

                        var mode = arguments[0].Trim().TrimStart('#').ToUpperInvariant();
                        if (!float.TryParse(arguments[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture,
                                out var value)) break;

                        if ((mode is "VEL_PTP" or "PTP_PARAMS") && value > 0.0f && value <= 100.0f)
                            ptpSpeed = value;
                        else if ((mode is "VEL_CP" or "CP_PARAMS") && value > 0.0f && value <= 2.0f)
                            cpSpeed = value;
                        break;
                    }
                    case "LIN" or "SLIN":
                    {
                        // A LIN must be followed by a braced aggregate; a point name such as LIN
                        // XP1 fails here.
                        if (!TryReadAggregates(line, keyword.Length, 1, out var literals, out _))
                        {
                            Skip(NamedPointReason, i);
                            break;
                        }

                        if (!Readable(literals[0]))
                        {
                            Skip(UnreadableReason, i);
                            break;
                        }

                        // Applying the aggregate updates the shared position used by later
                        // motions.
                        position.Apply(literals[0]);
                        hasCartesian = true;
                        afterAxisMotion = false;
                        var target = new CartesianTarget
                        {
                            Position = position.ToPosition(),
                            Speed = [TakeCpSpeed()],
                            ExternalAxisValues = ExternalAxisValuesOf(literals[0])
                        };
                        result.AddCPMotion(new LIN(target), ParseApproximation(line));
                        break;
                    }
                    case "PTP" or "SPTP":
                    {
                        if (!TryReadAggregates(line, keyword.Length, 1, out var literals, out _))
                        {
                            Skip(NamedPointReason, i);
                            break;
                        }

                        var literal = literals[0];
                        if (!Readable(literal))
                        {
                            Skip(UnreadableReason, i);
                            break;
                        }

                        // An untyped aggregate with only external axis values gives neither a pose
                        // nor joints, so it is skipped.
                        if (!literal.ContainsKey(TypeKey) && !IsAxisAggregate(literal) &&
                            !Array.Exists(PoseNames, literal.ContainsKey) &&
                            Array.Exists(ExternalAxisNames, literal.ContainsKey))
                        {
                            Skip(
                                "PTP to external axis values alone and without a type (E6POS keeps the pose, E6AXIS the joints): not imported",
                                i);
                            break;
                        }

                        // Axis aggregates, by type or by an A1 to A6 component, give an Axis
                        // motion from the accumulated joints. ToArray copies them, so later lines
                        // do not change this target.
                        if (IsAxisAggregate(literal))
                        {
                            ApplyJoints(literal, joints);
                            var jointTarget = new JointTarget(joints.ToArray(), TakePtpSpeed())
                            {
                                ExternalAxisValues = ExternalAxisValuesOf(literal)
                            };
                            result.AddPTPMotion(new Axis(jointTarget), ParseApproximation(line));
                            afterAxisMotion = true;
                            break;
                        }

                        // A Cartesian PTP also passes the posture from the latest S value, or the
                        // default.
                        position.Apply(literal);
                        hasCartesian = true;
                        afterAxisMotion = false;
                        var target = new CartesianTarget
                        {
                            Position = position.ToPosition(),
                            Speed = [TakePtpSpeed()],
                            Posture = position.Posture,
                            ExternalAxisValues = ExternalAxisValuesOf(literal)
                        };
                        result.AddPTPMotion(new PTP(target), ParseApproximation(line));
                        break;
                    }
                    case "CIRC" or "SCIRC":
                    {
                        // A CIRC reads two aggregates, the auxiliary point and the end; any text
                        // after them is kept in rest.
                        if (!TryReadAggregates(line, keyword.Length, 2, out var literals, out var rest))
                        {
                            Skip(NamedPointReason, i);
                            break;
                        }

                        if (!Readable(literals[0]) || !Readable(literals[1]))
                        {
                            Skip(UnreadableReason, i);
                            break;
                        }

                        // A CA argument anywhere after the aggregates causes a skip.
                        if (Array.Exists(rest.Split(ArgumentDelimiters, StringSplitOptions.RemoveEmptyEntries),
                                token => token.Equals("CA", StringComparison.OrdinalIgnoreCase)))
                        {
                            Skip("CIRC with a circular angle (CA), which ZENTANOR does not model: not imported", i);
                            break;
                        }

                        if (!hasCartesian)
                        {
                            Skip("CIRC without a Cartesian motion before it, so its start is not known: not imported", i);
                            break;
                        }

                        // Such a CIRC is still imported. The warning is grouped with the skips,
                        // and the arc starts at the last Cartesian position.
                        if (afterAxisMotion)
                            Skip(
                                "CIRC after an axis motion: imported from the last Cartesian position before it, which the arc's start may not be",
                                i);

                        // The auxiliary point and the end both inherit missing components from the
                        // position before the arc, not from each other. The auxiliary point is a
                        // clone, so applying it leaves position untouched.
                        var start = position.Clone();
                        var auxiliary = position.Clone();
                        auxiliary.Apply(literals[0]);
                        position.Apply(literals[1]);
                        afterAxisMotion = false;

                        var speed = TakeCpSpeed();
                        var targets = new CartesianTarget[3];
                        targets[0] = new CartesianTarget { Position = start.ToPosition(), Speed = [speed] };
                        targets[1] = new CartesianTarget
                        {
                            Position = auxiliary.ToPosition(), Speed = [speed],
                            ExternalAxisValues = ExternalAxisValuesOf(literals[0])
                        };
                        targets[2] = new CartesianTarget
                        {
                            Position = position.ToPosition(), Speed = [speed],
                            ExternalAxisValues = ExternalAxisValuesOf(literals[1])
                        };
                        result.AddCPMotion(new Circular(targets), ParseApproximation(line));
                        break;
                    }
                    // The opening line is reported and the whole block up to ENDSPLINE is then
                    // passed over.
                    case "SPLINE" or "PTP_SPLINE":
                        Skip("spline block (SPLINE or PTP_SPLINE … ENDSPLINE): not imported", i);
                        inSpline = true;
                        break;
                    case "SPL":
                        Skip("spline segment (SPL): not imported", i);
                        break;
                    case "LIN_REL" or "PTP_REL" or "CIRC_REL" or "SLIN_REL" or "SPTP_REL" or "SCIRC_REL":
                        Skip("relative motion (LIN_REL, PTP_REL, CIRC_REL and their spline forms): not imported", i);
                        break;
                }
            }
            catch (Exception ex)
            {
                result.AddWarning($"Line {i + 1}: Failed to parse '{lines[i].Trim()}': {ex.Message}");
            }
        }

        foreach (var kv in skipped)
            result.AddWarning($"{kv.Key}: {kv.Value.Count} line(s), first at line {kv.Value[0]}.");

        // An empty result gets a warning rather than an error.
        if (result.ItemCount == 0)
            result.AddWarning("No motions were found in the file.");
    }

    /// <summary>
    /// Turns every E6POS or E6AXIS declaration into a PTP or Axis motion in file order, with no
    /// speed and no approximation. Components missing from one declaration carry over from the one
    /// before.
    /// </summary>
    private static void ParseDatFile(string[] lines, ImportResult result)
    {
        var position = new CartesianBuffer();
        var joints = new float[6];

        for (var i = 0; i < lines.Length; i++)
        {
            var line = StripKrlComment(lines[i]).Trim();
            if (line.Length == 0) continue;

            try
            {
                var clauses = line.Split(ClauseDelimiters, StringSplitOptions.RemoveEmptyEntries);
                // Example: "DECL GLOBAL E6POS XP1={X 10,Y 20}" splits so the type is at index 2;
                // without GLOBAL it is at index 1.
                var typeIndex = clauses.Length > 2 && clauses[1].Equals("GLOBAL", StringComparison.OrdinalIgnoreCase)
                    ? 2
                    : 1;
                if (clauses.Length <= typeIndex || !clauses[0].Equals("DECL", StringComparison.OrdinalIgnoreCase))
                    continue;

                var type = clauses[typeIndex].ToUpperInvariant();
                if (type != "E6POS" && type != "E6AXIS") continue;

                // Only the first braced part of the line is read.
                var open = line.IndexOf('{');
                var close = open >= 0 ? line.IndexOf('}', open + 1) : -1;
                if (close < 0) continue;

                var literal = ParseKrlAggregate(line.Substring(open + 1, close - open - 1));
                if (!Readable(literal))
                {
                    result.AddWarning($"Line {i + 1}: {UnreadableReason}.");
                    continue;
                }

                if (type == "E6POS")
                {
                    position.Apply(literal);
                    var target = new CartesianTarget
                    {
                        Position = position.ToPosition(),
                        Speed = [-1.0f],
                        Posture = position.Posture,
                        ExternalAxisValues = ExternalAxisValuesOf(literal)
                    };
                    result.AddPTPMotion(new PTP(target), "");
                }
                else
                {
                    ApplyJoints(literal, joints);
                    var jointTarget = new JointTarget(joints.ToArray(), -1.0f)
                    {
                        ExternalAxisValues = ExternalAxisValuesOf(literal)
                    };
                    result.AddPTPMotion(new Axis(jointTarget), "");
                }
            }
            catch (Exception ex)
            {
                result.AddWarning($"Line {i + 1}: Failed to parse '{lines[i].Trim()}': {ex.Message}");
            }
        }

        if (result.ItemCount == 0)
            result.AddWarning("No positions were found in the .dat file.");
    }

    /// <summary>
    /// Returns the leading run of letters, digits, '_', '$' and '.', upper-cased. Examples:
    /// "BAS(#VEL_PTP,50)" gives BAS, "$VEL.CP=0.2" gives $VEL.CP, and "lin{X 1}" gives LIN.
    /// </summary>
    private static string KrlKeyword(string code)
    {
        var end = 0;
        while (end < code.Length &&
               (char.IsLetterOrDigit(code[end]) || code[end] == '_' || code[end] == '$' || code[end] == '.'))
            end++;
        return code[..end].ToUpperInvariant();
    }

    /// <summary>
    /// Reads count braced aggregates after the keyword, skipping blanks, and commas before the
    /// second one. It fails when a '{' or its '}' is missing, and takes the first following '}' as
    /// the close. Example: "CIRC {X 1,Y 2}, {X 3,Y 4} CA 90" gives two literals and rest " CA 90".
    /// </summary>
    private static bool TryReadAggregates(string code, int keywordLength, int count,
        out List<Dictionary<string, string>> literals, out string rest)
    {
        literals = new List<Dictionary<string, string>>(count);
        rest = "";
        var pos = keywordLength;
        for (var n = 0; n < count; n++)
        {
            while (pos < code.Length && (code[pos] == ' ' || code[pos] == '\t' || (n > 0 && code[pos] == ',')))
                pos++;

            if (pos >= code.Length || code[pos] != '{') return false;

            var close = code.IndexOf('}', pos + 1);
            if (close < 0) return false;

            literals.Add(ParseKrlAggregate(code.Substring(pos + 1, close - pos - 1)));
            pos = close + 1;
        }

        rest = code[pos..];
        return true;
    }

    /// <summary>
    /// Splits an aggregate body into upper-cased names and trimmed value text, plus the optional
    /// type under TypeKey. Example: "E6POS: X 100, Y 20.5, S 'B110'" gives ":"→E6POS, X→100,
    /// Y→20.5, S→'B110'. A later duplicate name overwrites the earlier one.
    /// </summary>
    private static Dictionary<string, string> ParseKrlAggregate(string content)
    {
        var literal = new Dictionary<string, string>(StringComparer.Ordinal);

        var colon = content.IndexOf(':');
        if (colon >= 0)
        {
            literal[TypeKey] = content[..colon].Trim().ToUpperInvariant();
            content = content[(colon + 1)..];
        }

        foreach (var part in content.Split(','))
        {
            var component = part.Trim();
            var nameEnd = 0;
            while (nameEnd < component.Length &&
                   (char.IsLetterOrDigit(component[nameEnd]) || component[nameEnd] == '_'))
                nameEnd++;

            // A component not starting with a name character, such as an empty one, is skipped.
            if (nameEnd == 0) continue;

            // A component made only of name characters, like X100, has no separate value and goes
            // under UnsplitKey; only the first such one is kept.
            if (nameEnd == component.Length)
                literal.TryAdd(UnsplitKey, component);
            else
                literal[component[..nameEnd].ToUpperInvariant()] = component[nameEnd..].Trim();
        }

        return literal;
    }

    /// <summary>
    /// True when every component besides the type, S and T is a known pose, axis or external axis
    /// name with a number as value. Example: {X 10, Y var} fails, and {X100} fails through
    /// UnsplitKey.
    /// </summary>
    private static bool Readable(Dictionary<string, string> literal)
    {
        foreach (var (key, value) in literal)
        {
            if (key is TypeKey or "S" or "T") continue;
            if (key == UnsplitKey) return false;

            if (Array.IndexOf(PoseNames, key) < 0 && Array.IndexOf(AxisNames, key) < 0 &&
                Array.IndexOf(ExternalAxisNames, key) < 0)
                return false;

            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return false;
        }

        return true;
    }

    /// <summary>
    /// Parses a named component with the invariant culture. It returns false, with value 0, when
    /// the component is absent or not a number.
    /// </summary>
    private static bool TryComponent(Dictionary<string, string> literal, string name, out float value)
    {
        value = 0;
        return literal.TryGetValue(name, out var text) &&
               float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// With a type, only AXIS or E6AXIS count. Without one, any A1 to A6 component does.
    /// </summary>
    private static bool IsAxisAggregate(Dictionary<string, string> literal)
    {
        if (!literal.TryGetValue(TypeKey, out var type))
            return Array.Exists(AxisNames, literal.ContainsKey);
        return type is "AXIS" or "E6AXIS";
    }

    /// <summary>
    /// Only components present in the aggregate overwrite joints; the others keep their earlier
    /// values.
    /// </summary>
    private static void ApplyJoints(Dictionary<string, string> literal, float[] joints)
    {
        for (var i = 0; i < AxisNames.Length; i++)
        {
            if (TryComponent(literal, AxisNames[i], out var value))
                joints[i] = value;
        }
    }

    /// <summary>
    /// Returns an empty array when no E1 to E6 value is present; otherwise returns six slots with
    /// NaN for the missing ones. Example: only E2 5 gives [NaN, 5, NaN, NaN, NaN, NaN].
    /// </summary>
    private static float[] ExternalAxisValuesOf(Dictionary<string, string> literal)
    {
        float[]? values = null;
        for (var i = 0; i < ExternalAxisNames.Length; i++)
        {
            if (!TryComponent(literal, ExternalAxisNames[i], out var value)) continue;

            if (values == null)
            {
                values = new float[ExternalAxisNames.Length];
                Array.Fill(values, float.NaN);
            }

            values[i] = value;
        }

        return values ?? [];
    }

    /// <summary>
    /// Looks only at tokens after the last '}' and returns the first approximation keyword,
    /// upper-cased. Example: "LIN {X 1} c_dis" gives C_DIS; a line without '}' gives "".
    /// </summary>
    private static string ParseApproximation(string line)
    {
        var code = StripKrlComment(line);
        var close = code.LastIndexOf('}');
        if (close < 0) return "";

        foreach (var token in code[(close + 1)..].Split(ClauseDelimiters, StringSplitOptions.RemoveEmptyEntries))
        {
            var upper = token.ToUpperInvariant();
            if (Array.IndexOf(ApproximationKeywords, upper) >= 0) return upper;
        }

        return "";
    }

    /// <summary>
    /// Keeps the low three bits of S as a three-digit binary string. Examples: S 'B110' and S 6
    /// give 110, and S 10 gives 010. An absent or unparsable S returns null.
    /// </summary>
    private static string? PostureOf(Dictionary<string, string> literal)
    {
        if (literal.TryGetValue("S", out var status) && TryParseKrlInteger(status, out var bits))
            return Convert.ToString(bits & 7, 2).PadLeft(3, '0');
        return null;
    }

    /// <summary>
    /// Strips blanks and quotes, then reads B-prefixed binary of up to 31 digits, H-prefixed hex,
    /// or plain decimal. Examples: 'B110' gives 6, 'H1F' gives 31.
    /// </summary>
    private static bool TryParseKrlInteger(string literal, out int value)
    {
        value = 0;
        var text = literal.Trim().Trim('\'');
        if (text.Length == 0) return false;

        if (text[0] is 'B' or 'b')
        {
            var digits = text[1..];
            if (digits.Length == 0 || digits.Length > 31) return false;

            foreach (var digit in digits)
            {
                if (digit != '0' && digit != '1') return false;
                value = value << 1 | (digit - '0');
            }

            return true;
        }

        if (text[0] is 'H' or 'h')
            return int.TryParse(text[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);

        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private struct NCParseState
    {
        public float X, Y, Z;
        public float Angle1, Angle2;
        public float Feed;
        public bool FeedChanged;
        public bool LowAngleChange;
        public float I, J, K, R;
        public bool HasR;
        public float XTar, YTar, ZTar;
        public float Scale;
        public int Plane;
        public float OffsetX;
        public float OffsetY;
        public float OffsetZ;
    }

    /// <summary>
    /// NC motion kinds; both arc kinds go through BuildCircularMotion.
    /// </summary>
    private enum NCMoveType
    {
        Linear,
        ArcCW,
        ArcCCW
    }

    /// <summary>
    /// Rotary axis pairing that decides how A, B and C map to Angle1 and Angle2.
    /// </summary>
    private enum NCAxisMode
    {
        Unknown,
        AB,
        AC
    }

    /// <summary>
    /// Holds either a command or a movement; each factory sets only one of them.
    /// </summary>
    private class NCEvent
    {
        public ICommand? Command;
        public NCMovement? Movement;

        public static NCEvent AsCommand(ICommand cmd)
        {
            return new NCEvent { Command = cmd };
        }

        public static NCEvent AsMovement(NCMovement mov)
        {
            return new NCEvent { Movement = mov };
        }
    }

    /// <summary>
    /// Linear moves use X, Y and Z as the target; arcs use them as the start and XTar to ZTar as
    /// the end. Speed is meaningful only when HasSpeed is set.
    /// </summary>
    private class NCMovement
    {
        public NCMoveType Type;
        public float X, Y, Z;
        public float Angle1, Angle2;
        public float I, J, K;
        public float R;
        public bool HasR;
        public int Plane;
        public bool? CentreAbsolute; /* null = the file does not say (in absence of G90.1/G91.1) */
        public float OffsetX;
        public float OffsetY;
        public float OffsetZ;
        public float XTar, YTar, ZTar;
        public float Speed;
        public bool HasSpeed;
        public bool LowAngleChange;
    }

    /// <summary>
    /// Holds either a command or a movement; each factory sets only one of them.
    /// </summary>
    private class PrintEvent
    {
        public ICommand? Command;
        public PrintMovement? Movement;

        public static PrintEvent AsCommand(ICommand cmd)
        {
            return new PrintEvent { Command = cmd };
        }

        public static PrintEvent AsMovement(PrintMovement mov)
        {
            return new PrintEvent { Movement = mov };
        }
    }

    /// <summary>
    /// E is the running extruder total, G92 resets included. A FeedRate of -1 means no new feed for
    /// this movement.
    /// </summary>
    private class PrintMovement
    {
        public float X, Y, Z;
        public float E;
        public bool IsExtruding;
        public float FeedRate;
    }

    /// <summary>
    /// Raw move kinds read from the XML elements.
    /// </summary>
    private enum FusionMoveType
    {
        LIN,
        ArcCW, /* Clockwise */
        ArcCCW /* Counter Clockwise */
    }

    /// <summary>
    /// Linear moves use X, Y and Z as the target; arcs use them as the start and XTar to ZTar as
    /// the end.
    /// </summary>
    private class FusionMovement
    {
        public FusionMoveType Type;
        public float X, Y, Z;
        public float A, B, C; /* tool normal */
        public float I, J, K; /* arc centre */
        public float XTar, YTar, ZTar; /* arc end */
        public float FeedRate;
        public bool HasFeedRate;
        public bool LowAngChange;
    }

    /// <summary>
    /// Accumulates Cartesian components across aggregates, so each target combines the newest value
    /// of every component.
    /// </summary>
    private class CartesianBuffer
    {
        public float X, Y, Z;
        public float A, B, C;
        public string? Status;

        /// <summary>
        /// The latest S posture, or DefaultPosture before any was read.
        /// </summary>
        public string Posture => Status ?? DefaultPosture;

        /// <summary>
        /// Only components present and numeric are taken; the others keep their values.
        /// </summary>
        public void Apply(Dictionary<string, string> literal)
        {
            var posture = PostureOf(literal);
            if (posture != null) Status = posture;

            if (TryComponent(literal, "X", out var x)) X = x;
            if (TryComponent(literal, "Y", out var y)) Y = y;
            if (TryComponent(literal, "Z", out var z)) Z = z;
            if (TryComponent(literal, "A", out var a)) A = a;
            if (TryComponent(literal, "B", out var b)) B = b;
            if (TryComponent(literal, "C", out var c)) C = c;
        }

        /// <summary>
        /// All fields are value types or a string, so the memberwise copy is independent of the
        /// original.
        /// </summary>
        public CartesianBuffer Clone()
        {
            return (CartesianBuffer)MemberwiseClone();
        }

        /// <summary>
        /// Builds a position from the buffered coordinates and angles as they stand.
        /// </summary>
        public CartesianPosition ToPosition()
        {
            return new CartesianPosition(X, Y, Z, A, B, C);
        }
    }
}
