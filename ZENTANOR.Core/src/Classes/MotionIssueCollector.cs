/*
 * Counts issue regions in simulation results for each motion and for the groups that contain it.
 * Add first indexes the task's CP, PTP and spline motion groups, recursing into nested tasks, so
 * that each motion ID maps to the IDs of the groups wrapping it. It then walks the result units in
 * order and, for each ID, counts a region whenever an issue kind switches on. Summaries, indexes
 * and ResultsAdded persist across calls, so one collector can take results for several branches.
 * MotionIssueFormat turns a summary into a one-line warning.
 */
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using System.Collections.Generic;
using ZENTANOR.Core.Static;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Core.Classes;

/// <summary>Per-motion-element issue totals: the number of contiguous collision, out-of-reach, external-axis
/// out-of-reach and singularity regions, and the branches they occurred on.</summary>
public class MotionIssueSummary
{
    /// <summary>
    /// True when the ID was indexed as a group ID rather than only seen as a motion.
    /// </summary>
    public bool IsGroup;
    public int CollisionRegions;
    public int OutOfReachRegions;
    public int ExternalAxisOutOfReachRegions;
    public int SingularityRegions;
    public int TotalRegions => CollisionRegions + OutOfReachRegions + ExternalAxisOutOfReachRegions + SingularityRegions;
    public string ID = string.Empty;
    public CommandType MotionType = CommandType.Unknown;
    /// <summary>
    /// Being a sorted set, Branches keeps each branch index once and enumerates them in ascending
    /// order.
    /// </summary>
    public SortedSet<int> Branches = [];
}

/// <summary>
/// Extracts collision / out-of-reach / singularity regions from simulation results into a per-element summary,
/// crediting each region to the motion itself and to every group that wraps it.
/// </summary>
public sealed class MotionIssueCollector
{
    /// <summary>
    /// The kind constants index the bool[KindCount] flag arrays that Scan keeps for each target,
    /// and the switch in Accumulate maps them to summary counters.
    /// </summary>
    private const int KindCollision = 0;
    private const int KindOutOfReach = 1;
    private const int KindExternalOutOfReach = 2;
    private const int KindSingularity = 3;
    private const int KindCount = 4;

    private readonly Dictionary<string, MotionIssueSummary> summaries = new(StringComparer.Ordinal);

    // motion/chunk ID -> IDs of the groups wrapping it.
    private readonly Dictionary<string, List<string>> groupsByMotionId = new(StringComparer.Ordinal);

    // every group in the task, so a group's summary can report its own motion type.
    private readonly HashSet<string> knownGroupIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CommandType> groupTypes = new(StringComparer.Ordinal);

    /// <summary>
    /// Counts only calls that pass a non-null result; indexing a task alone does not raise it.
    /// </summary>
    public int ResultsAdded { get; private set; }

    public IReadOnlyDictionary<string, MotionIssueSummary> Summaries => summaries;

    public bool HasIssues => summaries.Count > 0;

    /// <summary>Adds the per-block issue data of a simulation result.</summary>
    public void Add(Task task, SimulationResult result, int branchIndex = 0)
    {
        // Groups are indexed even when result is null, and the indexes are never cleared, so a
        // repeated task only adds entries.
        if (task != null)
        {
            IndexGroups(task);
        }

        if (result == null)
        {
            return;
        }

        ResultsAdded++;
        Scan(result.SimulationResultData, branchIndex);
    }

    private void IndexGroups(Task task)
    {
        foreach (var command in task.Commands)
        {
            // Other command types contribute no groups, and a nested Task is searched recursively.
            if (command is CPMotionGroup cpGroup)
            {
                IndexGroup(cpGroup.Data, cpGroup.Type, cpGroup.CPMotions);
            }
            else if (command is PTPMotionGroup ptpGroup)
            {
                IndexGroup(ptpGroup.Data, ptpGroup.Type, ptpGroup.PTPMotions);
            }
            else if (command is SplineMotionGroup splineGroup)
            {
                IndexGroup(splineGroup.Data, splineGroup.Type, splineGroup.SplineMotions);
            }
            else if (command is Task subTask)
            {
                IndexGroups(subTask);
            }
        }
    }

    private void IndexGroup(MetaData? groupData, CommandType groupType, IEnumerable<IMotion> motions)
    {
        // A group without an ID is not indexed, so its motions get no group credit.
        var groupId = groupData?.ID ?? string.Empty;
        if (groupId.Length == 0)
        {
            return;
        }

        knownGroupIds.Add(groupId);
        groupTypes[groupId] = groupType;

        foreach (var motion in motions)
        {
            var motionId = motion?.Data?.ID ?? string.Empty;
            // A motion that shares its group's ID is skipped, so a group never wraps itself.
            if (motionId.Length == 0 || motionId == groupId)
            {
                continue;
            }

            if (!groupsByMotionId.TryGetValue(motionId, out var wrapping))
            {
                wrapping = new List<string>(1);
                groupsByMotionId[motionId] = wrapping;
            }

            // The same task is indexed again on every Add, and this Contains check stops a group
            // from being listed twice.
            if (!wrapping.Contains(groupId))
            {
                wrapping.Add(groupId);
            }
        }
    }

    /// <summary>
    /// Adds the per-block issue data of one result spine. A region starts on the first unit that reports an issue
    /// kind after a unit that did not, and is credited to the unit's motion and to every group wrapping it.
    /// </summary>
    private void Scan(List<SimulationResultUnit> units, int branchIndex)
    {
        if (units == null || units.Count == 0)
        {
            return;
        }

        // For each motion or group ID, state records which issue kinds were active on the last
        // unit that touched it. chain and previousChain are swapped rather than reallocated.
        var state = new Dictionary<string, bool[]>(StringComparer.Ordinal);
        var chain = new List<string>(4);
        var previousChain = new List<string>(4);
        string? previousMotionId = null;

        for (var u = 0; u < units.Count; u++)
        {
            var unit = units[u];
            var motionId = unit.ID ?? string.Empty;

            // The chain of targets is rebuilt only when the unit ID changes, so consecutive units
            // of one motion reuse it.
            if (!string.Equals(motionId, previousMotionId, StringComparison.Ordinal))
            {
                // State left for groups the new unit is not inside must not resume on a later re-entry.
                chain.Clear();
                if (motionId.Length > 0)
                {
                    chain.Add(motionId);
                    if (groupsByMotionId.TryGetValue(motionId, out var wrapping))
                    {
                        for (var g = 0; g < wrapping.Count; g++)
                        {
                            if (!chain.Contains(wrapping[g]))
                            {
                                chain.Add(wrapping[g]);
                            }
                        }
                    }
                }

                // Targets shared by both chains keep their flags. Example: motions A and B sit in
                // group G, and a collision spans A's last unit and B's first. A's state is dropped
                // and B opens a new region, but G's collision flag stays set. G counts one region,
                // and A and B count one each.
                for (var p = 0; p < previousChain.Count; p++)
                {
                    if (!chain.Contains(previousChain[p]))
                    {
                        state.Remove(previousChain[p]);
                    }
                }

                (chain, previousChain) = (previousChain, chain);
                previousMotionId = motionId;
            }

            // After the swap, previousChain is the current unit's chain. It is empty when the unit
            // has no ID, so such units are ignored.
            if (previousChain.Count == 0)
            {
                continue;
            }

            var collision = Utility.BooleanSum(unit.IsColliding);
            var reach = Utility.BooleanSum(unit.IsOutOfReach);
            var externalReach = Utility.BooleanSum(unit.ExternalAxisOutOfReach);
            var singularity = Utility.BooleanSum(unit.IsSingularity);

            // A unit with no issue clears every flag of its targets, so the next issue on any of
            // them opens a new region.
            if (!collision && !reach && !externalReach && !singularity)
            {
                for (var g = 0; g < previousChain.Count; g++)
                {
                    if (state.TryGetValue(previousChain[g], out var flags))
                    {
                        Array.Clear(flags, 0, KindCount);
                    }
                }

                continue;
            }

            for (var g = 0; g < previousChain.Count; g++)
            {
                var target = previousChain[g];
                if (!state.TryGetValue(target, out var flags))
                {
                    flags = new bool[KindCount];
                    state[target] = flags;
                }

                Accumulate(target, unit, branchIndex, flags, KindCollision, collision);
                Accumulate(target, unit, branchIndex, flags, KindOutOfReach, reach);
                Accumulate(target, unit, branchIndex, flags, KindExternalOutOfReach, externalReach);
                Accumulate(target, unit, branchIndex, flags, KindSingularity, singularity);
            }
        }
    }

    private void Accumulate(string target, SimulationResultUnit unit, int branchIndex, bool[] activeFlags, int kind, bool isActive)
    {
        // A region is counted only on a false-to-true change. Example: collisions on units 3–5 and
        // 8 of one motion give 2 regions, because unit 6 set the flag back to false.
        if (isActive && !activeFlags[kind])
        {
            var summary = GetSummary(target, unit);
            switch (kind)
            {
                case KindCollision:
                    summary.CollisionRegions++;
                    break;
                case KindOutOfReach:
                    summary.OutOfReachRegions++;
                    break;
                case KindExternalOutOfReach:
                    summary.ExternalAxisOutOfReachRegions++;
                    break;
                case KindSingularity:
                    summary.SingularityRegions++;
                    break;
            }

            // A branch is recorded only when a region opens for this target.
            summary.Branches.Add(branchIndex);
        }

        activeFlags[kind] = isActive;
    }

    private MotionIssueSummary GetSummary(string target, SimulationResultUnit unit)
    {
        if (!summaries.TryGetValue(target, out var summary))
        {
            // A known group reports its own command type. Any other target takes the motion type
            // of the unit that first opened a region for it.
            var isGroup = knownGroupIds.Contains(target);
            summary = new MotionIssueSummary
            {
                ID = target,
                IsGroup = isGroup,
                MotionType = isGroup && groupTypes.TryGetValue(target, out var groupType) ? groupType : unit.MotionType
            };
            summaries[target] = summary;
        }

        return summary;
    }
}

/// <summary>
/// Display formatting for a <see cref="MotionIssueSummary"/>. Kinds with a count of zero are skipped; a count
/// above one is shown as a multiplier.
/// </summary>
public static class MotionIssueFormat
{
    public const string StaleSuffix = " · server offline";

    /// <summary>
    /// Example: Collision 2, Singularity 1, Branches {0, 2} and totalBranches 3 give "⚠ Collision
    /// ×2 · Singularity · 2/3 branches". With Branches {1} the tail is " · branch 2", since branch
    /// indices are shown one-based.
    /// </summary>
    public static string Describe(MotionIssueSummary summary, int totalBranches)
    {
        var text = new System.Text.StringBuilder(48);
        text.Append('⚠');
        AppendKind(text, "Collision", summary.CollisionRegions);
        AppendKind(text, "Reach", summary.OutOfReachRegions);
        AppendKind(text, "Ext reach", summary.ExternalAxisOutOfReachRegions);
        AppendKind(text, "Singularity", summary.SingularityRegions);

        // Branch information appears only when more than one branch was simulated and the summary
        // recorded at least one branch.
        if (totalBranches > 1 && summary.Branches.Count > 0)
        {
            text.Append(" · ");
            if (summary.Branches.Count == 1)
            {
                foreach (var branch in summary.Branches)
                {
                    text.Append("branch ").Append(branch + 1);
                }
            }
            else
            {
                text.Append(summary.Branches.Count).Append('/').Append(totalBranches).Append(" branches");
            }
        }

        return text.ToString();
    }

    private static void AppendKind(System.Text.StringBuilder text, string label, int regions)
    {
        if (regions <= 0)
        {
            return;
        }

        // A length of 1 means only the warning sign is present. The first label therefore gets a
        // plain space, and later labels get a dot separator.
        text.Append(text.Length > 1 ? " · " : " ").Append(label);
        if (regions > 1)
        {
            text.Append(" ×").Append(regions);
        }
    }
}
