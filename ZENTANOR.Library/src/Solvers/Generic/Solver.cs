/*
 * Turns a robot task into timed, interpolated and checked samples, and reads a robot state back
 * out of those samples. SimulateTask flattens IF and WHILE bodies into one command stream. It
 * solves joint groups in parallel, and solves Cartesian groups either target by target
 * independently or in order from each target's neighbour. It then walks all groups in order and
 * gives each target a time from trapezoidal axis and Cartesian speed profiles under the blend
 * rule, after which the targets are interpolated into samples whose times are chained, checked for
 * collision and reach, and wrapped into containers together with holds. When a target ends a whole
 * turn away from its own interpolation, its joints are turned and the task is simulated again,
 * reusing the samples of moves whose timing did not change; afterwards each other way through IF
 * and WHILE is simulated on its own and appended as flow checks.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Static;
using ZENTANOR.Library.Solvers.Collision;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Task = ZENTANOR.Core.Commands.Task;
using Action = ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Library.Solvers.Generic
{
    using Utility = ZENTANOR.Core.Static.Utility;

    public partial class Solver : IKinematicSolver
    {
        /// <summary>
        /// Written only through SetProgress with Volatile.Write and read through Volatile.Read, so
        /// a caller polling SimulationProgress from another thread sees the latest stage of a
        /// running simulation.
        /// </summary>
        private double _simulationProgress;
        /// <summary>
        /// True only while the public SimulateTask runs CheckFlow; the nested SimulateTask calls
        /// made by the flow checks then leave the reported progress at its last value instead of
        /// restarting it at 0.
        /// </summary>
        private bool _checkingFlow;

        /// <summary>How often a simulation is run again to put targets that turned a whole turn onto their path.</summary>
        private const int MaxPathTurnRepeats = 2;

        /// <summary>How close to a whole number of turns two joint values must be to count as the same winding.</summary>
        private const float WindingToleranceDeg = 1f;

        /// <summary>
        /// State handed from one run of SimulateTask to the next when targets are put onto their
        /// path: what the earlier run computed, and which targets were turned.
        /// </summary>
        private sealed class PathTurnRepeat
        {
            /// <summary>
            /// Per group: the start, end and average speed factors of each target, three per target
            /// (target j at 3j, 3j+1, 3j+2); the target times before chaining; and the joints of
            /// every joint-group target but only of the last Cartesian target. Set to null when a
            /// kept sample had to be turned, so that the next run keeps nothing.
            /// </summary>
            public Dictionary<IMotionGroup, (float[] Factors, float[] Time, float[][] Joints)> Earlier;
            /// <summary>
            /// Per group, one flag per target whose joints were turned a whole turn onto the end of
            /// its interpolation; the timing pass skips MatchAxisValues for a flagged target so
            /// that the turn is not taken back. Keys compare by reference, as the same group
            /// objects are simulated again.
            /// </summary>
            public readonly Dictionary<IMotionGroup, bool[]> OnPath = new(ReferenceEqualityComparer.Instance);
        }

        // The preamble of the last lookup is kept per thread, with the poses it was computed for.
        [ThreadStatic]
        private static (Solver Owner, Matrix4x4 BaseFrame, Matrix4x4 Tcp, (Matrix4x4 R0, Matrix4x4 Rg, Matrix4x4 Ri, Matrix4x4 ToWorldR) Table) _ikPreambleLastHit;

        /// <summary>
        /// The second level of the preamble lookup, keyed by the exact base frame and tool matrices
        /// and shared by the threads that solve in parallel; when threads race on a new key it may
        /// be computed more than once, each time to the same value.
        /// </summary>
        private readonly ConcurrentDictionary<(Matrix4x4 BaseFrame, Matrix4x4 Tcp), (Matrix4x4 R0, Matrix4x4 Rg, Matrix4x4 Ri, Matrix4x4 ToWorldR)> _ikPreambleCache = new();

        /// <summary>The shortest duration a move with an explicit time is given.</summary>
        private const float MinExplicitDuration = 0.001f;

        /// <summary>How far, in degrees, the joints may jump between two samples before a sample counts as having left its neighbour.</summary>
        private const float WristJumpDeg = 30f;

        /// <summary>
        /// The most samples a single move may be interpolated into (see <see cref="SegmentDivisions"/>); a move asking
        /// for more is rejected instead of exhausting memory.
        /// </summary>
        public const int SegmentSampleCap = 1_000_000;

        /// <summary>
        /// Keyed by the result list itself, so a filtered list lives exactly as long as the list it
        /// was built from, and no entry keeps a discarded result alive.
        /// </summary>
        private static readonly ConditionalWeakTable<List<SimulationDataContainer>, MotionContainerCache> _motionContainerCache = new();

        /// <summary>
        /// The motion containers filtered from one result list, together with the size that list
        /// had when they were filtered.
        /// </summary>
        private sealed class MotionContainerCache
        {
            /// <summary>
            /// A source list whose count has changed since is filtered again instead of answered
            /// from here.
            /// </summary>
            public int SourceCount;
            public List<SimulationDataContainer> Containers;
        }

        /// <summary>
        /// The solution for a target near a neighbouring solution; <paramref name="step"/> tells whether it is a sample
        /// drawn between points that were solved already. The default asks the plain inverse kinematics.
        /// </summary>
        protected virtual SimulationData InverseKinematicsNear(CartesianTarget target, Robot robot, IMotionGroup motionGroup, IMotion motion, SimulationData neighbour, bool step)
            => InverseKinematics(target, robot, motionGroup, motion);

        /// <summary>
        /// The posture whose wrist runs the other way, or <c>null</c> where the controller has none.
        /// </summary>
        protected internal virtual string WristFlipped(string posture) => null;

        /// <summary>
        /// Whether the wrist follows its neighbour on the path when it crosses zero, so that Cartesian targets are solved in sequence.
        /// </summary>
        protected internal virtual bool WristCrossesZero => false;

        /// <summary>
        /// Whether a solved target depends on the solution it comes from, so that it is solved again from its neighbour.
        /// </summary>
        protected internal virtual bool TargetDependsOnNeighbour(SimulationData solved) => false;

        /// <summary>
        /// The posture with its first digit changed. An empty posture counts as "010"; anything that is not three digits
        /// starting with 0 or 1 has no flipped posture.
        /// </summary>
        protected static string FirstDigitWristFlipped(string posture)
        {
            // A null, empty or whitespace posture is taken as "010", so it gives "110"; "011"
            // gives "111" and "101" gives "001", while "2", "210" or "0101" give null.
            string source = string.IsNullOrWhiteSpace(posture) ? "010" : posture;
            if (source.Length != 3 || (source[0] != '0' && source[0] != '1'))
            {
                return null;
            }

            // Only the first character toggles between '0' and '1'; the other two characters are
            // kept as they are through the range source[1..].
            char flipped = source[0] == '0' ? '1' : '0';
            return flipped + source[1..];
        }

        /// <summary>
        /// The fraction (in [0, 1]) of the current <see cref="SimulateTask(Task, IKinematicSolverSettings)"/> run that has
        /// been completed.
        /// </summary>
        public double SimulationProgress => Volatile.Read(ref _simulationProgress);

        /// <summary>
        /// Every stage of SimulateTask reports through here, including the repeated path-turn runs,
        /// which start again at 0 because they re-enter the private SimulateTask.
        /// </summary>
        private void SetProgress(double value)
        {
            // A flow safety check simulates the same program again: its progress must not appear to march backwards
            if (!_checkingFlow) Volatile.Write(ref _simulationProgress, value);
        }

        /// <summary>
        /// Called at the start of a simulation run, before any motion group is solved.
        /// </summary>
        protected virtual void BeginSimulation(IKinematicSolverSettings settings)
        {
        }

        /// <summary>
        /// Generate the simulation data for a task
        /// </summary>
        /// <param name="task"></param>
        /// <param name="settings"></param>
        /// <returns></returns>
        public async Task<List<SimulationDataContainer>> SimulateTask(Task task, IKinematicSolverSettings settings)
        {
            // The main simulation, with no repeat state and a repeat count of 0, so the path-turn
            // check may run the task again up to MaxPathTurnRepeats times inside this call. A null
            // result, from a missing robot, missing properties or an unsolved first joint target,
            // skips the flow checks.
            var output = await SimulateTask(task, settings, null, 0);

            // The sides of IF and WHILE are checked on their own and their results appended
            if (output != null && HasFlow(task.Commands))
            {
                // Set before any side run so that their SetProgress calls are ignored; the finally
                // clears it even when CheckFlow throws, so a later simulation reports progress
                // again.
                _checkingFlow = true;
                try
                {
                    var checks = new List<SimulationDataContainer>();
                    // Starts with no group the robot was left at and nothing after the top-level
                    // list; every check found is collected in checks.
                    await CheckFlow(task.Commands, null, null, settings, checks);

                    // The flow checks come after all containers of the main run, so the program's
                    // own containers keep their order at the front and readers that skip flow
                    // checks still find them first.
                    output.AddRange(checks);
                }
                finally
                {
                    _checkingFlow = false;
                }
            }

            return output;
        }

        /// <summary>
        /// Simulates a task. On a repeated run, <paramref name="repeatRun"/> holds the targets put onto their path and the
        /// factors and times of the earlier run, so that moves which did not change keep what was computed for them.
        /// </summary>
        private async Task<List<SimulationDataContainer>> SimulateTask(Task task, IKinematicSolverSettings settings, PathTurnRepeat repeatRun, int repeat)
        {
            // Used to report progress from 0 to 1 while the program is simulated
            SetProgress(0);

            // A missing robot is logged and answered with null rather than thrown.
            if (settings.Robot == null)
            {
                Logging.WriteLine(@"Null reference found. Make sure that you are awaiting all async calls.");
                return null;
            }

            var robot = settings.Robot;
            var props = robot.Properties;
            if (props == null)
            {
                return null;
            }

            robot.Properties = props;

            // Called on every run, including repeated path-turn runs and the side runs of the flow
            // checks, before any group is solved.
            BeginSimulation(settings);

            // The initial base's frame, handed to InterpolateCartesian for every Cartesian group
            // of this run.
            var baseFrame = new CoordinateSystem(props.InitialBase.BaseFrame.Matrix);
            var ptpGroups = new List<ICommand>();
            var cpGroups = new List<ICommand>();

            // Seperate motions into differently handled task lists

            var simulatedCommands = new List<ICommand>();

            // Each flow command is replaced by the commands it holds (the IF branch only, a WHILE
            // body once, nested flow expanded the same way); every other command is kept in its
            // order. The other ways through IF and WHILE are left to CheckFlow.
            for (int c = 0; c < task.Commands.Count; c++)
            {
                var command = task.Commands[c];
                if (command.Category == CommandCategory.Flow)
                {
                    AddFlowResult((IFlow)command, ref simulatedCommands);
                }
                else
                {
                    simulatedCommands.Add(command);
                }
            }

            // Groups without motions get an empty solution and leave the stream, so every group
            // that stays has at least one motion and the steps below may read its first and last
            // target.
            simulatedCommands.RemoveAll(command =>
            {
                if (command is PTPMotionGroup ptpMotionGroup)
                {
                    if (ptpMotionGroup.PTPMotions == null || ptpMotionGroup.PTPMotions.Length == 0)
                    {
                        ptpMotionGroup.SimulationData = Array.Empty<SimulationData>();
                        return true;
                    }
                }

                if (command is CPMotionGroup cpMotionGroup)
                {
                    if (cpMotionGroup.CPMotions == null || cpMotionGroup.CPMotions.Length == 0)
                    {
                        cpMotionGroup.SimulationData = Array.Empty<SimulationData>();
                        return true;
                    }
                }

                return false;
            });

            // Joint groups are collected apart so that they can be solved in parallel below.
            for (int i = 0; i < simulatedCommands.Count; i++)
            {
                if (simulatedCommands[i].Type == CommandType.PTPGroup)
                {
                    ptpGroups.Add(simulatedCommands[i]);
                }
            }

            SetProgress(0.05);

            // PTP groups are independent so they can be parallelised without risk
            if (repeatRun == null) Parallel.For(0, ptpGroups.Count, i =>
            {
                // Solved only on the first run: a repeated run reuses the same SimulationData
                // objects, whose joints may have been turned onto their path. Each worker writes
                // only its own group's array; a motion that is neither Axis nor PTP leaves a null
                // entry.
                var mGroup = (PTPMotionGroup)ptpGroups[i];
                mGroup.SimulationData = new SimulationData[mGroup.PTPMotions.Length];

                for (int b = 0; b < mGroup.PTPMotions.Length; b++)
                {
                    if (mGroup.PTPMotions[b].Type == CommandType.Axis)
                    {
                        // A joint target is solved forward and a Cartesian PTP target by inverse
                        // kinematics, both through the kinematics solver held by the robot's
                        // properties rather than this instance.
                        mGroup.SimulationData[b] = props.KinematicsSolver.ForwardKinematics(((Axis)mGroup.PTPMotions[b]).Target, robot, mGroup, mGroup.PTPMotions[b]);
                    }
                    else if (mGroup.PTPMotions[b].Type == CommandType.PTP)
                    {
                        mGroup.SimulationData[b] = props.KinematicsSolver.InverseKinematics(((PTP)mGroup.PTPMotions[b]).Target, robot, mGroup, mGroup.PTPMotions[b]);
                    }
                }
            });

            SetProgress(0.15);

            // CP motion groups do likely have dependancies on other ones.
            // To ensure a as correct as possible solution the sequential order must be kept
            var postureCandidate = settings.StatusTurn;
            // The end of the joint group just before a Cartesian group, used as that group's
            // neighbour. It is cleared at every Cartesian group, so a Cartesian group that follows
            // another one starts with none.
            SimulationData lastSolution = null;
            // The end of the preceding joint group when its wrist sits at zero; only the first
            // Cartesian group after it looks at it.
            SimulationData onWristZero = null;
            // The joint-group end that each Cartesian group is entered from, read by the
            // neighbour-dependent solving below.
            var cpGroupStart = new Dictionary<CPMotionGroup, SimulationData>();
            for (int i = 0; i < simulatedCommands.Count; i++)
            {
                if (simulatedCommands[i].Type == CommandType.PTPGroup)
                {
                    var mGroup = (PTPMotionGroup)simulatedCommands[i];
                    // An unsolved first target of any joint group ends the whole simulation with
                    // null.
                    if (mGroup.SimulationData[0] == null)
                    {
                        return null;
                    }

                    if (mGroup.PTPMotions.Length != 0)
                    {
                        var end = mGroup.SimulationData.Last();

                        // The posture of the last joint target carries over to the Cartesian
                        // groups that follow, until the next joint group; settings.StatusTurn
                        // serves only until the first joint group.
                        postureCandidate = end.CartesianData.Posture;

                        // A solution out of reach is never used as a neighbour.
                        onWristZero = WristAtZero(end, props) ? end : null;
                        lastSolution = OutOfReach(end) ? null : end;
                    }
                }
                else if (simulatedCommands[i].Type == CommandType.CPGroup)
                {
                    var mGroup = (CPMotionGroup)simulatedCommands[i];

                    // A move that starts with the wrist at zero may continue on the flipped wrist
                    if (onWristZero != null)
                    {
                        // ContinuousWristPosture returns null to keep the posture, so only a
                        // flipped posture replaces the candidate, and the replacement then also
                        // holds for later Cartesian groups.
                        var continued = ContinuousWristPosture(postureCandidate, onWristZero, mGroup, robot);
                        if (continued != null) postureCandidate = continued;
                    }
                    // Cleared so that only the first Cartesian group after the joint group may
                    // switch the wrist.
                    onWristZero = null;

                    if (lastSolution != null)
                    {
                        cpGroupStart[mGroup] = lastSolution;
                    }

                    lastSolution = null;

                    // Stored on the group: every target of the group is solved with this posture
                    // unless the wrist-following path below changes it target by target.
                    mGroup.CalculatedPosture = postureCandidate;

                    cpGroups.Add(mGroup);
                }
                else if (simulatedCommands[i].Category == CommandCategory.Flow)
                {
                    onWristZero = null;
                    lastSolution = null;
                }
            }

            // Three cases: a first run whose wrist does not follow its neighbour solves every
            // Cartesian target independently; a first run whose wrist follows solves each group
            // target by target; a repeated run solves nothing and keeps the joints of the earlier
            // run, some of which were put onto their path.
            if (repeatRun == null && !WristCrossesZero)
            {
                // Individual targets are independent here.
                var slots = new List<(CPMotionGroup Group, int Slot, IMotion Motion, CartesianTarget Target, int Length, int Index)>();
                // Every target gets a slot numbered within its group: a LIN gives one slot with
                // block length 0, an arc one slot per target with its position in the arc, and
                // other motion types give none. The list is built group by group, so each group's
                // slots are contiguous.
                for (int g = 0; g < cpGroups.Count; g++)
                {
                    var mGroup = (CPMotionGroup)cpGroups[g];
                    int slot = 0;
                    foreach (IMotion t in mGroup.CPMotions)
                    {
                        if (t.Type == CommandType.LIN)
                        {
                            slots.Add((mGroup, slot++, t, ((LIN)t).Target, 0, 0));
                        }
                        else if (t.Type == CommandType.Circular)
                        {
                            var circle = (Circular)t;
                            for (int k = 0; k < circle.Targets.Length; k++)
                            {
                                slots.Add((mGroup, slot++, t, circle.Targets[k], circle.Targets.Length, k));
                            }
                        }
                    }
                    // Sized to the slot count so that the parallel workers can write by slot
                    // index.
                    mGroup.SimulationData = new SimulationData[slot];
                }

                // Each worker writes a distinct slot, so no locking is needed; the group's posture
                // is written onto the target before it is solved.
                Parallel.For(0, slots.Count, w =>
                {
                    var (mGroup, slot, motion, target, length, position) = slots[w];
                    target.Posture = mGroup.CalculatedPosture;
                    var cpCoordinates = InverseKinematics(target, robot, mGroup, motion);

                    // Only arc slots carry block information, which the timing pass and
                    // InterpolateCartesian use to tell the straight first block from later arc
                    // blocks.
                    if (length > 0)
                    {
                        cpCoordinates.BlockLength = length;
                        cpCoordinates.BlockIndex = position;
                    }

                    mGroup.SimulationData[slot] = cpCoordinates;
                });

                // Targets that depend on their neighbour are solved again from it.
                // Each group's entries are written by its own worker, so the retries run in parallel as well.
                var groupStarts = new List<int>();
                // The first slot index of each group. Example: slots of groups A, A, B, C, C give
                // starts [0, 2, 3], and group B runs from slot index 2 up to 3.
                for (int w = 0; w < slots.Count; w++)
                {
                    if (w == 0 || slots[w].Group != slots[w - 1].Group)
                    {
                        groupStarts.Add(w);
                    }
                }

                // Within a group the retries run in order, so a target retried from slot - 1 sees
                // that slot's retried solution.
                Parallel.For(0, groupStarts.Count, g =>
                {
                    int t = groupStarts[g];
                    int until = g + 1 < groupStarts.Count ? groupStarts[g + 1] : slots.Count;
                    for (int w = t; w < until; w++)
                    {
                        var (mGroup, slot, motion, target, length, position) = slots[w];
                        var solutions = mGroup.SimulationData;
                        // The base solver never asks for a retry; only solvers that override
                        // TargetDependsOnNeighbour do.
                        if (!TargetDependsOnNeighbour(solutions[slot]))
                        {
                            continue;
                        }

                        // The neighbour is the previous target of the group, or where the group is entered from
                        SimulationData neighbour = slot > 0 ? solutions[slot - 1] : cpGroupStart.TryGetValue(mGroup, out var fromLast) ? fromLast : null;
                        // A first target whose group is entered from a Cartesian group, from flow
                        // or from nothing has no neighbour and keeps its independent solution.
                        if (neighbour != null)
                        {
                            // false: a programmed target, for which InverseKinematicsCp judges a
                            // jump by the wrist axes rather than by the summed joint distance.
                            var cpCoordinates = InverseKinematicsCp(target, robot, mGroup, motion, neighbour, false);
                            if (length > 0)
                            {
                                cpCoordinates.BlockLength = length;
                                cpCoordinates.BlockIndex = position;
                            }

                            solutions[slot] = cpCoordinates;
                        }
                    }
                });
            }
            else if (repeatRun == null)
            {
                // Here the wrist follows its neighbour: each group is solved target by target in
                // order, while different groups still run in parallel; a group's first target
                // takes the joint-group end it is entered from as its neighbour.
                Parallel.For(0, cpGroups.Count, i =>
                {
                    var mGroup = (CPMotionGroup)cpGroups[i];
                    var simulationDataList = new List<SimulationData>();

                    // The wrist follows its neighbour on the path, so the posture is read from the last solution
                    SimulationData Neighbour() => simulationDataList.Count > 0
                        ? simulationDataList[^1]
                        : cpGroupStart.TryGetValue(mGroup, out var kept) ? kept : null;
                    // In this branch WristCrossesZero is always true, so every target after the
                    // first takes the posture of the solution before it, which may have been
                    // flipped; the first target takes the group's posture.
                    string Posture() => WristCrossesZero && simulationDataList.Count > 0 && simulationDataList[^1].CartesianData?.Posture is { } chosen
                        ? chosen
                        : mGroup.CalculatedPosture;

                    for (int j = 0; j < mGroup.CPMotions.Length; j++)
                    {
                        if (mGroup.CPMotions[j].Type == CommandType.LIN)
                        {
                            ((LIN)mGroup.CPMotions[j]).Target.Posture = Posture();
                            // The order matters here: Neighbour() is the last entry of the list,
                            // which exists only once the previous target has been solved.
                            simulationDataList.Add(InverseKinematicsCp(((LIN)mGroup.CPMotions[j]).Target, robot, mGroup, mGroup.CPMotions[j], Neighbour(), false));
                        }
                        else if (mGroup.CPMotions[j].Type == CommandType.Circular)
                        {
                            var cmMotion = (Circular)mGroup.CPMotions[j];
                            for (int t = 0; t < cmMotion.Targets.Length; t++)
                            {
                                cmMotion.Targets[t].Posture = Posture();
                                var cpCoordinates =
                                    InverseKinematicsCp(cmMotion.Targets[t], robot, mGroup, mGroup.CPMotions[j], Neighbour(), false);
                                // Each arc target records how many targets its arc has and where
                                // it sits among them.
                                cpCoordinates.BlockLength = cmMotion.Targets.Length;
                                cpCoordinates.BlockIndex = t;
                                simulationDataList.Add(cpCoordinates);
                            }
                        }
                    }

                    mGroup.SimulationData = simulationDataList.ToArray();
                }
                );
            }

            SetProgress(0.25);

            // Despite its name, explicitTimeElapsed is the running clock of the whole program in
            // seconds: explicit times set it, and computed move times add to it.
            bool useExplicitMotionTimes = settings.UseExplicitMotionTimes;
            double explicitTimeElapsed = 0.0;
            // The external-axis speed percent of the last joint target, handed to the Cartesian
            // time of later Cartesian moves; it stays 100 until a joint target sets it.
            float externalAxisSpeedPercent = 100.0f;

            // At least six entries, so a robot that reports fewer axis speeds still gets room for
            // six carried speeds.
            int numberOfAxes = Math.Max(6, props.AxisSpeed.Length);
            // The speed each axis still has at the end of the previous move, and so the starting
            // speed of the next when moves blend; an array of zeros means standing still.
            float[] previousAxisEndSpeeds = new float[numberOfAxes];
            float previousCartesianEndSpeed = 0.0f;

            // Null until the first group: the first target then serves as its own predecessor, so
            // its move has zero length.
            SimulationData previousSimulationData = null;

            // How each movement blends, and whether it comes to a stop after or within itself
            var blendRule = settings.BlendRule ?? BlendRule.Default;
            // Indexed like simulatedCommands; only the entries of motion groups are set, the
            // others stay false or null.
            var blendsThrough = new bool[simulatedCommands.Count];
            var stopsAfter = new bool[simulatedCommands.Count];
            var stopsWithin = new bool[simulatedCommands.Count][];
            int previousMotion = -1;
            var between = new List<ICommand>();
            // Runs one index past the end so that the last group is also asked whether it stops,
            // with no following group. between collects the commands lying between two groups,
            // which the blend rule may read to decide a stop.
            for (int i = 0; i <= simulatedCommands.Count; i++)
            {
                var group = i < simulatedCommands.Count && (simulatedCommands[i].Type == CommandType.PTPGroup || simulatedCommands[i].Type == CommandType.CPGroup)
                    ? (IMotionGroup)simulatedCommands[i] : null;

                if (group == null && i < simulatedCommands.Count)
                {
                    between.Add(simulatedCommands[i]);
                    continue;
                }

                if (previousMotion >= 0)
                {
                    // Set once the next group, or the end, is known: the blend rule sees the
                    // previous group, what lay between and the group after it, which is null at
                    // the end.
                    stopsAfter[previousMotion] = blendRule.StopsAfter((IMotionGroup)simulatedCommands[previousMotion], between, group);
                }

                if (group != null)
                {
                    blendsThrough[i] = blendRule.BlendsThrough(group);
                    // Stops inside a group are asked for only where the group blends; otherwise
                    // every target stops anyway.
                    stopsWithin[i] = blendsThrough[i] ? blendRule.StopsWithin(group) : null;
                    previousMotion = i;
                    between = new List<ICommand>();
                }
            }

            for (int x = 0; x < simulatedCommands.Count; x++)
            {
                if (simulatedCommands[x].Type == CommandType.PTPGroup)
                {
                    var mGroup = (PTPMotionGroup)simulatedCommands[x];

                    // Whether this group blends through its targets at all.
                    var turns = blendsThrough[x];
                    var stops = stopsAfter[x];
                    var within = stopsWithin[x];

                    // A point put on its path keeps its joint values
                    bool[] onPath = null;
                    // On the first run repeatRun is null and onPath stays null, so every target is
                    // matched.
                    repeatRun?.OnPath.TryGetValue(mGroup, out onPath);

                    for (int y = 0; y < mGroup.PTPMotions.Length; y++)
                    {
                        // travels means this target comes to a stop: the last target stops when
                        // the group stops after itself, any other one when the blend rule marks a
                        // stop within. A target blends into the next only when the group blends
                        // and it does not stop.
                        bool travels = y == mGroup.PTPMotions.Length - 1 ? stops : within != null && y < within.Length && within[y];
                        bool continues = turns && !travels;

                        if (y == 0)
                        {
                            // The very first target of the program has no predecessor, so it is
                            // compared with itself.
                            previousSimulationData ??= mGroup.SimulationData[y];
                        }

                        // The joint values are matched to the turns of the previous position
                        if (mGroup.PTPMotions[y].Type != CommandType.Axis && (onPath == null || !onPath[y]))
                        {
                            // Joint targets are left as programmed and targets put onto their path
                            // keep their turn; every other target takes the turn nearest to the
                            // previous joints.
                            MatchAxisValues(previousSimulationData.JointData.AxisValues,
                                mGroup.SimulationData[y].JointData, props.AxisRangeMin, props.AxisRangeMax);
                        }

                        // The very first target of the program starts the clock at 0.
                        if (y == 0 && x == 0)
                        {
                            mGroup.SimulationData[y].Time = 0.0f;
                            explicitTimeElapsed = 0.0;
                        }
                        else if (useExplicitMotionTimes && TryGetExplicitTime(mGroup.PTPMotions[y], out var targetTime))
                        {
                            // The fastest the axes allow: full speed, blending, and no carried
                            // speeds, so each axis is taken to start at its peak.
                            var minimumTime = CalculateAxisTimeWithExternal(previousSimulationData, mGroup.SimulationData[y], props.AxisSpeed, props.ExternalAxes, true, null, true, null);
                            // TimeStamp values are absolute program times, so the move lasts from
                            // the current clock up to that time.
                            var actualTime = (float)(targetTime - explicitTimeElapsed);
                            double elapsed = targetTime;

                            // The explicit time is shorter than the axes allow
                            bool atLimit = actualTime < minimumTime;
                            // Flags all six axes of a target that the explicit time asks to be
                            // faster than the axes can move. Example: clock 1.5 s, timestamp 2.0 s
                            // and a minimum of 0.8 s give the move 0.5 s, and it is flagged.
                            mGroup.SimulationData[y].IsSingularity = [atLimit, atLimit, atLimit, atLimit, atLimit, atLimit];

                            // A timestamp at or behind the clock would stop or reverse time, so
                            // the move then takes 0.001 s from the current clock. Example: clock
                            // 3.0 s and timestamp 2.9 s give -0.1 s, which becomes 0.001 s, and
                            // the target sits at 3.001 s.
                            if (actualTime < MinExplicitDuration)
                            {
                                actualTime = MinExplicitDuration;
                                elapsed = explicitTimeElapsed + actualTime;
                            }

                            explicitTimeElapsed = elapsed;

                            // Explicit moves get start and end factors of 1, so their samples
                            // follow the profile of a move that neither starts nor ends below its
                            // peak.
                            mGroup.SimulationData[y].Time = (float)explicitTimeElapsed;
                            mGroup.SimulationData[y].StartSpeedFactor = 1.0f;
                            mGroup.SimulationData[y].EndSpeedFactor = 1.0f;

                            if (mGroup.SimulationData[y].JointData.Speed != null && mGroup.SimulationData[y].JointData.Speed.Length > 0)
                            {
                                // The programmed speed is rewritten to the percent that fills the
                                // explicit time. Example: a minimum of 0.8 s over an actual 1.6 s
                                // gives 50%; an actual time below the minimum caps at 100%.
                                float scale = (minimumTime / actualTime) * 100.0f;
                                mGroup.SimulationData[y].JointData.Speed[0] = MathF.Min(scale, 100.0f);
                            }

                            // Explicit-time motion resets the speed profile state
                            previousAxisEndSpeeds = new float[numberOfAxes];
                            previousCartesianEndSpeed = 0.0f;
                        }
                        else
                        {
                            // Receives the speed each axis leaves this target with; the carried
                            // array is replaced, not edited.
                            var computedAxisSpeeds = new float[numberOfAxes];
                            // At the programmed joint speed, starting from the carried axis speeds
                            // and blending when the target continues; the call also writes the
                            // target's start and end speed factors.
                            float computedTime = CalculateAxisTimeWithExternal(previousSimulationData, mGroup.SimulationData[y],
                                props.AxisSpeed, props.ExternalAxes, false,
                                previousAxisEndSpeeds, continues, computedAxisSpeeds);

                            explicitTimeElapsed = explicitTimeElapsed + computedTime;
                            mGroup.SimulationData[y].Time = (float)explicitTimeElapsed;
                            // The ratio of a blended move's time to this computed time, at most 1,
                            // or NaN when the move takes no time; the interpolation shapes its
                            // profile by it.
                            mGroup.SimulationData[y].AverageSpeedFactor = AxisAverageSpeedFactor(previousSimulationData, mGroup.SimulationData[y], props, fullSpeed: false, computedTime);

                            previousAxisEndSpeeds = computedAxisSpeeds;
                            if (computedTime > 0)
                            {
                                // The straight distance in mm, divided by 1000 and by the time,
                                // gives the Cartesian speed in m/s that a following Cartesian move
                                // starts from.
                                var positionTransition = Vector3.Distance(previousSimulationData.CartesianData.Position.GetOrigin(), 
                                    mGroup.SimulationData[y].CartesianData.Position.GetOrigin()) / 1000.0f;
                                previousCartesianEndSpeed = positionTransition / computedTime;
                            }
                            else
                            {
                                previousCartesianEndSpeed = 0.0f;
                            }
                        }

                        previousSimulationData = mGroup.SimulationData[y];
                        // Remembered for the Cartesian moves that follow.
                        externalAxisSpeedPercent = ExternalAxisJointSpeedPercent(mGroup.SimulationData[y].JointData);
                    }

                    // The non-short-circuiting | evaluates both operands; either way, a group that
                    // does not blend or stops after itself hands zero speeds to what follows.
                    if (!turns | stops)
                    {
                        previousAxisEndSpeeds = new float[numberOfAxes];
                        previousCartesianEndSpeed = 0.0f;
                    }
                }
                else if (simulatedCommands[x].Type == CommandType.CPGroup)
                {
                    var mGroup = (CPMotionGroup)simulatedCommands[x];

                    var turns = blendsThrough[x];
                    var stops = stopsAfter[x];
                    var within = stopsWithin[x];
                    bool[] onPath = null;
                    repeatRun?.OnPath.TryGetValue(mGroup, out onPath);

                    // Runs over the group's solution array, where an arc with n targets occupies n
                    // consecutive entries.
                    int index = 0;
                    for (int y = 0; y < mGroup.CPMotions.Length; y++)
                    {
                        bool isArc = mGroup.CPMotions[y].Type == CommandType.Circular;
                        // An arc's block lengths are known only for exactly three targets;
                        // otherwise lengths is null and every block is timed over its straight
                        // chord.
                        int blocks = isArc ? ((Circular)mGroup.CPMotions[y]).Targets.Length : 1;
                        float[] lengths = isArc ? ArcBlockLengths((Circular)mGroup.CPMotions[y]) : null;

                        for (int t = 0; t < blocks; t++, index++)
                        {
                            var newMotion = mGroup.SimulationData[index];
                            // The group's last entry follows stopsAfter; elsewhere only an arc's
                            // last block, or a LIN, can carry a stop marked within the group.
                            bool travels = index == mGroup.SimulationData.Length - 1 ? stops : t == blocks - 1 && within != null && y < within.Length && within[y];
                            // && binds before ||: the middle blocks of an arc always run through,
                            // and any other block continues when the group blends and does not
                            // stop there.
                            bool continues = isArc && t > 0 && t < blocks - 1 || turns && !travels; // intermediate arc blocks run through

                            if (index == 0)
                            {
                                previousSimulationData ??= newMotion;
                            }

                            var previousAxisValues = previousSimulationData.JointData.AxisValues;
                            // The joints of a Cartesian target are always matched to the previous
                            // ones unless they were put onto their path.
                            if (onPath == null || !onPath[index])
                            {
                                MatchAxisValues(previousAxisValues, newMotion.JointData, props.AxisRangeMin, props.AxisRangeMax);
                            }

                            if (index == 0 && x == 0)
                            {
                                newMotion.Time = 0.0f;
                                explicitTimeElapsed = 0.0;
                            }
                            else if (useExplicitMotionTimes && mGroup.CPMotions[y].Type == CommandType.LIN && TryGetExplicitTime(mGroup.CPMotions[y], out var targetTime))
                            {
                                // Only LIN moves honour explicit times here; arc targets are
                                // always timed by their profiles.
                                var minimumTime = CalculateAxisTimeWithExternal(previousSimulationData, newMotion, props.AxisSpeed, props.ExternalAxes, true, null, true, null);
                                var actualTime = (float)(targetTime - explicitTimeElapsed);
                                double elapsed = targetTime;

                                bool atLimit = actualTime < minimumTime;
                                newMotion.IsSingularity = [atLimit, atLimit, atLimit, atLimit, atLimit, atLimit];

                                if (actualTime < MinExplicitDuration)
                                {
                                    actualTime = MinExplicitDuration;
                                    elapsed = explicitTimeElapsed + actualTime;
                                }

                                explicitTimeElapsed = elapsed;

                                newMotion.Time = (float)explicitTimeElapsed;
                                newMotion.StartSpeedFactor = 1.0f;
                                newMotion.EndSpeedFactor = 1.0f;

                                var positionTransition = Vector3.Distance(previousSimulationData.CartesianData.Position.GetOrigin(),
                                    newMotion.CartesianData.Position.GetOrigin()) / 1000.0f;
                                    
                                if (newMotion.CartesianData.Speed != null && newMotion.CartesianData.Speed.Length > 0)
                                {
                                    // The Cartesian speed, in m/s, that covers the straight
                                    // distance in the explicit time.
                                    newMotion.CartesianData.Speed[0] = positionTransition / actualTime;
                                }

                                // After an explicit move the next one starts from rest.
                                previousAxisEndSpeeds = new float[numberOfAxes];
                                previousCartesianEndSpeed = 0.0f;
                            }
                            else
                            {
                                // A degenerate first arc block keeps the speeds the arc was entered with
                                bool degenerate = isArc && t == 0 && IsDegenerateSegment(previousSimulationData, newMotion);
                                // Kept so that a degenerate first arc block, which moves nowhere,
                                // can hand the arc the speeds it was entered with.
                                var savedAxisSpeeds = previousAxisEndSpeeds;
                                var savedCartesianSpeed = previousCartesianEndSpeed;

                                // The path length in mm: a later arc block uses its share of the
                                // arc (block 1 from the first to the middle target, block 2 on to
                                // the end), any other block the straight distance from the
                                // previous target.
                                float pathLength = lengths != null && t > 0
                                    ? lengths[t - 1]
                                    : Vector3.Distance(previousSimulationData.CartesianData.Position.GetOrigin(), newMotion.CartesianData.Position.GetOrigin());

                                var newAxisSpeeds = new float[numberOfAxes];
                                // The axes at full speed: the shortest time the joints need for
                                // this Cartesian step; the call also fills newAxisSpeeds with the
                                // exit speeds.
                                var axisTime = CalculateAxisTimeWithExternal(previousSimulationData, newMotion, props.AxisSpeed, props.ExternalAxes, true, previousAxisEndSpeeds, continues, newAxisSpeeds);
                                // The Cartesian time at the programmed speed, starting from the
                                // carried Cartesian speed and made longer where the external axes
                                // need more time.
                                var cartesianTime = CalculateCartesianTimeWithExternal(previousSimulationData.CartesianData, newMotion.CartesianData, pathLength, props.ExternalAxes, previousCartesianEndSpeed, continues, out float cartesianEnd, externalAxisSpeedPercent);

                                // The slower of the two governs. Example: the axes need 0.4 s and
                                // the path 0.6 s, so the move takes 0.6 s at its programmed speed;
                                // the other way round, the axes set 0.6 s and the target is
                                // flagged as axis-limited.
                                if (axisTime <= cartesianTime)
                                {
                                    explicitTimeElapsed = explicitTimeElapsed + cartesianTime;
                                    newMotion.Time = (float)explicitTimeElapsed;
                                    // An axis-limited flag on the target is replaced with fresh
                                    // false flags.
                                    newMotion.IsSingularity = new bool[6]; // The Cartesian time is the one simulated: no axis moves faster than it allows

                                    // The same path entered already at the programmed speed and
                                    // blending, that is, at constant speed; its ratio to the real
                                    // time is the average speed factor. Example: 0.5 s at constant
                                    // speed over a real 0.625 s gives 0.8.
                                    float cartesianFullTime = CalculateCartesianTimeWithExternal(previousSimulationData.CartesianData, newMotion.CartesianData, pathLength, props.ExternalAxes, -1, true, out _, externalAxisSpeedPercent);
                                    newMotion.AverageSpeedFactor = cartesianTime > 0 ? MathF.Min(1.0f, cartesianFullTime / cartesianTime) : float.NaN;

                                    float speed = newMotion.CartesianData.Speed[0];
                                    if (speed > 0)
                                    {
                                        // Both factors are relative to the programmed speed and
                                        // capped at 1; a programmed speed that is not positive
                                        // leaves them as they were.
                                        newMotion.StartSpeedFactor = MathF.Min(previousCartesianEndSpeed / speed, 1.0f);
                                        newMotion.EndSpeedFactor = MathF.Min(cartesianEnd / speed, 1.0f);
                                    }

                                    previousCartesianEndSpeed = cartesianEnd;

                                    // The axes leave at the speed the Cartesian time gives them
                                    if (cartesianTime > 0)
                                    {
                                        // With the Cartesian time in charge, each axis continues
                                        // at the speed its travel over that time gives it, or 0
                                        // when the move stops.
                                        for (int i = 0; i < newAxisSpeeds.Length && i < previousSimulationData.JointData.AxisValues.Length; i++)
                                        {
                                            float angle = MathF.Abs(newMotion.JointData.AxisValues[i] - previousSimulationData.JointData.AxisValues[i]);
                                            newAxisSpeeds[i] = continues ? angle / cartesianTime : 0f;
                                        }
                                    }
                                }
                                else
                                {
                                    // The axes set the time: the move is limited by them, unless it does not move at all
                                    bool singular = !IsDegenerateSegment(previousSimulationData, newMotion);
                                    // A move that changes neither position, joints nor external
                                    // axes is not flagged, even though the axes set its time.
                                    newMotion.IsSingularity = [singular, singular, singular, singular, singular, singular];

                                    explicitTimeElapsed = explicitTimeElapsed + axisTime;
                                    newMotion.Time = (float)explicitTimeElapsed;

                                    // fullSpeed: true matches the full-speed axis time used above.
                                    newMotion.AverageSpeedFactor = AxisAverageSpeedFactor(previousSimulationData, newMotion, props, fullSpeed: true, axisTime);

                                    if (axisTime > 0f)
                                    {
                                        float positionTransition = Vector3.Distance(previousSimulationData.CartesianData.Position.GetOrigin(), newMotion.CartesianData.Position.GetOrigin()) / 1000.0f;
                                        // The Cartesian speed the move ends with, in m/s, handed
                                        // on only when the move continues.
                                        previousCartesianEndSpeed = continues ? positionTransition / axisTime : 0f;
                                    }
                                    else
                                    {
                                        previousCartesianEndSpeed = 0f;
                                    }
                                }

                                // Replaced, not edited: CalculateAxisTimeWithExternal filled a
                                // fresh array.
                                previousAxisEndSpeeds = newAxisSpeeds;

                                if (degenerate)
                                {
                                    // The degenerate block took no part in the motion, so the
                                    // speeds before it are handed on unchanged.
                                    previousAxisEndSpeeds = savedAxisSpeeds;
                                    previousCartesianEndSpeed = savedCartesianSpeed;
                                }
                            }

                            previousSimulationData = newMotion;
                        }
                    }

                    if (!turns | stops)
                    {
                        previousAxisEndSpeeds = new float[numberOfAxes];
                        previousCartesianEndSpeed = 0.0f;
                    }
                }
            }

            SetProgress(0.35);

            // The last target of each motion group; a hold keeps the position of the motion before it
            var motionGroups = new List<IMotionGroup>();
            // Kept parallel to motionGroups: entry i is the last target of group i, which is where
            // group i + 1 starts.
            var motionGroupsTargets = new List<SimulationData>();

            for (int x = 0; x < simulatedCommands.Count; x++)
            {
                // Every Motion command here is a motion group; a Hold is given the last target
                // reached so far, or null when no motion precedes it.
                if (simulatedCommands[x].Category == CommandCategory.Motion)
                {
                    motionGroups.Add((IMotionGroup)simulatedCommands[x]);
                    motionGroupsTargets.Add(((IMotionGroup)simulatedCommands[x]).SimulationData.Last());
                }
                else if (simulatedCommands[x].Type == CommandType.Hold)
                {
                    ((Action.Hold)simulatedCommands[x]).HoldPosition = motionGroupsTargets.Count > 0 ? motionGroupsTargets[^1] : null;
                }
            }

            SplinePlan splinePlan = null;
            // A spline plan is built only when asked for and when there is motion to plan.
            if (settings.SplineInterpolation && motionGroups.Count > 0)
            {
                splinePlan = SplinePlan.Build(simulatedCommands, robot, this);
            }

            // The earlier run is consulted only without a spline plan
            var earlierTimes = splinePlan == null && repeatRun != null ? repeatRun.Earlier : null;
            // Filled only on a repeated run without a spline: per group, which targets kept the
            // samples of the earlier run.
            var keptInitial = earlierTimes != null ? new bool[motionGroups.Count][] : null;
            // At least 1, so the progress formula never divides by zero.
            int interpolationReport = Math.Max(motionGroups.Count, 1);

            for (int i = 0; i < motionGroups.Count; i++)
            {
                // Interpolation reports from 0.45 up to just below 0.8.
                SetProgress(0.45 + (0.35 * i / interpolationReport));

                SimulationData lastTarget = null;
                if (i != 0)
                {
                    // Each group is interpolated from the last target of the group before it; the
                    // first group has none.
                    lastTarget = motionGroupsTargets[i - 1];
                }

                // A move keeps the samples of the earlier run where its factors, and where they matter its joints, did not change
                Func<int, SimulationData, SimulationData, int, bool, bool> keep = null;
                // keep is asked by the interpolation for each target, with its index, the target
                // it starts from, the target itself, the number of samples, and whether the joints
                // at both ends must also equal those of the earlier run.
                if (earlierTimes != null && earlierTimes.TryGetValue(motionGroups[i], out var earlier))
                {
                    var kept = keptInitial[i] = new bool[motionGroups[i].SimulationData.Length];
                    // The last joints of the previous group in the earlier run, compared with the
                    // start of this group's first target; null for the first group or when the
                    // previous group was not recorded.
                    float[] startEarlier = i == 0 || !earlierTimes.TryGetValue(motionGroups[i - 1], out var before) ? null : before.Joints[^1];

                    keep = (index, start, end, divisions, jointsMatter) =>
                    {
                        // The samples are kept only when they are still in place with the same
                        // count and the same speed factors. Equals treats NaN as equal to NaN, so
                        // a target without an average factor can still be kept.
                        if (end.InterpolatedData == null
                            || end.InterpolatedData.Length != divisions
                            || end.StartSpeedFactor != earlier.Factors[3 * index]
                            || end.EndSpeedFactor != earlier.Factors[3 * index + 1]
                            || !end.AverageSpeedFactor.Equals(earlier.Factors[3 * index + 2]))
                        {
                            return false;
                        }

                        if (jointsMatter)
                        {
                            // Only the last target of a Cartesian group had its joints stored, so
                            // a Cartesian target whose joints matter can be kept only at the
                            // group's end.
                            var ends = earlier.Joints[index];
                            var starts = index > 0 ? earlier.Joints[index - 1] : startEarlier;
                            if (ends == null || starts == null || !SameValues(end.JointData.AxisValues, ends) || !SameValues(start.JointData.AxisValues, starts))
                            {
                                return false;
                            }
                        }

                        // The flag feeds the chaining pass, which then takes the sample times over
                        // where it can.
                        kept[index] = true;
                        return true;
                    };
                }

                if (motionGroups[i].Type == CommandType.PTPGroup)
                {
                    SimulationData[] mGroup = motionGroups[i].SimulationData;

                    // A time step of 0.1 s and a resolution of 10 mm: each move gets the larger of
                    // its duration over 0.1 and its length over 10 as its sample count.
                    InterpolateAxis(mGroup, lastTarget, 0.1f, 10, robot, motionGroups[i], splinePlan, keep);
                }
                else if (motionGroups[i].Type == CommandType.CPGroup)
                {
                    SimulationData[] mGroup = motionGroups[i].SimulationData;

                    string previousToolId = null;
                    if (i != 0)
                    {
                        // The tool of the group before, so that the interpolation can tell a tool
                        // change and see the starting pose through the new tool.
                        previousToolId = motionGroups[i - 1].ToolID;
                    }

                    InterpolateCartesian(mGroup, lastTarget, 0.1f, 10, robot, motionGroups[i], previousToolId, baseFrame, splinePlan, keep);
                }
            }

            SetProgress(0.8);

            /*
             * Collision check and reachability of the interpolated positions
             */

            SimulationData lastGroupMember = null;
            // The sample before the current one, across the whole program; the first sample of the
            // program becomes it.
            SimulationData lastVisualizableItem = null;
            // The time the last chained sample ended at; each target's samples are spread from
            // there.
            float chainedMotionTimeElapsed = 0f;
            // The collision setting is compared as exact text; any other value selects neither
            // mode, and reach is then checked sample by sample during chaining.
            bool checkInterpolated = settings.CollisionChecking == "Check Programmed and Interpolated";
            var interpolatedChecks = checkInterpolated ? new List<(SimulationData, IMotionGroup)>() : null;
            bool checkProgrammed = settings.CollisionChecking == "Check Programmed";
            var programmedChecks = checkProgrammed ? new List<(SimulationData, IMotionGroup)>() : null;

            if (checkProgrammed | checkInterpolated)
            {
                // Done before the parallel checks below, so that their workers read meshes that
                // were already prepared.
                WarmBoundingBoxCaches(props);
            }

            // The times of this run, kept for a repeated run
            float[][] lastResultTimes = null;
            // The target times before chaining overwrites them, saved for a possible repeated run;
            // not needed once no further repeat can follow.
            if (repeat < MaxPathTurnRepeats)
            {
                lastResultTimes = new float[motionGroups.Count][];
                for (int i = 0; i < motionGroups.Count; i++)
                {
                    var samples = motionGroups[i].SimulationData;
                    var times = new float[samples.Length];
                    for (int j = 0; j < samples.Length; j++)
                    {
                        times[j] = samples[j].Time;
                    }

                    lastResultTimes[i] = times;
                }
            }

            // Whether a kept sample had to be turned after all
            bool turned = false;
            // Scratch buffer for the joints of a kept sample before MatchAxisValues changes them
            // in place; reused while the length matches.
            float[] lastFinal = null;
            // Whether the previous sample was taken over from the earlier run, and whether its
            // time also came out unchanged.
            bool previousKept = false, previousKeptTime = false;

            for (int i = 0; i < motionGroups.Count; i++)
            {
                var motionGroup = motionGroups[i];
                var keptSamples = keptInitial != null ? keptInitial[i] : null;
                // The earlier run's target times for this group, present only when some target of
                // the group can be kept.
                float[] earlierGroupTimes = keptSamples != null && earlierTimes.TryGetValue(motionGroup, out var earlierRun) ? earlierRun.Time : null;

                for (int j = 0; j < motionGroups[i].SimulationData.Length; j++)
                {
                    var simulation = motionGroups[i].SimulationData[j];
                    bool fromEarlier = keptSamples != null && keptSamples[j];

                    // In programmed-only mode each target is collected once, and its samples are
                    // checked with it.
                    programmedChecks?.Add((simulation, motionGroup));

                    var array = simulation.InterpolatedData;

                    // A kept move that follows kept samples at the same time is taken over as it is
                    if (array is { Length: > 0 } && fromEarlier && previousKept && previousKeptTime && earlierGroupTimes != null && simulation.Time == earlierGroupTimes[j])
                    {
                        if (checkInterpolated)
                        {
                            foreach (var element in array)
                            {
                                interpolatedChecks.Add((element, motionGroup));
                            }
                        }

                        // A target taken over still moves the chain forward to its last sample and
                        // that sample's time.
                        lastVisualizableItem = array[^1];
                        chainedMotionTimeElapsed = lastVisualizableItem.Time;
                    }
                    else if (array != null)
                    {
                        // The number of samples in this target's move.
                        var keptTimes = array.Length;
                        float segmentStart = chainedMotionTimeElapsed;
                        float additionalTime = 0;

                        // The target's own duration, measured from the previous target's time; 0
                        // for the first target of the program.
                        if (lastGroupMember != null)
                        {
                            additionalTime = simulation.Time - lastGroupMember.Time;
                        }

                        for (int k = 0; k < keptTimes; k++)
                        {
                            var element = array[k];

                            // The first sample of the program starts the chain at 0.
                            if (k == 0 && j == 0 && i == 0)
                            {
                                element.Time = 0.0f;
                                chainedMotionTimeElapsed = 0.0f;
                                segmentStart = 0;
                                lastVisualizableItem = element;
                            }

                            // A sample counts as taken over only when the sample before it was
                            // too, so the joints it was matched against are unchanged.
                            bool thisSegmentFromEarlier = fromEarlier && previousKept;

                            if (simulation.Motion.Type != CommandType.Axis)
                            {
                                if (!thisSegmentFromEarlier)
                                {
                                    var newAxisValues = element.JointData.AxisValues;
                                    // The values before matching are saved, since MatchAxisValues
                                    // rewrites them in place.
                                    if (fromEarlier)
                                    {
                                        // MatchAxisValues edits this array in place
                                        if (lastFinal == null || lastFinal.Length != newAxisValues.Length)
                                        {
                                            lastFinal = new float[newAxisValues.Length];
                                        }

                                        newAxisValues.CopyTo(lastFinal, 0);
                                    }

                                    MatchAxisValues(lastVisualizableItem.JointData.AxisValues, element.JointData,
                                        props.AxisRangeMin, props.AxisRangeMax);
                                    if (fromEarlier)
                                    {
                                        // A kept sample whose joints changed under matching was
                                        // turned after all; turned makes the whole run repeat
                                        // without keeping anything.
                                        thisSegmentFromEarlier = SameValues(newAxisValues, lastFinal);
                                        turned |= !thisSegmentFromEarlier;
                                    }
                                }
                            }
                            else
                            {
                                // Joint moves are never matched, so a kept joint sample always
                                // counts as taken over.
                                thisSegmentFromEarlier = fromEarlier;
                            }

                            // Whichever of the Cartesian and joint external values of the previous
                            // sample is empty is filled from the other, so the time calculations
                            // below compare like with like.
                            if (lastVisualizableItem.CartesianData.ExternalAxisValues == null
                                || lastVisualizableItem.CartesianData.ExternalAxisValues.Length == 0)
                            {
                                lastVisualizableItem.CartesianData.ExternalAxisValues = lastVisualizableItem.JointData.ExternalAxisValues;
                            }
                            else if (lastVisualizableItem.JointData.ExternalAxisValues == null
                                || lastVisualizableItem.JointData.ExternalAxisValues.Length == 0)
                            {
                                lastVisualizableItem.JointData.ExternalAxisValues = lastVisualizableItem.CartesianData.ExternalAxisValues;
                            }

                            // Only Cartesian moves get the axis-limit flags of their samples
                            // recomputed here.
                            bool lowers = simulation.Motion.Type == CommandType.LIN || simulation.Motion.Type == CommandType.Circular;

                            // Skipped for samples taken over with their time, which keep the flags
                            // they had.
                            if (lowers && !(thisSegmentFromEarlier && previousKept && previousKeptTime))
                            {
                                // A sample is flagged when its axes at full speed need longer than
                                // the path at its programmed constant speed, unless it does not
                                // move at all.
                                var minimumTime = CalculateAxisTimeWithExternal(lastVisualizableItem,
                                                        element, props.AxisSpeed, props.ExternalAxes, true, null, true, null);
                                var minimumCTime = CalculateCartesianTimeWithExternal(lastVisualizableItem.CartesianData, element.CartesianData, 
                                        props.ExternalAxes, -1f, true, out _);

                                if (minimumTime <= minimumCTime || IsDegenerateSegment(lastVisualizableItem, element))
                                {
                                    element.IsSingularity = new bool[6];
                                }
                                else
                                {
                                    element.IsSingularity = [true, true, true, true, true, true];
                                }
                            }
                            else if (!lowers && useExplicitMotionTimes && simulation.IsSingularity != null)
                            {
                                // A joint move with an explicit time passes its target's flags on
                                // to every sample.
                                element.IsSingularity = simulation.IsSingularity;
                            }

                            // Samples are evenly spaced over the target's duration. Example: the
                            // chain at 2.0 s, a duration of 0.5 s and 5 samples give 2.1, 2.2,
                            // 2.3, 2.4 and 2.5 s.
                            float relationalTime = segmentStart + additionalTime * Convert.ToSingle(k + 1) / Convert.ToSingle(keptTimes);
                            // The time counts as kept only when it comes out exactly as it was in
                            // the earlier run.
                            bool keptTime = thisSegmentFromEarlier && relationalTime == element.Time;

                            element.Time = relationalTime;
                            if (checkInterpolated)
                            {
                                // Checked later in parallel, together with reach.
                                interpolatedChecks.Add((element, motionGroup));
                            }
                            else if (!checkProgrammed && !thisSegmentFromEarlier)
                            {
                                // Without a collision mode each newly computed sample takes its
                                // target's collision flags and is checked for reach here; samples
                                // taken over keep what they had.
                                element.IsColliding = simulation.IsColliding;
                                CheckReachabilityInPlace(ref element, robot);
                                CheckExternalReachabilityInPlace(ref element, robot);
                            }

                            chainedMotionTimeElapsed = element.Time;
                            lastVisualizableItem = element;
                            previousKept = thisSegmentFromEarlier;
                            previousKeptTime = keptTime;
                        }
                    }

                    if (simulation.InterpolatedData != null && simulation.InterpolatedData.Length > 0)
                    {
                        // A target's time becomes the time of its last sample, so the next
                        // target's duration is measured on the chained clock.
                        simulation.Time = simulation.InterpolatedData.Last().Time;
                    }

                    lastGroupMember = simulation;
                }
            }

            // A kept sample had to be turned: the run is done again without keeping anything
            if (turned)
            {
                // repeatRun is non-null here, as only a run with earlier data can keep samples.
                // The run is repeated with the same count and the same on-path flags, and since it
                // then keeps nothing, it cannot arrive here again.
                repeatRun.Earlier = null;
                return await SimulateTask(task, settings, repeatRun, repeat);
            }

            // Targets that turned a whole turn are put onto their path and the task is simulated again
            if (repeat < MaxPathTurnRepeats && AnyTargetOffItsPath(motionGroups))
            {
                // First repeat: the on-path flags start empty.
                repeatRun ??= new PathTurnRepeat();

                var earlier = new Dictionary<IMotionGroup, (float[] Factors, float[] Time, float[][] Joints)>(ReferenceEqualityComparer.Instance);
                for (int g = 0; g < motionGroups.Count; g++)
                {
                    var group = motionGroups[g];
                    var samples = group.SimulationData;
                    var factors = new float[3 * samples.Length];
                    var joints = new float[samples.Length][];
                    for (int j = 0; j < samples.Length; j++)
                    {
                        factors[3 * j] = samples[j].StartSpeedFactor;
                        factors[3 * j + 1] = samples[j].EndSpeedFactor;
                        factors[3 * j + 2] = samples[j].AverageSpeedFactor;
                        // Joints are recorded for each joint target and for the last Cartesian
                        // target, matching what keep compares.
                        if (group.Type == CommandType.PTPGroup || j == samples.Length - 1)
                        {
                            joints[j] = (float[])samples[j].JointData.AxisValues.Clone();
                        }
                    }

                    // lastResultTimes exists, since repeat is below the limit here.
                    earlier[group] = (factors, lastResultTimes[g], joints);
                }

                repeatRun.Earlier = earlier;

                // Joints are turned in place and flagged, then the task runs again with the repeat
                // count raised, so at most MaxPathTurnRepeats extra runs follow.
                PutTargetsOnTheirPath(motionGroups, repeatRun.OnPath);
                return await SimulateTask(task, settings, repeatRun, repeat + 1);
            }

            if (checkInterpolated && interpolatedChecks.Count > 0)
            {
                var pointsArray = interpolatedChecks.ToArray();

                // Every collected sample is checked on its own worker; the robot reference is
                // copied to a local because CheckCollision takes it by ref.
                Parallel.For(0, pointsArray.Length, idx =>
                {
                    var thisPoint = pointsArray[idx].Item1;
                    var motionGroup = pointsArray[idx].Item2;
                    var localRobot = robot;

                    // Collision first, so that the reach check which follows leaves colliding axes
                    // alone.
                    CollisionCheck.CheckCollision(ref localRobot, ref thisPoint, motionGroup);

                    CheckReachabilityInPlace(ref thisPoint, robot);
                    CheckExternalReachabilityInPlace(ref thisPoint, robot);
                });
            }

            if (checkProgrammed && programmedChecks.Count > 0)
            {
                var pointsArray = programmedChecks.ToArray();

                // Each programmed target is checked on its own worker, its samples within the same
                // worker.
                Parallel.For(0, pointsArray.Length, idx =>
                {
                    var thisPoint = pointsArray[idx].Item1;
                    var motionGroup = pointsArray[idx].Item2;
                    var localRobot = robot;

                    CollisionCheck.CheckCollision(ref localRobot, ref thisPoint, motionGroup);

                    if (thisPoint.InterpolatedData != null)
                    {
                        // Only the samples of a colliding target are checked one by one
                        bool checkQuick = Utility.BooleanSum(thisPoint.IsColliding);

                        // A colliding target has each of its samples checked; otherwise each
                        // sample takes the target's flags without a check.
                        for (int k = 0; k < thisPoint.InterpolatedData.Length; k++)
                        {
                            var element = thisPoint.InterpolatedData[k];

                            if (checkQuick)
                            {
                                CollisionCheck.CheckCollision(ref localRobot, ref element, motionGroup);
                            }
                            else
                            {
                                element.IsColliding = thisPoint.IsColliding;
                            }

                            CheckReachabilityInPlace(ref element, robot);
                            CheckExternalReachabilityInPlace(ref element, robot);
                        }
                    }
                });
            }

            SetProgress(0.95);

            /*
             * Merge SimulationData into a SimulationDataContainer (this way the motion group target is on the first position)
             */

            var simulationDataContainers = new List<SimulationDataContainer>();

            // The time all holds so far add to the program, shifting every later group.
            double chainTotalTime = 0.0;
            // The holds since the last motion group, which place the next hold after them.
            double chainMaximumTime = 0.0;
            // The end time of the last motion group, after shifting.
            double chainIntendedTime = 0.0;
            // The first sample of the program, where a hold before any motion is shown.
            SimulationData firstSampleInChain = null;

            if (motionGroups.Count > 0 && motionGroups[0].SimulationData.Length > 0)
            {
                var firstSample = motionGroups[0].SimulationData[0];
                firstSampleInChain = (firstSample.InterpolatedData != null && firstSample.InterpolatedData.Length > 0)
                    ? firstSample.InterpolatedData[0]
                    : firstSample;
            }

            foreach (var command in simulatedCommands)
            {
                if (command.Category == CommandCategory.Motion)
                {
                    // A motion group's container takes its targets and the end time before
                    // shifting.
                    simulationDataContainers.Add(new SimulationDataContainer(command, ((IMotionGroup)command).SimulationData, ((IMotionGroup)command).SimulationData.Last().Time));

                    chainIntendedTime = ((IMotionGroup)command).SimulationData.Last().Time;

                    if (chainTotalTime > 0)
                    {
                        var container = simulationDataContainers.Last();
                        container.Time = (float)(container.Time + chainTotalTime);

                        foreach (var sim in container.SimulationData)
                        {
                            sim.Time = (float)(sim.Time + chainTotalTime);
                            if (sim.InterpolatedData != null)
                            {
                                for (int j = 0; j < sim.InterpolatedData.Length; j++)
                                {
                                    // The first target of the program is its own only sample;
                                    // skipping it avoids shifting it twice.
                                    if (!ReferenceEquals(sim.InterpolatedData[j], sim))
                                    {
                                        sim.InterpolatedData[j].Time = (float)(sim.InterpolatedData[j].Time + chainTotalTime);
                                    }
                                }
                            }
                        }

                        chainIntendedTime += chainTotalTime;
                    }

                    // A new motion ends the run of consecutive holds.
                    chainMaximumTime = 0.0;
                }
                else if (command.Type == CommandType.Hold && ((Action.Hold)command).HoldPosition is { } holdPos)
                {
                    // Example: a motion group ending at 4 s followed by holds of 1 s and 2 s puts
                    // the holds at 5 s and 7 s, and the next group is shifted by 3 s.
                    chainTotalTime += ((Action.Hold)command).Time;
                    chainMaximumTime += ((Action.Hold)command).Time;

                    // The hold is a pure time delay at the end of the motion before it
                    float absoluteHoldTime = (float)(chainIntendedTime + chainMaximumTime);

                    // The target's own time is moved only where it is not also one of its samples,
                    // so a shared first sample keeps its place.
                    if (holdPos.InterpolatedData == null || Array.IndexOf(holdPos.InterpolatedData, holdPos) < 0)
                    {
                        holdPos.Time = absoluteHoldTime;
                    }

                    // A copy, so that the shared sample is not overwritten
                    if (holdPos.InterpolatedData is not null && holdPos.InterpolatedData.Length > 0)
                    {
                        // The copy keeps the pose of the last sample and is its own only sample,
                        // at the hold's time.
                        var predelaySim = new SimulationData(holdPos.InterpolatedData[^1]);
                        predelaySim.Time = absoluteHoldTime;
                        predelaySim.InterpolatedData = [predelaySim];

                        simulationDataContainers.Add(new SimulationDataContainer(command, [predelaySim], absoluteHoldTime));
                    }
                    else
                    {
                        simulationDataContainers.Add(new SimulationDataContainer(command, [holdPos], absoluteHoldTime));
                    }
                }
                else if (command.Type == CommandType.Hold && firstSampleInChain != null)
                {
                    // No motion before the hold: it is anchored at the start of the program
                    float absoluteHoldTime = (float)chainTotalTime;
                    // Example: two holds of 1 s before any motion sit at 0 s and 1 s, and the
                    // first group is shifted by 2 s.
                    chainTotalTime += ((Action.Hold)command).Time;

                    var predelaySim = new SimulationData(firstSampleInChain);
                    predelaySim.Time = absoluteHoldTime;
                    predelaySim.InterpolatedData = [predelaySim];

                    simulationDataContainers.Add(new SimulationDataContainer(command, [predelaySim], absoluteHoldTime));
                }
                else
                {
                    // Any other command gets a container without samples.
                    simulationDataContainers.Add(new SimulationDataContainer(command));
                }
            }

            SetProgress(1);

            return simulationDataContainers;
        }

        /// <summary>
        /// Whether any target's joint solution lies a whole number of turns away from where its interpolation ends.
        /// </summary>
        private static bool AnyTargetOffItsPath(List<IMotionGroup> motionGroups)
        {
            // Stops at the first target found off its path.
            foreach (var group in motionGroups)
            {
                foreach (var sample in group.SimulationData)
                {
                    if (OffItsPath(sample, putOnPath: false))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Turns every target that is off its path and flags it in onPath, creating a group's flag
        /// array at its first flagged target; flags set by earlier repeats stay.
        /// </summary>
        private static void PutTargetsOnTheirPath(List<IMotionGroup> motionGroups, Dictionary<IMotionGroup, bool[]> onPath)
        {
            foreach (var group in motionGroups)
            {
                var samples = group.SimulationData;
                for (int j = 0; j < samples.Length; j++)
                {
                    if (OffItsPath(samples[j], putOnPath: true))
                    {
                        if (!onPath.TryGetValue(group, out var flags))
                        {
                            onPath[group] = flags = new bool[samples.Length];
                        }

                        flags[j] = true;
                    }
                }
            }
        }

        /// <summary>
        /// A reachable target whose joints differ from the end of its own interpolation by one or more whole turns. When
        /// <paramref name="putOnPath"/> is given, the target's joints are turned onto the interpolation's end.
        /// </summary>
        private static bool OffItsPath(SimulationData target, bool putOnPath)
        {
            var interpolated = target.InterpolatedData;
            // Joint moves, targets without samples and targets out of reach are never put onto a
            // path.
            if (target.Motion?.Type == CommandType.Axis || interpolated is null || interpolated.Length == 0 || (target.IsOutOfReach != null && Array.IndexOf(target.IsOutOfReach, true) >= 0))
            {
                return false;
            }

            var samples = target.JointData.AxisValues;
            var next = interpolated[^1].JointData.AxisValues;

            bool turns = false;
            for (int j = 0; j < samples.Length && j < next.Length; j++)
            {
                // Example: a target at 10° with a last sample at 370° is one turn off with nothing
                // left over. A target at 10° with a sample at 200° rounds to one turn but lies
                // 170° away from it, so it is not the same winding and the whole target is left.
                float turn = MathF.Round((next[j] - samples[j]) / 360f);
                if (MathF.Abs(next[j] - samples[j] - 360f * turn) > WindingToleranceDeg) // Not the same winding at all
                {
                    return false;
                }

                // An axis already on its path counts as no turn; the target is off only when some
                // axis is one or more whole turns away.
                turns |= MathF.Abs(turn) >= 1;
            }

            if (!turns || !putOnPath)
            {
                return turns;
            }

            for (int j = 0; j < samples.Length && j < next.Length; j++)
            {
                // Every axis moves by its own whole number of turns, so the target ends within the
                // tolerance of its last sample.
                samples[j] += 360f * MathF.Round((next[j] - samples[j]) / 360f);
            }

            return true;
        }

        private static bool SameValues(float[] a, float[] b)
        {
            // Exact comparison: kept joints must be bit-for-bit equal, and a NaN never equals
            // anything.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Expand a FlowResult into its containing commands and flatten IFELSE/WHILE into plain command lists
        /// </summary>
        /// <param name="flow"></param>
        /// <param name="commands"></param>
        private void AddFlowResult(IFlow flow, ref List<ICommand> commands)
        {
            if (flow == null)
            {
                return;
            }

            // Only the IF branch of an IfElse is added, and a WHILE body once; End and any other
            // flow type add nothing. Nested flow inside a branch or body is expanded the same way.
            switch (flow.Type)
            {
                case CommandType.End:
                    break;
                case CommandType.IfElse:
                {
                    foreach (var inner in ((IfElse)flow).IfTrue.Commands)
                    {
                        if (inner.Category == CommandCategory.Flow) AddFlowResult((IFlow)inner, ref commands);
                        else commands.Add(inner);
                    }
                    break;
                }
                case CommandType.While:
                {
                    foreach (var inner in ((While)flow).Body.Commands)
                    {
                        if (inner.Category == CommandCategory.Flow) AddFlowResult((IFlow)inner, ref commands);
                        else commands.Add(inner);
                    }
                    break;
                }
                default:
                    return;
            }
        }

        // --- Programs with logical coordination --------------------------------------------------
        //
        // IF and WHILE are flattened into one stream of commands for the simulation, so every way through them is
        // checked on its own afterwards.

        private static bool HasFlow(IReadOnlyList<ICommand> commands)
        {
            // Recurses into nested tasks; an IF or WHILE anywhere at that depth answers true.
            foreach (var command in commands)
            {
                if (command is IfElse or While)
                {
                    return true;
                }

                if (command is Task task && HasFlow(task.Commands))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A loop without a body reads as an empty list.
        /// </summary>
        private static IReadOnlyList<ICommand> BodyOf(While loop) => (IReadOnlyList<ICommand>)loop.Body?.Commands ?? Array.Empty<ICommand>();

        /// <summary>
        /// Only groups with at least one motion count, matching the groups the simulation keeps.
        /// </summary>
        private static bool HasMotions(IMotionGroup group)
            => group is PTPMotionGroup { PTPMotions: { Length: > 0 } } or CPMotionGroup { CPMotions: { Length: > 0 } };

        /// <summary>
        /// True when some way through the list reaches a motion: a group with motions, an IF with
        /// motion in either branch, or a loop or task with motion inside.
        /// </summary>
        private static bool HasMotion(IReadOnlyList<ICommand> commands)
        {
            foreach (var command in commands)
            {
                // The stacked case labels each carry their own when guard, and any one that
                // matches returns true.
                switch (command)
                {
                    case IMotionGroup group when HasMotions(group):
                    case IfElse branch when HasMotion(branch.IfTrue.Commands) || HasMotion(branch.IfFalse.Commands):
                    case While loop when HasMotion(BodyOf(loop)):
                    case Task nested when HasMotion(nested.Commands):
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// What comes after a list of commands: the rest of the list it sits in, and what comes after that; for a loop,
        /// the loop itself.
        /// </summary>
        private sealed class FlowContinuation
        {
            /// <summary>
            /// Where to resume: the list and the index after the command that was entered.
            /// </summary>
            public IReadOnlyList<ICommand> List;
            public int Index;
            /// <summary>
            /// Set for the end of a loop body, whose List is null; reaching it means the body may
            /// run again.
            /// </summary>
            public While Loop;
            public FlowContinuation Next;
        }

        /// <summary>
        /// Collects the first motion groups reachable from list[index]: a path ends at its first
        /// group, both IF branches are followed, a loop body is both entered and skipped, and
        /// running out of a list continues with what follows it. reentered lets each loop body be
        /// walked again only once, so loops cannot recurse without end.
        /// </summary>
        private static void CollectEntries(IReadOnlyList<ICommand> list, int index, FlowContinuation next, List<IMotionGroup> found, HashSet<While> reentered)
        {
            for (int i = index; i < list.Count; i++)
            {
                switch (list[i])
                {
                    case IMotionGroup group when HasMotions(group):
                        // Each group appears once, even when several paths reach it.
                        if (!found.Contains(group)) found.Add(group);
                        return;
                    case IfElse branch:
                        var after = new FlowContinuation { List = list, Index = i + 1, Next = next };
                        CollectEntries(branch.IfTrue.Commands, 0, after, found, reentered);
                        CollectEntries(branch.IfFalse.Commands, 0, after, found, reentered);
                        return;
                    case While loop:
                        var exit = new FlowContinuation { List = list, Index = i + 1, Next = next };
                        CollectEntries(BodyOf(loop), 0, new FlowContinuation { Loop = loop, Next = exit }, found, reentered);
                        CollectEntries(list, i + 1, next, found, reentered); // Or not run at all, when the condition is false to begin with
                        return;
                    case Task nested:
                        CollectEntries(nested.Commands, 0, new FlowContinuation { List = list, Index = i + 1, Next = next }, found, reentered);
                        return;
                }
            }

            if (next == null)
            {
                return;
            }

            if (next.Loop != null)
            {
                // First time at this loop's end: its body is walked again, as a repeated
                // iteration.
                if (reentered.Add(next.Loop))
                {
                    CollectEntries(BodyOf(next.Loop), 0, next, found, reentered);
                }

                if (next.Next != null)
                {
                    // Then past the loop; a continuation without a list reads as empty.
                    CollectEntries(next.Next.List ?? Array.Empty<ICommand>(), next.Next.Index, next.Next.Next, found, reentered);
                }
            }
            else
            {
                CollectEntries(next.List, next.Index, next.Next, found, reentered);
            }
        }

        /// <summary>The first motion groups a path can reach going forward through a command list.</summary>
        private static List<IMotionGroup> Entries(IReadOnlyList<ICommand> list, int index, FlowContinuation next)
        {
            var found = new List<IMotionGroup>();
            CollectEntries(list, index, next, found, new HashSet<While>(ReferenceEqualityComparer.Instance));
            return found;
        }

        /// <summary>The sample the robot is left at by a group.</summary>
        private static SimulationData EndSample(IMotionGroup group)
        {
            // Null when the group has no solution.
            if (group?.SimulationData == null || group.SimulationData.Length == 0)
            {
                return null;
            }

            var end = group.SimulationData[^1];
            // The last sample where there are samples, otherwise the target itself.
            return end?.InterpolatedData is { Length: > 0 } ? end.InterpolatedData[^1] : end;
        }

        /// <summary>
        /// Out of reach or colliding on any axis.
        /// </summary>
        private static bool Flagged(SimulationData sample) => Utility.BooleanSum(sample.IsOutOfReach) || Utility.BooleanSum(sample.IsColliding);

        /// <summary>A joint move to where the robot was left.</summary>
        private static PTPMotionGroup StartAt(IMotionGroup group, SimulationData end)
            => new()
            {
                Base = group.Base,
                ToolID = group.ToolID,
                Interpolation = "",
                PTPMotions = [new Axis { Target = new JointTarget((float[])end.JointData.AxisValues.Clone(), 100f) { ExternalAxisValues = end.JointData.ExternalAxisValues is { Length: > 0 } e ? (float[])e.Clone() : Array.Empty<float>() } }]
            };

        /// <summary>A copy of a group holding only its first motion.</summary>
        private static IMotionGroup FirstMotionOf(IMotionGroup group)
        {
            // Only the first motion is copied; a motion of another type is passed on as it is.
            static IMotion Copy(IMotion motion) => motion switch
            {
                LIN l => new LIN { Target = new(l.Target), Data = l.Data },
                PTP p => new PTP { Target = new(p.Target), Data = p.Data },
                Axis a => new Axis { Target = new(a.Target), Data = a.Data },
                Circular c => new Circular(c.Targets.Select(t => new CartesianTarget(t)).ToArray()) { Data = c.Data },
                _ => motion
            };

            // Any other group type gives null, and the segment into it is not checked.
            return group switch
            {
                PTPMotionGroup p => new PTPMotionGroup { Base = p.Base, ToolID = p.ToolID, Interpolation = p.Interpolation, PTPMotions = [Copy(p.PTPMotions[0])] },
                CPMotionGroup c => new CPMotionGroup { Base = c.Base, ToolID = c.ToolID, Interpolation = c.Interpolation, CPMotions = [Copy(c.CPMotions[0])] },
                _ => null
            };
        }

        /// <summary>
        /// Gathers the samples of a side run's motion groups into one container for the flow
        /// command: flow checks, the added starting joint move and non-motion containers are left
        /// out, as are null entries.
        /// </summary>
        private static SimulationDataContainer FlowContainer(ICommand flow, string description, List<SimulationDataContainer> run, IMotionGroup start)
        {
            var samples = new List<SimulationData>();

            if (run != null)
            {
                foreach (var container in run)
                {
                    if (container.IsFlowCheck || (start != null && ReferenceEquals(container.Command, start))
                        || container.Command is not IMotionGroup)
                    {
                        continue;
                    }

                    samples.AddRange(container.SimulationData.Where(s => s != null));
                }
            }

            return new SimulationDataContainer(flow, samples.ToArray()) { FlowCheck = description };
        }

        /// <summary>
        /// The keyword followed by the condition's name and its state, used in every description of
        /// a check.
        /// </summary>
        private static string Describe(string keyword, Variable condition) => $"{keyword} {condition.Name} == {condition.State}";

        /// <summary>
        /// Simulates the ways through IF and WHILE on their own, together with the moves from their ends into what follows.
        /// Returns the group the robot is left at.
        /// </summary>
        private async Task<IMotionGroup> CheckFlow(IReadOnlyList<ICommand> list, IMotionGroup last, FlowContinuation after, IKinematicSolverSettings settings, List<SimulationDataContainer> checks)
        {
            // Walks the list in order, keeping in last the group the robot was left at: a motion
            // group with samples moves it, while IF, WHILE and nested tasks are entered with a
            // continuation for what follows them.
            for (int i = 0; i < list.Count; i++)
            {
                var command = list[i];

                if (command is IMotionGroup motion)
                {
                    // Groups without samples, such as those dropped for having no motions, do not
                    // move the robot.
                    if (EndSample(motion) != null) last = motion;
                    continue;
                }

                var next = new FlowContinuation { List = list, Index = i + 1, Next = after };

                switch (command)
                {
                    case IfElse branch:
                    {
                        var name = Describe("IF", branch.Condition);
                        IMotionGroup elseLast = last; // An IF with no ELSE leaves the robot where it was
                        // Only an ELSE that moves is simulated; its run starts with a joint move
                        // to where the robot was left, unless that end is out of reach or
                        // colliding.
                        if (HasMotion(branch.IfFalse.Commands))
                        {
                            var at = EndSample(last);
                            var start = last != null && at != null && !Flagged(at) ? StartAt(last, at) : null;

                            // The ELSE code is simulated on its own, from the robot's last position where that can be reached
                            var ELSE = new Task { TaskType = TaskType.SimulateTask, Name = "ELSE of " + name };
                            if (start != null)
                            {
                                ELSE.Commands.Add(start);
                            }

                            ELSE.Commands.AddRange(branch.IfFalse.Commands);

                            // A failing side run is recorded as an error check and gives null.
                            var elseRun = await SimulateSide(branch, ELSE, settings, "the ELSE of " + name, checks);
                            if (elseRun != null)
                            {
                                checks.Add(FlowContainer(branch, "the ELSE of " + name, elseRun, start));
                                // Flow nested inside the ELSE is checked too, starting from the
                                // added joint move or else from the previous group.
                                elseLast = await CheckFlow(branch.IfFalse.Commands, start ?? last, next, settings, checks);
                            }
                            else
                            {
                                elseLast = null; // This way could not be simulated at all
                            }
                        }

                        // When the ELSE has no motion, elseLast is still the group before the IF,
                        // so this checks the way that skips the IF branch; nothing is checked when
                        // neither branch moves.
                        if (elseLast != null && (HasMotion(branch.IfFalse.Commands) || HasMotion(branch.IfTrue.Commands)))
                        {
                            // Every group the code after the IF can start with, including those
                            // inside following IF and WHILE commands.
                            foreach (var entry in Entries(list, i + 1, after))
                            {
                                await CheckSegment(branch, "the move from the end of the ELSE of " + name + " into what follows", elseLast, entry, settings, checks);
                            }
                        }

                        // The IF branch was already simulated by the main run, where it is
                        // flattened in; only the flow inside it is checked here.
                        var thenLast = await CheckFlow(branch.IfTrue.Commands, last, next, settings, checks);
                        if (HasMotion(branch.IfFalse.Commands))
                        {
                            WarnWholeTurn(branch, name, EndSample(thenLast), EndSample(elseLast), checks);
                        }

                        // What follows continues from the IF branch's end, as it does in the main
                        // simulation.
                        last = thenLast;
                        break;
                    }
                    case While loop:
                    {
                        var name = Describe("WHILE", loop.Condition);
                        // Kept as the position when the body never runs.
                        var elseLast = last; // The body may not run at all
                        var loopEnd = new FlowContinuation { Loop = loop, Next = next };
                        // The body is walked with a continuation that leads back to its start, so
                        // nested flow sees its possible successors.
                        var bodyLast = await CheckFlow(BodyOf(loop), last, loopEnd, settings, checks);

                        if (HasMotion(BodyOf(loop)))
                        {
                            foreach (var entry in Entries(BodyOf(loop), 0, loopEnd))
                            {
                                // From the body's end back to whatever the next iteration starts
                                // with.
                                await CheckSegment(loop, "the way back to the top of " + name, bodyLast, entry, settings, checks);
                            }

                            // From before the loop straight into what follows, for a condition
                            // that is false on entry.
                            foreach (var entry in Entries(list, i + 1, after))
                            {
                                await CheckSegment(loop, name + " run zero times, the move into what follows", elseLast, entry, settings, checks);
                            }
                        }

                        last = bodyLast;
                        break;
                    }
                    case Task task:
                        last = await CheckFlow(task.Commands, last, next, settings, checks);
                        break;
                }
            }

            return last;
        }

        /// <summary>
        /// Simulates one way on its own; where that fails, the failure is recorded as a check and <c>null</c> returned.
        /// </summary>
        private async Task<List<SimulationDataContainer>> SimulateSide(ICommand flow, Task side, IKinematicSolverSettings settings, string description, List<SimulationDataContainer> checks)
        {
            try
            {
                // A side run is a full simulation of its own, path-turn repeats included.
                return await SimulateTask(side, settings, null, 0);
            }
            catch (Exception exception)
            {
                // The exception is logged and recorded as a check rather than passed on, so the
                // other checks still run.
                Logging.WriteLine($"Could not simulate {description}: {exception.Message}");
                checks.Add(new SimulationDataContainer(flow) { FlowError = $"{description} could not be simulated ({exception.Message})" });
                return null;
            }
        }

        private async System.Threading.Tasks.Task CheckSegment(ICommand flow, string description, IMotionGroup from, IMotionGroup target, IKinematicSolverSettings settings, List<SimulationDataContainer> checks)
        {
            var at = EndSample(from);
            var entry = FirstMotionOf(target);
            // Nothing is checked from an unknown, unsolved, unreachable or colliding end, nor into
            // a group that is neither a joint nor a Cartesian group.
            if (from == null || at == null || Flagged(at) || entry == null)
            {
                return;
            }

            // A two-command task: a joint move to the end sample, then the first motion of the
            // target group.
            var start = StartAt(from, at);
            var path = new Task { TaskType = TaskType.SimulateTask, Name = description };
            path.Commands.Add(start);
            path.Commands.Add((ICommand)entry);

            var simulated = await SimulateSide(flow, path, settings, description, checks);
            if (simulated != null)
            {
                // The starting joint move is left out of the recorded samples.
                checks.Add(FlowContainer(flow, description, simulated, start));
            }
        }

        /// <summary>
        /// Warns where the IF and ELSE branches end whole turns apart on an axis, since what follows is simulated from the IF branch's end.
        /// </summary>
        private static void WarnWholeTurn(IfElse branch, string name, SimulationData ifEnd, SimulationData elseEnd, List<SimulationDataContainer> checks)
        {
            // No warning when either end is missing, out of reach or colliding.
            if (ifEnd?.JointData?.AxisValues is not { } firstValues || elseEnd?.JointData?.AxisValues is not { } secondValues || Flagged(ifEnd) || Flagged(elseEnd))
            {
                return;
            }

            for (int i = 0; i < Math.Min(firstValues.Length, secondValues.Length); i++)
            {
                float turn = firstValues[i] - secondValues[i];
                // A difference over half a turn and within 1° of a whole number of turns. Example:
                // 360.4° leaves a remainder of 0.4° and warns of 1 turn; 200° leaves -160° and
                // does not warn.
                if (MathF.Abs(turn) > 180f && MathF.Abs(MathF.IEEERemainder(turn, 360f)) < 1f)
                {
                    checks.Add(new SimulationDataContainer(branch)
                    {
                        FlowWarning = $"the branches of {name} end {MathF.Round(turn / 360f):0} turn(s) apart on A{i + 1}: what follows ENDIF is simulated from the IF branch's end"
                    });
                    // Only the first such axis is reported.
                    return;
                }
            }
        }

        /// <summary>
        /// The frames that precede the inverse kinematics for a base frame and a tool.
        /// </summary>
        protected (Matrix4x4 MachineFrame, Matrix4x4 Positioner, Matrix4x4 PositionerInv) GetIkPreamble(Matrix4x4 baseFrameMatrix, Matrix4x4 tcpMatrix)
        {
            // The fourth value, the tool frame's inverse, is dropped.
            var r = GetIkPreambleWithToolInverse(baseFrameMatrix, tcpMatrix);
            return (r.MachineFrame, r.Positioner, r.PositionerInv);
        }

        /// <summary>
        /// Same as GetIkPreamble, with the tool frame and its inverse as well. Results are cached per base frame and tool.
        /// </summary>
        internal (Matrix4x4 MachineFrame, Matrix4x4 Positioner, Matrix4x4 PositionerInv, Matrix4x4 ToolToComp) GetIkPreambleWithToolInverse(Matrix4x4 baseFrameMatrix, Matrix4x4 tcpMatrix)
        {
            // A reference into this thread's own slot, so the assignments below update it.
            ref var last = ref _ikPreambleLastHit;

            // The slot is static and shared by all solver instances on the thread, so the owner
            // must match as well as both matrices.
            if (ReferenceEquals(last.Owner, this) && last.BaseFrame == baseFrameMatrix && last.Tcp == tcpMatrix)
            {
                return last.Table;
            }

            var key = (baseFrameMatrix, tcpMatrix);
            // On a dictionary hit the thread slot is refreshed, so the next identical call on this
            // thread skips the dictionary.
            if (_ikPreambleCache.TryGetValue(key, out var hit))
            {
                last = (this, baseFrameMatrix, tcpMatrix, hit);
                return hit;
            }

            // The base frame as Euler values: X, Y and Z a translation, A, B and C angles in
            // degrees, turned into radians below.
            var rZero = new Euler(baseFrameMatrix);
            float scaleZero = (float)Math.PI * rZero.A / 180f;
            float rotateZero = (float)Math.PI * rZero.B / 180f;
            float pivotZero = (float)Math.PI * rZero.C / 180f;
            // Starts at the translation with world axes, then turns about its own Z by A, its new
            // Y by B and its new X by C.
            var frameCs = new CoordinateSystem(new Vector3(rZero.X, rZero.Y, rZero.Z), new Vector3(1, 0, 0), new Vector3(0, 1, 0), true);
            var rotateAZero = Transform.Rotation(scaleZero, frameCs.ZAxis, frameCs.Origin);
            frameCs.Transform(rotateAZero);
            var rotateBZero = Transform.Rotation(rotateZero, frameCs.YAxis, frameCs.Origin);
            frameCs.Transform(rotateBZero);
            var rotateCZero = Transform.Rotation(pivotZero, frameCs.XAxis, frameCs.Origin);
            frameCs.Transform(rotateCZero);

            // Rebuilt from the turned frame's origin and its X and Y axes.
            var machineToWorldRZero = new CoordinateSystem(frameCs.Origin, frameCs.XAxis, frameCs.YAxis, true);

            // The tool frame is rebuilt the same way from its own Euler values.
            var rToolZero = new Euler(new CoordinateSystem(tcpMatrix));
            float scaleToolZero = (float)Math.PI * rToolZero.A / 180f;
            float rotateToolZero = (float)Math.PI * rToolZero.B / 180f;
            float pivotToolZero = (float)Math.PI * rToolZero.C / 180f;
            var frameCsTool = new CoordinateSystem(new Vector3(rToolZero.X, rToolZero.Y, rToolZero.Z), new Vector3(1, 0, 0), new Vector3(0, 1, 0), true);
            var rotateAToolZero = Transform.Rotation(scaleToolZero, frameCsTool.ZAxis, frameCsTool.Origin);
            frameCsTool.Transform(rotateAToolZero);
            var rotateBToolZero = Transform.Rotation(rotateToolZero, frameCsTool.YAxis, frameCsTool.Origin);
            frameCsTool.Transform(rotateBToolZero);
            var rotateCToolZero = Transform.Rotation(pivotToolZero, frameCsTool.XAxis, frameCsTool.Origin);
            frameCsTool.Transform(rotateCToolZero);

            var toolToCompensation = frameCsTool.GetMatrix4x4;
            // The inverse of the rebuilt tool frame, stored as the fourth value.
            Matrix4x4.Invert(toolToCompensation, out var compensationToTool);

            // Stored by position: the rebuilt base frame, the frame rebuilt from it, the rebuilt
            // tool frame and its inverse.
            hit = (frameCs.GetMatrix4x4, machineToWorldRZero.GetMatrix4x4, toolToCompensation, compensationToTool);
            _ikPreambleCache[key] = hit;
            last = (this, baseFrameMatrix, tcpMatrix, hit);
            return hit;
        }

        // Warm the bounding-box caches of every mesh a collision check touches
        private static void WarmBoundingBoxCaches(IRobotProperties props)
        {
            // Every mesh a check can touch: collision and robot geometry, the cell, each tool and
            // each external axis's geometry.
            if (props.CollisionGeometry is not null)
            {
                foreach (var mesh in props.CollisionGeometry)
                {
                    WarmPolyMesh(mesh);
                }
            }

            if (props.Geometry is not null)
            {
                foreach (var mesh in props.Geometry)
                {
                    WarmPolyMesh(mesh);
                }
            }

            WarmPolyMesh(props.CellGeometry);

            foreach (var tool in props.ToolDictionary.Values)
            {
                WarmPolyMesh(tool.ToolGeometry);
            }

            if (props.ExternalAxes is not null)
            {
                foreach (var ext in props.ExternalAxes)
                {
                    if (ext.Geometry is not null)
                    {
                        foreach (var mesh in ext.Geometry)
                        {
                            WarmPolyMesh(mesh);
                        }
                    }
                }
            }

            if (props.Geometry is not null)
            {
                SelfCollisionPairs.Get(props); // Must wait until static meshes are warmed
            }
        }

        internal static void WarmPolyMesh(PolyMesh polyMesh)
        {
            if (polyMesh is null) return;

            for (int i = 0; i < polyMesh.CollisionConvexHull.Count; i++)
            {
                // Reading the property is all that is needed; its value is discarded.
                _ = polyMesh.CollisionConvexHull[i].LocalBoundingBox;
                polyMesh.CollisionConvexHull[i].GetSoaVertices(8);
            }
        }

        private static float[] ArcBlockLengths(Circular circle)
        {
            // Only a three-target arc has block lengths.
            if (circle.Targets.Length != 3)
            {
                return null;
            }

            var middle = circle.Targets[1].Position.GetOrigin();
            // Built through the three targets in order; the middle target splits the arc into the
            // two blocks.
            var arc = new Arc(circle.Targets[0].Position.GetOrigin(), middle, circle.Targets[2].Position.GetOrigin(), float.MaxValue, 0);

            if (!arc.IsValid)
            {
                return null;
            }

            // lambda is the middle target's place along the arc. Example: lambda 0.4 on an arc 100
            // mm long gives blocks of 40 mm and 60 mm.
            float lambda = arc.ParameterOf(middle);
            float total = arc.GetLength();

            return [total * lambda, total * (1 - lambda)];
        }

        /// <summary>
        /// Whether two samples share their position, joints and external axes within 0.01.
        /// </summary>
        protected static bool IsDegenerateSegment(SimulationData previous, SimulationData current)
        {
            // Written as a negated <= so that a NaN distance counts as moving.
            if (!(Vector3.Distance(previous.CartesianData.Position.GetOrigin(), current.CartesianData.Position.GetOrigin()) <= 0.01f))
            {
                return false;
            }

            float[] previousAxes = previous.JointData?.AxisValues;
            float[] currentAxes = current.JointData?.AxisValues;
            // Missing joints skip the joint comparison; only the axes both samples have are
            // compared.
            if (previousAxes != null && currentAxes != null)
            {
                for (int i = 0; i < currentAxes.Length && i < previousAxes.Length; i++)
                {
                    if (!(MathF.Abs(currentAxes[i] - previousAxes[i]) <= 0.01f))
                    {
                        return false;
                    }
                }
            }

            float[] previousExternal = previous.CartesianData.ExternalAxisValues;
            float[] currentExternal = current.CartesianData.ExternalAxisValues;
            if (previousExternal != null && currentExternal != null)
            {
                for (int i = 0; i < currentExternal.Length && i < previousExternal.Length; i++)
                {
                    float delta = MathF.Abs(currentExternal[i] - previousExternal[i]);
                    // NaN external values are ignored, so an axis without a value never makes a
                    // segment count as moving.
                    if (!float.IsNaN(delta) && delta > 0.01f)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The time of a Cartesian move between two positions with a trapezoidal velocity profile, starting from a
        /// carried speed of 0 and ending at rest.
        /// </summary>
        /// <param name="previousPosition">The previous position.</param>
        /// <param name="currentPosition">The current position, with its programmed speed.</param>
        /// <returns>Returns the time it will take to transition to the next position.</returns>
        public virtual float CalculateCartesianTime(CartesianTarget previousPosition, CartesianTarget currentPosition)
        {
            // A carried speed of 0 without blending: the move accelerates from rest and stops at
            // the end.
            return CalculateCartesianTime(previousPosition, currentPosition, 0f, false, out _);
        }

        /// <summary>The time over the straight distance between the two positions.</summary>
        public virtual float CalculateCartesianTime(CartesianTarget previousPosition, CartesianTarget currentPosition, float previousCartesianSpeed,
            bool blending, out float exitCartesianSpeed)
            => CalculateCartesianTime(previousPosition, currentPosition, Vector3.Distance(previousPosition.Position.GetOrigin(), currentPosition.Position.GetOrigin()), previousCartesianSpeed, blending, out exitCartesianSpeed);

        /// <summary>
        /// The time over a given path length, mm. <paramref name="currentPosition"/> is read for its programmed speed alone.
        /// A negative <paramref name="previousCartesianSpeed"/> starts at the programmed speed; when <paramref name="blending"/>
        /// the move continues into the next one, otherwise it stops.
        /// </summary>
        public virtual float CalculateCartesianTime(CartesianTarget previousPosition, CartesianTarget currentPosition,
            float pathLength, float previousCartesianSpeed, bool blending, out float exitCartesianSpeed)
        {
            // Lengths are in mm and speeds in m/s, so the distance is taken in metres.
            float distance = pathLength / 1000.0f;
            float currentSpeed = currentPosition.Speed[0];

            // A negative carried speed means the move starts already at its programmed speed.
            if (previousCartesianSpeed < 0)
            {
                previousCartesianSpeed = currentSpeed;
            }

            // No distance or no speed takes no time and ends at rest.
            if (distance <= 0 || currentSpeed <= 0)
            {
                exitCartesianSpeed = 0.0f;
                return 0.0f;
            }

            // The move cannot start faster than it is programmed.
            float maxSpeed = MathF.Min(previousCartesianSpeed, currentSpeed);

            float time;
            if (blending)
            {
                // The distance to accelerate from the start speed to the programmed speed at 5
                // m/s², (v² - v0²)/(2·5). Example: from 0 to 1 m/s takes 0.1 m, so over 0.5 m the
                // move takes 0.2 s to accelerate plus 0.4 s at speed, 0.6 s, and leaves at 1 m/s.
                float blendingDistance = (currentSpeed * currentSpeed - maxSpeed * maxSpeed) / 10f;
                if (distance >= blendingDistance)
                {
                    float timeToMaxSpeed = (currentSpeed - maxSpeed) / 5f;
                    float remainingDistance = distance - blendingDistance;
                    time = timeToMaxSpeed + remainingDistance / currentSpeed;
                    exitCartesianSpeed = currentSpeed;
                }
                else
                {
                    // Too short to reach the programmed speed, so it leaves at the speed reached.
                    // Example: from rest over 0.05 m it reaches sqrt(0.5), about 0.71 m/s, after
                    // about 0.14 s.
                    exitCartesianSpeed = MathF.Sqrt(maxSpeed * maxSpeed + 10f * distance);
                    exitCartesianSpeed = MathF.Min(exitCartesianSpeed, currentSpeed);
                    time = (exitCartesianSpeed - maxSpeed) / 5f;
                }
            }
            else
            {
                float blendingDistance = (currentSpeed * currentSpeed - maxSpeed * maxSpeed) / 10f;
                // Stopping from the programmed speed at 5 m/s² takes v²/10 metres.
                float decelDistance = currentSpeed * currentSpeed / 10f;

                // Long enough to accelerate, cruise and stop. Example: 1 m/s from rest over 0.5 m
                // takes 0.2 s up, 0.3 m at speed for 0.3 s and 0.2 s down, 0.7 s.
                if (distance >= blendingDistance + decelDistance)
                {
                    float timeToMaxSpeed = (currentSpeed - maxSpeed) / 5f;
                    float timeToStop = currentSpeed / 5f;
                    float remainingDistance = distance - blendingDistance - decelDistance;
                    time = timeToMaxSpeed + remainingDistance / currentSpeed + timeToStop;
                }
                else
                {
                    // Too short: a triangle whose peak v satisfies v² = 5·d + v0²/2, from speeding
                    // up and slowing down at the same rate. Example: 0.1 m from rest peaks at
                    // about 0.71 m/s and takes about 0.28 s.
                    float peakComponent = 5f * distance + maxSpeed * maxSpeed / 2f;
                    float peakSpeed = MathF.Sqrt(MathF.Max(0f, peakComponent));
                    peakSpeed = MathF.Min(peakSpeed, currentSpeed);

                    var acc = (peakSpeed - maxSpeed) / 5f; // 5 m/s²
                    var dec = peakSpeed / 5f; // 5 m/s²
                    
                    time = acc + dec;
                }
                // Without blending the move always ends at rest.
                exitCartesianSpeed = 0.0f;
            }

            return time;
        }

        /// <summary>
        /// The same profile for a general quantity, such as an axis angle, with its own
        /// acceleration (250 per second squared by default); returns the time and the speed the
        /// move leaves with. Example: 90 at a peak of 180 per second, starting at 180 and blending,
        /// needs no ramp and takes 0.5 s, leaving at 180.
        /// </summary>
        protected (float time, float exitSpeed) CalculateTrapezoidalTime(float distance, float maxSpeed, float initialSpeed, bool blending, float acceleration = 250.0f)
        {
            if (distance <= 0)
            {
                // No distance or no speed: no time, ending at rest.
                return (0.0f, 0.0f);
            }

            if (maxSpeed <= 0)
            {
                return (0.0f, 0.0f);
            }

            // The start speed is capped at the peak.
            initialSpeed = MathF.Min(initialSpeed, maxSpeed);

            float time;
            float exitSpeed;

            if (blending)
            {
                float blendingDistance = (maxSpeed * maxSpeed - initialSpeed * initialSpeed) / (2f * acceleration);
                if (distance >= blendingDistance)
                {
                    float timeToMaxSpeed = (maxSpeed - initialSpeed) / acceleration;
                    float remainingDistance = distance - blendingDistance;

                    time = timeToMaxSpeed + remainingDistance / maxSpeed;
                    exitSpeed = maxSpeed;
                }
                else
                {
                    // Too short to reach the peak while blending. Example: 10 from rest at 250
                    // reaches sqrt(5000), about 70.7, after about 0.28 s.
                    exitSpeed = MathF.Sqrt(initialSpeed * initialSpeed + 2f * acceleration * distance);
                    exitSpeed = MathF.Min(exitSpeed, maxSpeed);
                    time = (exitSpeed - initialSpeed) / acceleration;
                }
            }
            else
            {
                float blendingDistance = (maxSpeed * maxSpeed - initialSpeed * initialSpeed) / (2f * acceleration);
                float decelDistance = maxSpeed * maxSpeed / (2f * acceleration);

                if (distance >= blendingDistance + decelDistance)
                {
                    float timeToMaxSpeed = (maxSpeed - initialSpeed) / acceleration;
                    float timeToStop = maxSpeed / acceleration;
                    float remainingDistance = distance - blendingDistance - decelDistance;

                    time = timeToMaxSpeed + remainingDistance / maxSpeed + timeToStop;
                }
                else
                {
                    // The triangle's peak v satisfies v² = a·d + v0²/2, from speeding up and
                    // slowing down at the same rate a.
                    var triangularComponent = acceleration * distance + initialSpeed * initialSpeed / 2f;
                    var triangularPeak = MathF.Sqrt(MathF.Max(0f, triangularComponent));
                    triangularPeak = MathF.Min(triangularPeak, maxSpeed);

                    var acc = (triangularPeak - initialSpeed) / acceleration;
                    var dec = triangularPeak / acceleration;
                    
                    time = acc + dec;
                }
                exitSpeed = 0.0f;
            }

            return (time, exitSpeed);
        }

        /// <summary>
        /// The explicit time of a motion, read from its <c>TimeStamp</c> parameter in seconds.
        /// </summary>
        private static bool TryGetExplicitTime(IMotion motion, out float time)
        {
            // time is 0 whenever false is returned; the invariant culture makes "1.5" read as 1.5
            // s on every machine.
            time = 0;
            return motion?.Data?.Data is { } data
                && data.TryGetValue("TimeStamp", out var value)
                && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out time);
        }

        /// <summary>
        /// The fraction of a move's distance covered at a fraction of its time, for a trapezoidal profile with the given
        /// start and end speed factors whose average speed is <paramref name="averageSpeedFactor"/> of the peak.
        /// Without an average factor the symmetric profile is used.
        /// </summary>
        private float TrapezoidalPositionFraction(float timeFraction, float startSpeedFactor, float endSpeedFactor, float averageSpeedFactor)
        {
            // NaN means the move has no average factor, so the symmetric profile is used instead.
            if (float.IsNaN(averageSpeedFactor))
            {
                return TrapezoidalPositionFraction(timeFraction, startSpeedFactor, endSpeedFactor);
            }

            double t = Math.Clamp(timeFraction, 0f, 1f);
            double vs = Math.Clamp(startSpeedFactor, 0f, 1f);
            double ve = Math.Clamp(endSpeedFactor, 0f, 1f);
            double r = Math.Clamp(averageSpeedFactor, 0f, 1f);

            // Nothing limits the speed: the move runs at uniform speed
            double limited = (1 - vs) * (1 - vs) + (1 - ve) * (1 - ve);
            // An average at the peak, or start and end both at the peak, means uniform speed, so
            // position follows time.
            if (r >= 1 || limited <= 0)
            {
                return (float)t;
            }

            // The ramp durations that give the average speed
            double vMax = 1;
            // The ramps share one acceleration and lose exactly the distance that brings the
            // average to r: u(1 - vs) + d(1 - ve) = 2(1 - r). Example: vs = ve = 0 and r = 0.75
            // give u = d = 0.25.
            double u = (1 - vs) * (1 - r) * 2 / limited;
            double d = (1 - ve) * (1 - r) * 2 / limited;

            // Ramps that do not fit are replaced by a triangular profile with a lower peak
            if (u + d > 1)
            {
                // The lower peak vMax that keeps the average r when the ramps fill the whole time.
                // Example: vs = ve = 0 and r = 0.3 would need u = d = 0.7; instead vMax = 0.6 and
                // u = d = 0.5, which covers 0.3.
                var c = r * r - r * (vs + ve) + (vs * vs + ve * ve) / 2;
                vMax = r + Math.Sqrt(Math.Max(0, c));

                var peak = 2 * vMax - vs - ve;
                // Written as a negated test so that a NaN peak also falls back to uniform speed.
                if (!(peak > 0))
                {
                    return (float)t;
                }

                u = (vMax - vs) / peak;
                d = (vMax - ve) / peak;

                if (u < 0 || d < 0)
                {
                    return (float)t;
                }
            }

            double s;
            // Accelerating from vs towards vMax.
            if (t <= u && u > 0)
            {
                s = vs * t + (vMax - vs) * t * t / (2 * u);
            }
            else if (t <= 1 - d || !(d > 0))
            {
                // Cruising at vMax after the ramp-up, or with no ramp-down at all.
                s = (vs + vMax) * u / 2 + vMax * (t - u);
            }
            else
            {
                var tt = t - (1 - d);
                // Decelerating towards ve over the last d of the time.
                s = (vs + vMax) * u / 2 + vMax * (1 - u - d) + vMax * tt - (vMax - ve) * tt * tt / (2 * d);
            }

            // The whole distance covered, so the result is a fraction. Example: vs = ve = 0 and r
            // = 0.75 cover 0.75; at t = 0.1 the move has covered 0.02, a fraction of about 0.027.
            double traveled = (vs + vMax) * u / 2 + vMax * (1 - u - d) + (vMax + ve) * d / 2;
            if (!(traveled > 0))
            {
                return (float)t;
            }

            return (float)Math.Clamp(s / traveled, 0, 1);
        }

        /// <summary>
        /// Symmetric fallback: the ramps grow with how far below the peak the move starts and ends,
        /// capped so that together they take at most 0.8 of the time.
        /// </summary>
        private float TrapezoidalPositionFraction(float timeFraction, float startSpeedFactor, float endSpeedFactor)
        {
            // Clamp inputs to [0, 1] range
            timeFraction = MathF.Max(0, MathF.Min(1, timeFraction));
            float vs = MathF.Max(0, MathF.Min(1, startSpeedFactor));
            float ve = MathF.Max(0, MathF.Min(1, endSpeedFactor));

            // If both start and end speed factors are near 100%, the profile is linear (uniform speed)
            if (vs > 0.9f && ve > 0.9f)
            {
                // Within 10% of the peak at both ends, the move counts as uniform.
                return timeFraction;
            }

            // Ramp durations grow with the speed the move starts or ends below the peak
            float c = (1 - vs) * 0.5f;
            float b = (1 - ve) * 0.5f;

            float sum = c + b;
            if (sum > 0.8f)
            {
                // Example: starting and ending at rest gives ramps of 0.5 each, scaled to 0.4
                // each, which leaves 0.2 at the peak.
                float scale = 0.8f / sum;
                c *= scale;
                b *= scale;
            }

            float e = 1.0f - c - b;

            float fTime = timeFraction;

            float fraction;
            if (fTime <= c && c > 0f)
            {
                // Ramp-up phase
                float tNorm = fTime / c;
                // Distance covered so far on the ramp, with speed rising linearly from vs to 1
                // over the normalized time.
                fraction = c * (vs * tNorm + (1.0f - vs) * tNorm * tNorm / 2.0f);
            }
            else if (fTime <= (c + e))
            {
                // Constant velocity phase
                fraction = c * (1.0f + vs) / 2.0f + (fTime - c);
            }
            else
            {
                // Ramp-down phase
                float part1 = c * (1.0f + vs) / 2.0f;
                float part2 = e;
                float tNorm = b > 0f ? (fTime - c - e) / b : 1.0f;
                // Deceleration from 1 towards ve over the last b of the time.
                float part3 = b * (tNorm - (1.0f - ve) * tNorm * tNorm / 2.0f);
                
                fraction = part1 + part2 + part3;
            }

            // The whole distance is covered in one unit of normalized time
            float totalIntegral = c * (1.0f + vs) / 2.0f + e + b * (1.0f + ve) / 2.0f;
            
            // A total that is not positive falls back to the time fraction. Example: from rest to
            // rest with ramps of 0.4 the total is 0.2 + 0.2 + 0.2 = 0.6, by which the position is
            // divided.
            if (totalIntegral <= 0f)
            {
                return timeFraction;
            }

            // Return normalized position fraction
            return MathF.Max(0, MathF.Min(1, fraction / totalIntegral));
        }

        /// <summary>
        /// The joint speed, in percent, of a joint target.
        /// </summary>
        protected virtual float JointSpeedPercent(JointTarget target) => MathF.Min(target.Speed[0], 100f);

        /// <summary>
        /// The speed, in percent, of the external axes travelling in a move - 100% by default.
        /// </summary>
        protected virtual float ExternalAxisJointSpeedPercent(JointTarget target) => 100f;

        /// <summary>
        /// The ratio of a blended axis move's time to the given time, at most 1, leaving the move's speed factors as they were.
        /// </summary>
        private float AxisAverageSpeedFactor(SimulationData previous, SimulationData current, IRobotProperties props, bool fullSpeed, float time)
        {
            // No time means no ratio; NaN tells the interpolation to use the symmetric profile.
            if (!(time > 0f))
            {
                return float.NaN;
            }

            // CalculateAxisTime rewrites the start and end factors, so they are saved here and put
            // back after the call.
            float startSpeedFactor = current.StartSpeedFactor, endSpeedFactor = current.EndSpeedFactor;
            // Blending with no carried speeds, so the slowest axis runs at its peak throughout.
            float computed = CalculateAxisTimeWithExternal(previous, current, props.AxisSpeed, props.ExternalAxes, fullSpeed, null, true, null);
            current.StartSpeedFactor = startSpeedFactor; current.EndSpeedFactor = endSpeedFactor;
            return MathF.Min(1f, computed / time);
        }

        public virtual float CalculateAxisTime(SimulationData previousSimulationData,
           SimulationData currentSimulationData, float[] axisSpeed, bool fullSpeed = false,
           float[] previousAxisSpeeds = null, bool blending = false, float[] exitAxisSpeeds = null)
        {
            var previousPosition = previousSimulationData.JointData;
            var currentPosition = currentSimulationData.JointData;

            // Full speed ignores the programmed joint percent.
            float allowedSpeed = fullSpeed ? 100f : JointSpeedPercent(currentPosition);
            var longestTime = 0f;
            int longestIndex = 0;

            // Finds the axis that needs longest at its peak speed; on ties the lower index wins.
            // The loop runs over the previous position's axes.
            for (int i = 0; i < previousPosition.AxisValues.Length; i++)
            {
                var angleTransition = MathF.Abs(currentPosition.AxisValues[i] - previousPosition.AxisValues[i]);
                var maxSpeed = fullSpeed ? axisSpeed[i] : axisSpeed[i] * (allowedSpeed / 100f);
                var axisTime = maxSpeed > 0 ? angleTransition / maxSpeed : 0;

                if (axisTime > longestTime)
                {
                    longestTime = axisTime;
                    longestIndex = i;
                }
            }

            // The slowest axis sets the movement time with a trapezoidal profile
            var angle = MathF.Abs(currentPosition.AxisValues[longestIndex] - previousPosition.AxisValues[longestIndex]);
            var peakSpeed = fullSpeed ? axisSpeed[longestIndex] : axisSpeed[longestIndex] * (allowedSpeed / 100f);
            // The slowest axis starts at the speed it carried from the previous move. Without any
            // carried speeds it starts at its peak, so the move has no ramp-up; a carried array
            // too short for this axis gives 0.
            var seed = previousAxisSpeeds != null && longestIndex < previousAxisSpeeds.Length ? previousAxisSpeeds[longestIndex] : 0f;
            if (previousAxisSpeeds == null)
            {
                seed = peakSpeed;
            }

            // Example: 90° at 180°/s from rest without blending: speeding up and slowing down
            // would each take 64.8°, more than 90° together, so a triangle peaking at sqrt(250·90)
            // = 150°/s takes 1.2 s.
            var (time, exitSpeed) = CalculateTrapezoidalTime(angle, peakSpeed, seed, blending);

            if (peakSpeed > 0)
            {
                // Both factors are relative to the slowest axis's peak and capped at 1; a zero
                // peak leaves them unchanged.
                currentSimulationData.StartSpeedFactor = MathF.Min(seed / peakSpeed, 1f);
                currentSimulationData.EndSpeedFactor = MathF.Min(exitSpeed / peakSpeed, 1f);
            }

            // The other axes leave at the speed their travel over the movement time gives them
            if (exitAxisSpeeds != null)
            {
                for (int i = 0; i < exitAxisSpeeds.Length && i < previousPosition.AxisValues.Length; i++)
                {
                    if (i == longestIndex)
                    {
                        // The slowest axis leaves at its profile's exit speed.
                        exitAxisSpeeds[i] = exitSpeed;
                    }
                    else if (blending && time > 0f)
                    {
                        var delta = MathF.Abs(currentPosition.AxisValues[i] - previousPosition.AxisValues[i]);
                        // Every other axis continues at its average speed over the move when the
                        // move blends, and stops otherwise.
                        exitAxisSpeeds[i] = delta / time;
                    }
                    else
                    {
                        exitAxisSpeeds[i] = 0f;
                    }
                }
            }

            return time;
        }

        /// <summary>
        /// Calculate the time for external axes motion
        /// </summary>
        public float CalculateExternalAxisTime(float[] previousPosition, float[] currentPosition, ExternalAxis[] externalAxes, float speed = 100f)
        {
            // Only the values present in both arrays count.
            int count = Math.Min(previousPosition.Length, currentPosition.Length);
            float longestTime = 0f;
            
            // Value slots are taken one per speed entry of each configured external axis; past the
            // configured ones, up to six axes in all, each further slot is one axis at a speed of
            // 1000. Example: one axis with a single speed of 500 and three values: the first value
            // uses 500, the next two use 1000.
            for (int pi = 0, eai = 0; eai < 6 && pi < count; eai++)
            {
                if (eai < externalAxes.Length)
                {
                    float[] speeds = externalAxes[eai].Speed;
                    for (int ci = 0; ci < speeds.Length && pi < count; ci++, pi++)
                    {
                        AccumulateExternalAxisTime(speeds[ci], speed, previousPosition[pi], currentPosition[pi], ref longestTime);
                    }
                }
                else
                {
                    AccumulateExternalAxisTime(1000f, speed, previousPosition[pi], currentPosition[pi], ref longestTime);
                    pi++;
                }
            }

            return longestTime;
        }

        private static void AccumulateExternalAxisTime(float axisSpeed, float speed, float previousValue, float currentValue,
            ref float longestTime)
        {
            // The speed percent scales the axis speed; a speed that is not positive, or is NaN,
            // adds nothing.
            var maxSpeed = axisSpeed * (speed / 100.0f);
            if (!(maxSpeed > 0))
            {
                return;
            }

            // Keeps the longest time over all external values.
            var time = MathF.Abs(currentValue - previousValue) / maxSpeed;
            if (time > longestTime)
            {
                longestTime = time;
            }
        }

        /// <summary>
        /// Calculate the time for a cartesian interpolated point to point motion with external axes support
        /// </summary>
        public float CalculateCartesianTimeWithExternal(CartesianTarget previousPosition, CartesianTarget currentPosition,
            ExternalAxis[] externalAxes, float previousCartesianSpeed, bool blending, out float exitCartesianSpeed)
            => CalculateCartesianTimeWithExternal(previousPosition, currentPosition, Vector3.Distance(previousPosition.Position.GetOrigin(), currentPosition.Position.GetOrigin()), externalAxes, previousCartesianSpeed, blending, out exitCartesianSpeed);

        /// <summary>The time over a given path length, mm.</summary>
        public float CalculateCartesianTimeWithExternal(CartesianTarget previousPosition, CartesianTarget currentPosition,
            float pathLength, ExternalAxis[] externalAxes, float previousCartesianSpeed, bool blending, out float exitCartesianSpeed,
            float externalAxisSpeedPercent = 100f)
        {
            // Without external axes only the Cartesian profile counts.
            if (externalAxes == null || externalAxes.Length == 0)
            {
                return CalculateCartesianTime(previousPosition, currentPosition, pathLength, previousCartesianSpeed, blending, out exitCartesianSpeed);
            }

            float cartesianTime = CalculateCartesianTime(previousPosition, currentPosition, pathLength, previousCartesianSpeed, blending, out exitCartesianSpeed);
            float externalTime = CalculateExternalAxisTime(previousPosition.ExternalAxisValues, currentPosition.ExternalAxisValues, externalAxes, externalAxisSpeedPercent);

            // The longer of the two, or the Cartesian time when the external axes need none; the
            // exit speed always comes from the Cartesian profile.
            return externalTime != 0f ? (cartesianTime > externalTime ? cartesianTime : externalTime) : cartesianTime;
        }

        /// <summary>
        /// Calculate the time for an axis interpolated point to point motion
        /// </summary>
        public float CalculateAxisTimeWithExternal(SimulationData previousSimulationData,
           SimulationData currentSimulationData, float[] axisSpeed, ExternalAxis[] externalAxes, bool fullSpeed = false,
           float[] previousAxisSpeeds = null, bool blending = false, float[] exitAxisSpeeds = null)
        {
            var previousPosition = previousSimulationData.JointData;
            var currentPosition = currentSimulationData.JointData;

            if (externalAxes == null || externalAxes.Length == 0)
            {
                return CalculateAxisTime(previousSimulationData, currentSimulationData, axisSpeed, fullSpeed, previousAxisSpeeds, blending, exitAxisSpeeds);
            }

            float axisTime = CalculateAxisTime(previousSimulationData, currentSimulationData, axisSpeed, fullSpeed, previousAxisSpeeds, blending, exitAxisSpeeds);
            // At full speed the external axes run at 100%, otherwise at the target's external
            // percent.
            float externalTime = CalculateExternalAxisTime(previousPosition.ExternalAxisValues, currentPosition.ExternalAxisValues, externalAxes, fullSpeed ? 100f : ExternalAxisJointSpeedPercent(currentPosition));

            return externalTime != 0f ? (axisTime > externalTime ? axisTime : externalTime) : axisTime;
        }

        /// <summary>
        /// Match current position axis values with the best selection from previous position. 
        /// <para>Only axes whose range covers a full turn are changed.</para>
        /// </summary>
        /// <param name="previousAxisValues">Previous position axis values in degrees.</param>
        /// <param name="currentAxisValues">Current position object.</param>
        /// <param name="axisRangeMin">Robot axis minimum in degrees.</param>
        /// <param name="axisRangeMax">Robot axis maximum in degrees.</param>
        public static void MatchAxisValues(float[] previousAxisValues, JointTarget currentAxisValues, float[] axisRangeMin, float[] axisRangeMax)
        {
            // Changes currentAxisValues in place; the current target's axis count also indexes the
            // previous values and both ranges.
            int numAxes = currentAxisValues.AxisValues.Length;

            for (int i = 0; i < numAxes; i++)
            {
                // An axis with less than a full turn of range keeps its solved value.
                if (axisRangeMax[i] - axisRangeMin[i] >= 360)
                {
                    float currentAxisDestination = currentAxisValues.AxisValues[i];
                    // The half-turn test reuses MinExplicitDuration as its tolerance, 0.001°: at
                    // exactly half a turn both directions are as near, so the solved value stays.
                    float currentAxis = previousAxisValues[i];

                    // A difference of exactly half a turn is left as it is
                    if (!(MathF.Abs(MathF.Abs(MathF.IEEERemainder(currentAxisDestination - currentAxis, 360)) - 180) < MinExplicitDuration))
                    {
                        // Express both angles in the same equivalent turn
                        float turnOfCurrent = MathF.Floor(currentAxis / 360);
                        // Example: previous 170°, destination -170°: the destination lies in turn
                        // -1 as 190° of that turn, is placed in turn 0 as 190°, which is 20° from
                        // 170°, and becomes 190°.
                        float turnOfTarget = MathF.Floor(currentAxisDestination / 360);
                        float toTargetInTheSameTurn = currentAxisDestination - turnOfTarget * 360;
                        float fromInTheSameTurn = turnOfCurrent * 360 + toTargetInTheSameTurn;

                        // More than half a turn away: take the neighbouring turn
                        if (MathF.Abs(fromInTheSameTurn - currentAxis) > 180)
                        {
                            // Example: previous 10°, destination 350°: in the same turn 350° is
                            // 340° away, so one turn back gives -10°, 20° away.
                            float longerPath = 0f;

                            if (fromInTheSameTurn > 0)
                            {
                                longerPath = -360 + fromInTheSameTurn;
                            }
                            else if (fromInTheSameTurn < 0)
                            {
                                longerPath = fromInTheSameTurn + 360;
                            }

                            fromInTheSameTurn = longerPath;

                            // Still more than half a turn away: one turn further out
                            if (MathF.Abs(fromInTheSameTurn - currentAxis) > 180)
                            {
                                // Reached when the step back went the wrong way. Example: previous
                                // 350°, destination 100°: one turn back gives -260°, further away
                                // still, so the turn above is taken, 460°, 110° away.
                                if (turnOfCurrent > 0)
                                {
                                    fromInTheSameTurn = (turnOfCurrent + 1) * 360 + toTargetInTheSameTurn;
                                }
                                else if (turnOfCurrent < 0)
                                {
                                    fromInTheSameTurn = (turnOfCurrent - 1) * 360 + toTargetInTheSameTurn;
                                }
                                else if (turnOfCurrent == 0)
                                {
                                    fromInTheSameTurn = 360 + toTargetInTheSameTurn;
                                }
                            }
                        }

                        // Written in place, so the caller's joint target now carries the chosen
                        // turn.
                        currentAxisValues.AxisValues[i] = fromInTheSameTurn;
                    }
                }
            }
        }

        /// <summary>
        /// Check reachability while taking collision flags into account: an axis is flagged where it collides, is out of
        /// its range or was flagged before.
        /// </summary>
        public static bool[] CheckReachabilityAssignCollision(ref SimulationData simulationData, Robot robot)
        {
            // Returns one flag per joint value: set where the axis collides, breaks its range or a
            // coupled limit, or was already out of reach. Only range and coupling breaks are
            // recorded on IsOutOfReach; collision flags are not copied there.
            var props = robot?.Properties;
            if (props == null)
            {
                return Array.Empty<bool>();
            }

            var position = simulationData.JointData;

            var hasReachabilityIssue = new bool[position.AxisValues.Length];
            // Flags of the wrong length are replaced by fresh ones, dropping earlier marks.
            if (simulationData.IsOutOfReach == null || simulationData.IsOutOfReach.Length != position.AxisValues.Length)
            {
                simulationData.IsOutOfReach = new bool[position.AxisValues.Length];
            }

            var couplings = (props as ICoupledAxisLimits)?.AxisLimitCouplings;

            // The axis count comes from AxisCenter, so joint values beyond it are not checked.
            for (int i = 0; i < props.AxisCenter.Length; i++)
            {
                if (simulationData.IsColliding != null && simulationData.IsColliding[i])
                {
                    hasReachabilityIssue[i] = true;
                }
                else if ((position.AxisValues[i] > props.AxisRangeMax[i]) | (position.AxisValues[i] < props.AxisRangeMin[i])
                    || (couplings != null && AxisLimits.Violates(couplings, i, position.AxisValues)))
                {
                    simulationData.IsOutOfReach[i] = true;
                    hasReachabilityIssue[i] = true;
                }
                else if (!hasReachabilityIssue[i])
                {
                    hasReachabilityIssue[i] = simulationData.IsOutOfReach[i];
                }

                // A wrist value of exactly 1e-8 marks a position that could not be solved
                if (position.AxisValues[position.AxisValues.Length - 2] == 1e-08f)
                {
                    // Such a position flags every axis checked, whatever its range.
                    hasReachabilityIssue[i] = true;
                }
            }

            return hasReachabilityIssue;
        }

        /// <summary>
        /// Check reachability in place
        /// </summary>
        public static void CheckReachabilityInPlace(ref SimulationData simulationData, Robot robot)
        {
            // Only ever sets flags: it never clears one and returns nothing.
            var props = robot?.Properties;
            if (props == null)
            {
                return;
            }

            var position = simulationData.JointData;

            if (simulationData.IsOutOfReach == null || simulationData.IsOutOfReach.Length != position.AxisValues.Length)
            {
                simulationData.IsOutOfReach = new bool[position.AxisValues.Length];
            }

            var couplings = (props as ICoupledAxisLimits)?.AxisLimitCouplings;

            for (int i = 0; i < props.AxisCenter.Length; i++)
            {
                // A colliding axis is not also marked out of reach.
                if (simulationData.IsColliding == null || !simulationData.IsColliding[i])
                {
                    if ((position.AxisValues[i] > props.AxisRangeMax[i]) | (position.AxisValues[i] < props.AxisRangeMin[i])
                        || (couplings != null && AxisLimits.Violates(couplings, i, position.AxisValues)))
                    {
                        simulationData.IsOutOfReach[i] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Check external reachability in place
        /// </summary>
        public static void CheckExternalReachabilityInPlace(ref SimulationData simulationData, Robot robot)
        {
            var props = robot?.Properties;
            if (props == null)
            {
                return;
            }

            if (props.ExternalAxes == null || props.ExternalAxes.Length == 0)
            {
                return;
            }

            var position = simulationData.JointData;

            if (simulationData.ExternalAxisOutOfReach == null
                || simulationData.ExternalAxisOutOfReach.Length != position.ExternalAxisValues.Length)
            {
                simulationData.ExternalAxisOutOfReach = new bool[position.ExternalAxisValues.Length];
            }

            // A running slot offset into the external values; each axis advances it by its degrees
            // of freedom.
            int eai = 0;
            for (int idx = 0; idx < props.ExternalAxes.Length; idx++)
            {
                int dofCount = GetDofCount(props.ExternalAxes[idx].AxisType);
                // Gantry coordinates are not checked against the axis limits
                bool checkLimits = props.ExternalAxes[idx].AxisType != ExternalAxisType.AGV;
                // An AGV's coordinates are skipped, but its slots still advance the offset.
                for (int d = 0; checkLimits && d < dofCount && eai + d < position.ExternalAxisValues.Length; d++)
                {
                    float val = position.ExternalAxisValues[eai + d];
                    if ((val > props.ExternalAxes[idx].RangeMax[d]) | (val < props.ExternalAxes[idx].RangeMin[d]))
                    {
                        simulationData.ExternalAxisOutOfReach[eai + d] = true;
                    }
                }
                eai += dofCount;
            }
        }

        /// <summary>
        /// Any type not listed counts as one value.
        /// </summary>
        public static int GetDofCount(ExternalAxisType type) => type switch
        {
            ExternalAxisType.LinearRail => 1,
            ExternalAxisType.RotarySingle => 1,
            ExternalAxisType.RotaryDouble => 2,
            ExternalAxisType.LinearDouble => 2,
            ExternalAxisType.LinearTriple => 3,
            ExternalAxisType.AGV => 3,
            _ => 1,
        };

        /// <summary>
        /// The sum of the values taken by the axes before this one. Example: a double rotary axis
        /// before a rail puts the rail at slot 2.
        /// </summary>
        public static int GetValueSlot(ExternalAxis[] externalAxes, int axisIndex)
        {
            int slot = 0;
            for (int i = 0; i < axisIndex; i++)
            {
                slot += GetDofCount(externalAxes[i].AxisType);
            }
            return slot;
        }

        /// <summary>
        /// A missing array, a short array and a NaN value all read as 0.
        /// </summary>
        public static float GetExternalAxisValue(float[] values, int slot)
        {
            if (values == null || values.Length <= slot)
            {
                return 0f;
            }
            return float.IsNaN(values[slot]) ? 0f : values[slot];
        }

        /// <summary>
        /// Applies a positioner's base to a target once, then the positioner's position.
        /// An identity base is skipped.
        /// </summary>
        internal static void MountOnPositioner(ref Matrix4x4 targetM, in Matrix4x4 positionerBase, ref bool baseOnPositioner, in Matrix4x4 position)
        {
            // The flag belongs to the caller, so repeated calls for the same target apply the base
            // only on the first one.
            if (!baseOnPositioner)
            {
                if (!positionerBase.IsIdentity)
                {
                    MatrixFrame.Apply(ref targetM, positionerBase);
                }
                baseOnPositioner = true;
            }
            // The positioner's position is applied on every call.
            MatrixFrame.Apply(ref targetM, MatrixFrame.CsToCs(Matrix4x4.Identity, position));
        }

        /// <summary>
        /// Check reachability of the external axes: an axis is flagged where it is out of its range or was flagged before.
        /// </summary>
        public static bool[] CheckExternalReachabilityAssignCollision(ref SimulationData simulationData, Robot robot)
        {
            // Returns an empty array when there is no robot data or no external axis.
            var props = robot?.Properties;
            if (props == null)
            {
                return Array.Empty<bool>();
            }

            if (props.ExternalAxes == null || props.ExternalAxes.Length == 0)
            {
                return Array.Empty<bool>();
            }

            var position = simulationData.JointData;
            var hasReachabilityIssue = new bool[position.ExternalAxisValues.Length];
            if (simulationData.ExternalAxisOutOfReach == null
                || simulationData.ExternalAxisOutOfReach.Length != position.ExternalAxisValues.Length)
            {
                simulationData.ExternalAxisOutOfReach = new bool[position.ExternalAxisValues.Length];
            }

            int eai = 0;
            for (int idx = 0; idx < props.ExternalAxes.Length; idx++)
            {
                int dofCount = GetDofCount(props.ExternalAxes[idx].AxisType);
                bool checkLimits = props.ExternalAxes[idx].AxisType != ExternalAxisType.AGV;
                for (int d = 0; checkLimits && d < dofCount && eai + d < position.ExternalAxisValues.Length; d++)
                {
                    float val = position.ExternalAxisValues[eai + d];
                    if ((val > props.ExternalAxes[idx].RangeMax[d]) | (val < props.ExternalAxes[idx].RangeMin[d]))
                    {
                        simulationData.ExternalAxisOutOfReach[eai + d] = true;
                        hasReachabilityIssue[eai + d] = true;
                    }
                    else if (!hasReachabilityIssue[eai + d])
                    {
                        // Earlier flags are reported even where the value is in range now.
                        hasReachabilityIssue[eai + d] = simulationData.ExternalAxisOutOfReach[eai + d];
                    }
                }
                eai += dofCount;
            }

            return hasReachabilityIssue;
        }

        /// <summary>
        /// Calculates interpolations between coordinate systems on the shortest rotational path
        /// </summary>
        /// <param name="currentCoordinateSystem">The current coordinate system</param>
        /// <param name="nextCoordinateSystem">The coordinate system to transition towards</param>
        /// <param name="factors">The percentage (factor * 100%) of the transition to carry it out</param>
        public List<CoordinateSystem> CoordinateSystemInterpolation(CoordinateSystem currentCoordinateSystem, CoordinateSystem nextCoordinateSystem, float[] factors)
        {
            // Builds one coordinate system from each matrix computed for a factor.
            var currentMatrix = currentCoordinateSystem.GetMatrix4x4;
            var nextMatrix = nextCoordinateSystem.GetMatrix4x4;

            var row = CoordinateSystemInterpolationMatrices(in currentMatrix, in nextMatrix, factors);
            var coordinateSystems = new List<CoordinateSystem>(row.Length);
            for (int e = 0; e < row.Length; e++) coordinateSystems.Add(new CoordinateSystem(row[e]));
            return coordinateSystems;
        }

        private static float VectorAngleAroundNormal(Vector3 x, Vector3 y, Vector3 normal)
        {
            // Returns the signed angle, in radians, that turns x onto y around normal: the atan2
            // gives the angle from y to x, and the sign is flipped. A NaN from zero-length vectors
            // becomes 0.
            var u = Vector3.Normalize(x);
            var v = Vector3.Normalize(y);
            var n = Vector3.Normalize(normal);
            var theta = MathF.Atan2(Vector3.Dot(Vector3.Cross(v, u), n), Vector3.Dot(u, v));
            if (float.IsNaN(theta))
            {
                theta = 0f;
            }
            return -theta;
        }

        /// <summary>
        /// The interpolated frames between two frames as matrices: the orientation is turned in two rotations, first the
        /// closest pair of axes onto each other and then around that axis, and the translation is interpolated linearly.
        /// </summary>
        internal Matrix4x4[] CoordinateSystemInterpolationMatrices(in Matrix4x4 currentM, in Matrix4x4 nextM, float[] factors)
        {
            // Folds an angle by one turn towards [-π, π].
            static float Wrap(float angle) => angle > MathF.PI ? -(2 * MathF.PI) + angle : angle < -MathF.PI ? (2 * MathF.PI) + angle : angle;

            // Only the rotation part is kept; the translation is put back for each factor.
            var currentCoordinateSystemOrigined = currentM;
            currentCoordinateSystemOrigined.M41 = 0;
            currentCoordinateSystemOrigined.M42 = 0;
            currentCoordinateSystemOrigined.M43 = 0;
            currentCoordinateSystemOrigined.M44 = 1;
            var unrotated = currentCoordinateSystemOrigined;

            var xAxis1 = MatrixFrame.XAxis(currentM);
            var yAxis1 = MatrixFrame.YAxis(currentM);
            var zAxis1 = MatrixFrame.ZAxis(currentM);
            var xAxis2 = MatrixFrame.XAxis(nextM);
            var yAxis2 = MatrixFrame.YAxis(nextM);
            var zAxis2 = MatrixFrame.ZAxis(nextM);

            // The distance between matching unit axes; the closest pair is turned onto each other
            // first, and ties favour X, then Y.
            var distanceX1X2 = (xAxis1 - xAxis2).Length();
            var distanceY1Y2 = (yAxis1 - yAxis2).Length();
            var distanceZ1Z2 = (zAxis1 - zAxis2).Length();

            int minimumAxisDistanceIndex = 0;
            if (distanceY1Y2 < distanceX1X2)
            {
                minimumAxisDistanceIndex = 1;
            }

            if (distanceZ1Z2 < (minimumAxisDistanceIndex == 0 ? distanceX1X2 : distanceY1Y2))
            {
                minimumAxisDistanceIndex = 2;
            }

            var minimumDistanceNormal = Matrix4x4.Identity;
            float firstAngle = 0;
            if (minimumAxisDistanceIndex == 0)
            {
                if (ZENTANOR.Core.Geometry.Extensions.Extensions.IsParallelToTolerance(xAxis1, xAxis2, 1e-05) > 0)
                {
                    // Parallel axes: no first turn, and the normal frame's Z lies along the shared
                    // axis.
                    minimumDistanceNormal = MatrixFrame.FromOriginXY(Vector3.Zero, yAxis1, zAxis1, true);
                    firstAngle = 0;
                }
                else
                {
                    // The plane through both axes; its normal is the axis of the first turn, by
                    // the angle between them.
                    minimumDistanceNormal = MatrixFrame.FromOriginXY(Vector3.Zero, xAxis1, xAxis2, true);
                    firstAngle = VectorAngleAroundNormal(xAxis1, xAxis2, MatrixFrame.ZAxis(minimumDistanceNormal));
                }
            }
            else if (minimumAxisDistanceIndex == 1)
            {
                if (ZENTANOR.Core.Geometry.Extensions.Extensions.IsParallelToTolerance(yAxis1, yAxis2, 1e-05) > 0)
                {
                    minimumDistanceNormal = MatrixFrame.FromOriginXY(Vector3.Zero, xAxis1, zAxis1, true);
                    firstAngle = 0;
                }
                else
                {
                    minimumDistanceNormal = MatrixFrame.FromOriginXY(Vector3.Zero, yAxis1, yAxis2, true);
                    firstAngle = VectorAngleAroundNormal(yAxis1, yAxis2, MatrixFrame.ZAxis(minimumDistanceNormal));
                }
            }
            else if (minimumAxisDistanceIndex == 2)
            {
                if (ZENTANOR.Core.Geometry.Extensions.Extensions.IsParallelToTolerance(zAxis1, zAxis2, 1e-05) > 0)
                {
                    minimumDistanceNormal = MatrixFrame.FromOriginXY(Vector3.Zero, xAxis1, yAxis1, true);
                    firstAngle = 0;
                }
                else
                {
                    minimumDistanceNormal = MatrixFrame.FromOriginXY(Vector3.Zero, zAxis1, zAxis2, true);
                    firstAngle = VectorAngleAroundNormal(zAxis1, zAxis2, MatrixFrame.ZAxis(minimumDistanceNormal));
                }
            }

            firstAngle = Wrap(firstAngle);

            if (MathF.Abs(firstAngle) > 2 * MathF.PI)
            {
                firstAngle = 0;
            }

            var firstAxis = MatrixFrame.ZAxis(minimumDistanceNormal);
            var firstOrigin = MatrixFrame.Origin(minimumDistanceNormal);

            // Rotated so that the closest axes coincide
            Matrix4x4 rotation = Transform.Rotation(firstAngle, firstAxis, firstOrigin);
            // After this turn the chosen axis of the current frame lies on the matching axis of
            // the next frame.
            MatrixFrame.Apply(ref currentCoordinateSystemOrigined, rotation);

            var intermediateCSOrigined = Matrix4x4.Identity;
            float angleX = 0, angleY = 0, angleZ = 0, secondAngle = 0;
            if (minimumAxisDistanceIndex == 0)
            {
                // The second turn is about the now shared axis; of the two remaining axes' angles,
                // the smaller in size is used.
                intermediateCSOrigined = MatrixFrame.FromOriginNormal(Vector3.Zero, MatrixFrame.XAxis(currentCoordinateSystemOrigined));
                angleY = Wrap(VectorAngleAroundNormal(MatrixFrame.YAxis(currentCoordinateSystemOrigined), yAxis2, MatrixFrame.ZAxis(intermediateCSOrigined)));
                angleZ = Wrap(VectorAngleAroundNormal(MatrixFrame.ZAxis(currentCoordinateSystemOrigined), zAxis2, MatrixFrame.ZAxis(intermediateCSOrigined)));
                secondAngle = MathF.Abs(angleY) >= MathF.Abs(angleZ) ? angleZ : angleY;
            }
            else if (minimumAxisDistanceIndex == 1)
            {
                intermediateCSOrigined = MatrixFrame.FromOriginNormal(Vector3.Zero, MatrixFrame.YAxis(currentCoordinateSystemOrigined));
                angleX = Wrap(VectorAngleAroundNormal(MatrixFrame.XAxis(currentCoordinateSystemOrigined), xAxis2, MatrixFrame.ZAxis(intermediateCSOrigined)));
                angleZ = Wrap(VectorAngleAroundNormal(MatrixFrame.ZAxis(currentCoordinateSystemOrigined), zAxis2, MatrixFrame.ZAxis(intermediateCSOrigined)));
                secondAngle = MathF.Abs(angleX) >= MathF.Abs(angleZ) ? angleZ : angleX;
            }
            else if (minimumAxisDistanceIndex == 2)
            {
                intermediateCSOrigined = MatrixFrame.FromOriginNormal(Vector3.Zero, MatrixFrame.ZAxis(currentCoordinateSystemOrigined));
                angleX = Wrap(VectorAngleAroundNormal(MatrixFrame.XAxis(currentCoordinateSystemOrigined), xAxis2, MatrixFrame.ZAxis(intermediateCSOrigined)));
                angleY = Wrap(VectorAngleAroundNormal(MatrixFrame.YAxis(currentCoordinateSystemOrigined), yAxis2, MatrixFrame.ZAxis(intermediateCSOrigined)));
                secondAngle = MathF.Abs(angleY) >= MathF.Abs(angleX) ? angleX : angleY;
            }

            if (MathF.Abs(secondAngle) > 2 * MathF.PI)
            {
                secondAngle = 0;
            }

            // One frame for each factor.
            var row = new Matrix4x4[factors.Length];
            var rotationZAxis = MatrixFrame.ZAxis(intermediateCSOrigined);
            var rotationOrigin = MatrixFrame.Origin(intermediateCSOrigined);
            var currentT = MatrixFrame.Origin(currentM);
            var nextMd = nextM;

            for (int i = 0; i < factors.Length; i++)
            {
                float factor = factors[i];

                // Each factor starts from the unturned frame, applies both turns scaled by the
                // factor, then puts the current origin back.
                var interpolated = unrotated;

                rotation = Transform.Rotation(firstAngle * factor, firstAxis, firstOrigin);
                MatrixFrame.Apply(ref interpolated, rotation);

                rotation = Transform.Rotation(secondAngle * factor, rotationZAxis, rotationOrigin);
                MatrixFrame.Apply(ref interpolated, rotation);

                interpolated.M41 = currentT.X;
                interpolated.M42 = currentT.Y;
                interpolated.M43 = currentT.Z;
                interpolated.M44 = 1f;

                var previousFrame = interpolated;
                var nextFrame = nextMd;
                var m = new Matrix4x4();
                // The factor to the power 100 blends towards the exact next rotation only at the
                // very end: 0.5 gives about 8e-31, 0.99 about 0.37 and 1 exactly 1, so the last
                // frame carries the next frame's rotation exactly.
                float power = MathF.Pow(factor, 100.0f);
                m.M11 = previousFrame.M11 * (1 - power) + nextFrame.M11 * power;
                m.M12 = previousFrame.M12 * (1 - power) + nextFrame.M12 * power;
                m.M13 = previousFrame.M13 * (1 - power) + nextFrame.M13 * power;
                m.M14 = previousFrame.M14 * (1 - power) + nextFrame.M14 * power;

                m.M21 = previousFrame.M21 * (1 - power) + nextFrame.M21 * power;
                m.M22 = previousFrame.M22 * (1 - power) + nextFrame.M22 * power;
                m.M23 = previousFrame.M23 * (1 - power) + nextFrame.M23 * power;
                m.M24 = previousFrame.M24 * (1 - power) + nextFrame.M24 * power;

                m.M31 = previousFrame.M31 * (1 - power) + nextFrame.M31 * power;
                m.M32 = previousFrame.M32 * (1 - power) + nextFrame.M32 * power;
                m.M33 = previousFrame.M33 * (1 - power) + nextFrame.M33 * power;
                m.M34 = previousFrame.M34 * (1 - power) + nextFrame.M34 * power;

                // The translation is interpolated linearly: at a factor of 0.5 the origin sits
                // halfway between the two.
                m.M41 = previousFrame.M41 * (1 - factor) + nextFrame.M41 * factor;
                m.M42 = previousFrame.M42 * (1 - factor) + nextFrame.M42 * factor;
                m.M43 = previousFrame.M43 * (1 - factor) + nextFrame.M43 * factor;
                m.M44 = previousFrame.M44 * (1 - factor) + nextFrame.M44 * factor;

                // Blending can shorten the axes, so they are normalized again.
                var normX = Vector3.Normalize(new Vector3(m.M11, m.M12, m.M13));
                var normY = Vector3.Normalize(new Vector3(m.M21, m.M22, m.M23));
                var normZ = Vector3.Normalize(new Vector3(m.M31, m.M32, m.M33));

                row[i] = new Matrix4x4(normX.X, normX.Y, normX.Z, 0, normY.X, normY.Y, normY.Z, 0, normZ.X, normZ.Y, normZ.Z, 0, m.M41, m.M42, m.M43, 1);
            }
            return row;
        }

        /// <summary>
        /// Interpolate between two axis position values according to the provided proportion
        /// </summary>
        /// <param name="previousAxisValues">The previous axis position values</param>
        /// <param name="newAxisValues">The new axis position values</param>
        /// <param name="factor">The proportion of the way towards the new values</param>
        public float[] AxisValuesInterpolation(float[] previousAxisValues, float[] newAxisValues, float factor) 
        {
            // Arrays of different lengths give zeros, as many as the previous values.
            var interpolatedValues = new float[previousAxisValues.Length];
            if (previousAxisValues.Length == newAxisValues.Length) 
            {
                for (int i = 0; i < previousAxisValues.Length; i++) 
                {
                    // Linear for each value. Example: 10 to 30 at a factor of 0.25 gives 15.
                    interpolatedValues[i] = previousAxisValues[i] + (newAxisValues[i] - previousAxisValues[i]) * factor;
                }
            }
            return interpolatedValues;
        }

        /// <summary>
        /// The solution of a Cartesian target. Where the wrist crosses zero, the flipped posture is taken instead when the
        /// programmed one does not reach, or when it leaves its neighbour and the flipped one lies nearer to it.
        /// </summary>
        private SimulationData InverseKinematicsCp(CartesianTarget target, Robot robot, IMotionGroup group, IMotion motion, SimulationData neighbour, bool sample)
        {
            // The neighbour-aware solution where there is a neighbour, the plain one otherwise.
            var solution = neighbour != null ? InverseKinematicsNear(target, robot, group, motion, neighbour, sample) : InverseKinematics(target, robot, group, motion);

            // Only where the wrist crosses zero and a flipped posture exists is the flipped one
            // considered at all.
            string seedPosture = WristCrossesZero ? WristFlipped(target.Posture) : null;
            if (seedPosture == null)
            {
                return solution;
            }

            bool reached = !OutOfReach(solution);
            // A neighbour out of reach is not compared against.
            float[] near = neighbour != null && !OutOfReach(neighbour) ? neighbour.JointData?.AxisValues : null;

            // A solution that reaches without jumping away from a reachable neighbour is kept.
            if (reached && (near == null || !LeftNeighbour(solution.JointData.AxisValues, near, sample)))
            {
                return solution;
            }

            var seed = new CartesianTarget(target) { Posture = seedPosture };
            // The flipped posture is solved on a new target built from this one, so the caller's
            // target is changed only if the flip wins.
            var circle = neighbour != null ? InverseKinematicsNear(seed, robot, group, motion, neighbour, sample) : InverseKinematics(seed, robot, group, motion);

            // When the flipped posture does not reach either, the programmed solution is returned,
            // reached or not.
            if (OutOfReach(circle))
            {
                return solution;
            }

            // When both reach, the flip must lie strictly nearer to the neighbour.
            if (reached && JointDistance(circle.JointData.AxisValues, near) >= JointDistance(solution.JointData.AxisValues, near))
            {
                return solution;
            }

            // The flipped posture is written back onto the caller's target so that it stays with
            // it.
            target.Posture = seedPosture;
            return circle;
        }

        /// <summary>
        /// Whether a solution has left its neighbour: for a sample, by more than <see cref="WristJumpDeg"/> in total; otherwise
        /// by more than a quarter turn on both the fourth and the sixth axis of a six-axis robot.
        /// </summary>
        protected static bool LeftNeighbour(float[] joints, float[] neighbour, bool step)
        {
            // For a sample, more than 30° summed over all joints. Example: differences of 10°, 20°
            // and 5° sum to 35° and count as a jump.
            if (step)
            {
                return JointDistance(joints, neighbour) > WristJumpDeg;
            }

            // For a programmed target, only six-axis solutions count, and only when both A4 and A6
            // turn by more than 90°, each wrapped into half a turn first.
            return joints.Length == 6 && neighbour.Length >= 6
                && MathF.Abs(MathF.IEEERemainder(joints[3] - neighbour[3], 360f)) > 90f
                && MathF.Abs(MathF.IEEERemainder(joints[5] - neighbour[5], 360f)) > 90f;
        }

        /// <summary>The sum of the joint differences, each taken within half a turn.</summary>
        protected static float JointDistance(float[] a, float[] b)
        {
            // Example: 350° against 10° leaves a remainder of -20°, counted as 20°; only the
            // joints both arrays have count.
            float distance = 0f;
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                distance += MathF.Abs(MathF.IEEERemainder(a[i] - b[i], 360f));
            }

            return distance;
        }

        /// <summary>
        /// A null flag array counts as reachable.
        /// </summary>
        protected static bool OutOfReach(SimulationData data)
            => data.IsOutOfReach != null && Array.IndexOf(data.IsOutOfReach, true) >= 0;

        /// <summary>Whether the wrist axis of a reachable solution sits at a multiple of 180 degrees.</summary>
        private static bool WristAtZero(SimulationData data, IRobotProperties props)
        {
            float[] axes = data.JointData?.AxisValues;
            // The second-to-last axis of the robot, A5 of six.
            int wrist = props.AxisCenter.Length - 2;
            if (axes == null || axes.Length <= wrist || OutOfReach(data))
            {
                return false;
            }

            // |sin| < 0.01 means within about 0.57° of 0° or of any multiple of 180°.
            return MathF.Abs(MathF.Sin(axes[wrist] * MathF.PI / 180f)) < 0.01f;
        }

        /// <summary>
        /// The flipped posture a Cartesian group continues on when it starts with the wrist at zero, or <c>null</c> to keep
        /// the posture: the flipped one is taken where it reaches a point just past the start and, where the programmed one
        /// reaches it too, lies nearer to the starting joints.
        /// </summary>
        private string ContinuousWristPosture(string posture, SimulationData start, CPMotionGroup group, Robot robot)
        {
            var flipped = WristFlipped(posture);
            // No flipped posture, no first motion or no robot data keeps the posture.
            if (flipped == null || group.CPMotions.Length == 0 || robot?.Properties == null)
            {
                return null;
            }

            var first = group.CPMotions[0];
            CartesianTarget target;
            if (first is LIN lin)
            {
                target = lin.Target;
            }
            else
            {
                target = first is Circular circle && circle.Targets.Length != 0 ? circle.Targets[0] : null;
            }

            if (target?.Position == null)
            {
                return null;
            }

            // An unknown tool or an external tool keeps the posture.
            if (!robot.Properties.ToolDictionary.TryGetValue(group.ToolID, out var tool) || tool.ToolType == FrameType.External)
            {
                return null;
            }

            // Where the start joints place the tool.
            var flange = ForwardKinematics(start.JointData, robot, group, first);
            if (flange?.CartesianData?.Position == null)
            {
                return null;
            }

            var position = flange.CartesianData.Position;
            // A frame with a parent uses the parent as its placement, otherwise its own matrix.
            var from = position.Parent.IsIdentity ? position.Matrix : position.Parent;
            var to = target.Position.Parent.IsIdentity ? target.Position.Matrix : target.Position.Parent;
            // A pose 1% of the way from the start towards the first target, so both postures are
            // compared just after leaving the start.
            var near = CoordinateSystemInterpolationMatrices(in from, in to, new[] { 0.01f })[0];
            var startJoints = start.JointData.AxisValues;
            var external = start.JointData.ExternalAxisValues;
            // The external axes move 1% the same way; without a target value they stay where they
            // are.
            var nearExternal = external == null ? null : AxisValuesInterpolation(external, target.ExternalAxisValues ?? external, 0.01f);

            float Distance(string candidate, out bool reached)
            {
                var probe = new CartesianTarget(target) { Posture = candidate };
                probe.Position.Matrix = near;
                probe.ExternalAxisValues = nearExternal ?? probe.ExternalAxisValues;
                var solution = InverseKinematics(probe, robot, group, first);
                reached = !OutOfReach(solution);
                // The summed joint distance of the probe's solution from the starting joints, with
                // whether it reaches.
                return JointDistance(solution.JointData.AxisValues, startJoints);
            }

            float stay = Distance(posture, out bool stays);
            float turn = Distance(flipped, out bool turns);
            // The flip is taken only when it reaches, and the programmed posture either does not
            // reach or is not nearer. Example: both reach, the programmed one 40° away and the
            // flipped one 15°: flipped.
            if (!turns || stays && !(turn < stay))
            {
                return null;
            }

            return flipped;
        }

        /// <summary>
        /// The number of samples a move is interpolated into: the larger of its time and length divisions, at least
        /// <paramref name="minimum"/>. A move asking for more than <see cref="SegmentSampleCap"/> samples is rejected.
        /// </summary>
        private int SegmentDivisions(float timeDivisions, float cartesianDivisions, float seconds, IMotion motion, float minimum = float.NegativeInfinity)
        {
            // The larger of the time divisions, the length divisions and the minimum. Example: 2 s
            // at 0.1 s steps gives 20 and 150 mm at 10 mm gives 15, so 20 samples.
            float divisions = MathF.Max(minimum, MathF.Max(timeDivisions, cartesianDivisions));
            // Negated so that a NaN count is rejected as well.
            if (!(divisions <= SegmentSampleCap))
            {
                string what;
                if (motion != null)
                {
                    var id = motion.Data?.ID;
                    what = $"The {motion.Type} motion{(id != null && id.Length > 0 ? " " + id : "")}";
                }
                else
                {
                    what = "A move";
                }

                throw new InvalidOperationException(float.IsNaN(divisions)
                    ? what + " has no finite duration or length (NaN): it cannot be simulated."
                    : FormattableString.Invariant($"{what} would be simulated with {divisions:0} samples, more than {SegmentSampleCap:N0} in one move: it takes {seconds:0.#} s. A joint value far outside the axis range or a speed far too low asks for that (ABB speeds are mm/s, not m/s)."));
            }

            // Already whole numbers, as the callers pass ceilings.
            return Convert.ToInt32(divisions);
        }

        /// <summary>
        /// Interpolates the samples of Cartesian moves, solving each sample's joints.
        /// </summary>
        public void InterpolateCartesian(SimulationData[] newMotion, SimulationData previousMotion, float timeStep, float resolution, Robot robot, IMotionGroup currentMotionGroup, string previousToolID, CoordinateSystem baseCS, SplinePlan splinePlan = null, Func<int, SimulationData, SimulationData, int, bool, bool> keep = null)
        {
            var props = robot?.Properties;
            if (props == null)
            {
                return;
            }

            // After a tool change the previous position is seen through the new tool
            bool toolChanged = false;
            // When the tool changes, the previous target is solved forward again through the new
            // group so its pose is seen through the new tool, keeping its time.
            if (currentMotionGroup.ToolID != previousToolID && previousMotion != null)
            {
                toolChanged = true;
                var refreshed = ForwardKinematics(previousMotion.JointData, robot, currentMotionGroup, previousMotion.Motion);
                refreshed.Time = previousMotion.Time;
                previousMotion = refreshed;
            }

            // The group's tool must be in the dictionary.
            var currentTool = props.ToolDictionary[currentMotionGroup.ToolID];
            bool isExternalTool = currentTool.ToolType == FrameType.External;

            // A frame with a parent is placed by that parent; otherwise by its own matrix.
            static CoordinateSystem Placed(SimulationData data) => data.CartesianData.Position.Parent.IsIdentity
                ? new CoordinateSystem(data.CartesianData.Position.Matrix)
                : new CoordinateSystem(data.CartesianData.Position.Parent);

            (CoordinateSystem Start, CoordinateSystem End) Frames(SimulationData previous, SimulationData current)
            {
                // An ordinary tool moves between the placements of the two targets.
                if (!isExternalTool)
                {
                    return (Placed(previous), Placed(current));
                }

                // With an external tool the tool frame is carried by the robot's flange
                var previousFlange = new CoordinateSystem(ForwardKinematics(previous.JointData, robot, currentMotionGroup, previous.Motion).CartesianData.Position.Matrix);
                // The flange of each end is solved forward, the tool frame carried onto it and
                // then moved by the motion base.
                var currentFlange = new CoordinateSystem(ForwardKinematics(current.JointData, robot, currentMotionGroup, current.Motion).CartesianData.Position.Matrix);
                var tcp = new CoordinateSystem(currentTool.TCP.Matrix);
                var motionBase = new CoordinateSystem(currentMotionGroup.Base.BaseFrame.Matrix);
                var start = new CoordinateSystem(tcp);
                start.Transform(Transform.CSToCS(previousFlange, CoordinateSystem.WorldXY));
                start.Transform(Transform.CSToCS(motionBase, CoordinateSystem.WorldXY));
                var end = new CoordinateSystem(tcp);
                end.Transform(Transform.CSToCS(currentFlange, CoordinateSystem.WorldXY));
                end.Transform(Transform.CSToCS(motionBase, CoordinateSystem.WorldXY));
                return (start, end);
            }

            // Joints matter for an external tool, the first target after a tool change, a wrist
            // that follows its neighbour, or a start that depends on its neighbour; then the
            // joints at both ends must also equal those of the earlier run.
            bool Kept(int i, SimulationData previous, SimulationData current, int divisions)
                => keep != null && keep(i, previous, current, divisions, isExternalTool || (i == 0 && toolChanged) || WristCrossesZero || TargetDependsOnNeighbour(previous));

            // Solves each frame of one target into a sample; frames may be changed in place.
            void SolveSamples(int i, SimulationData previous, Matrix4x4[] frames, float[] fractions, float[] times, bool linear)
            {
                var current = newMotion[i];
                // The redundancy change over the move; LIN samples take their share of it by
                // fraction.
                float redundancy = current.CartesianData.Redundancy - previous.CartesianData.Redundancy;
                newMotion[i].InterpolatedData = new SimulationData[frames.Length];
                for (int k = 0; k < frames.Length; k++)
                {
                    // A spline plan may move the origin of a LIN sample; its orientation stays
                    // interpolated.
                    if (linear && splinePlan != null && splinePlan.TryEvaluateCartesianOrigin(current, times[k], out var origin))
                    {
                        frames[k].M41 = origin.X;
                        frames[k].M42 = origin.Y;
                        frames[k].M43 = origin.Z;
                    }

                    var sample = new CartesianTarget(newMotion[i].CartesianData);
                    if (linear)
                    {
                        sample.Redundancy = previous.CartesianData.Redundancy + redundancy * fractions[k];
                    }

                    sample.Position.Matrix = frames[k];

                    // Each sample is solved from the one before it, the first from the previous
                    // target; samples of one target run in order, while targets run in parallel.
                    var neighbour = k > 0 ? newMotion[i].InterpolatedData[k - 1] : previous;
                    // Where the wrist follows its neighbour, the neighbour's posture carries over.
                    if (WristCrossesZero && neighbour?.CartesianData?.Posture is { } posture)
                    {
                        sample.Posture = posture;
                    }

                    // External values come from the spline for a LIN where it has them, otherwise
                    // linearly by fraction, from the Cartesian values or, where those are null,
                    // the joint values.
                    sample.ExternalAxisValues = (linear ? splinePlan?.EvaluateCartesianExternal(current, times[k]) : null)
                        ?? AxisValuesInterpolation(previous.CartesianData.ExternalAxisValues ?? previous.JointData.ExternalAxisValues, current.CartesianData.ExternalAxisValues ?? current.JointData.ExternalAxisValues, fractions[k]);

                    newMotion[i].InterpolatedData[k] = InverseKinematicsCp(sample, robot, currentMotionGroup, newMotion[i].Motion, neighbour, true);
                    // Turned to lie nearest the previous target's joints, not the previous
                    // sample's.
                    MatchAxisValues(previous.JointData.AxisValues, newMotion[i].InterpolatedData[k].JointData, props.AxisRangeMin, props.AxisRangeMax);

                    if (isExternalTool)
                    {
                        // With an external tool the sample's pose is where the flange sits, also
                        // kept as its offset.
                        var flange = ForwardKinematics(newMotion[i].InterpolatedData[k].JointData, robot, currentMotionGroup, newMotion[i].Motion);
                        newMotion[i].InterpolatedData[k].CartesianData.Position.Matrix = flange.CartesianData.Position.Matrix;
                        newMotion[i].InterpolatedData[k].OffsetMatrix = flange.CartesianData.Position.Matrix;
                    }
                }
            }

            // Each target is interpolated on its own worker; a target reads only its predecessor's
            // solution, not its samples.
            Parallel.For(0, newMotion.Length, i =>
            {
                SimulationData previous;
                var current = newMotion[i];
                if (i == 0)
                {
                    if (previousMotion == null)
                    {
                        // The first target of the program is its own only sample.
                        newMotion[0].InterpolatedData = [newMotion[0]];
                        return;
                    }

                    previous = previousMotion;
                    // Fills an empty Cartesian external array from the joint one, editing the
                    // previous target itself.
                    if (previous.CartesianData.ExternalAxisValues.Length == 0)
                    {
                        previous.CartesianData.ExternalAxisValues = previous.JointData.ExternalAxisValues;
                    }
                }
                else
                {
                    previous = newMotion[i - 1];
                }

                bool isLinear = current.Motion.Type == CommandType.LIN;
                // Only LIN and arc moves are interpolated here; others get no samples.
                if (!isLinear && current.Motion.Type != CommandType.Circular)
                {
                    return;
                }

                var (start, end) = Frames(previous, current);
                var startMatrix = start.GetMatrix4x4;
                var endMatrix = end.GetMatrix4x4;
                // The move's duration from the timing pass.
                float seconds = current.Time - previous.Time;

                // A LIN and the straight first block of an arc follow the chord.
                if (isLinear || current.BlockIndex == 0)
                {
                    float length = Vector3.Distance(end.Origin, start.Origin);
                    // Example: 1.2 s and 55 mm give the larger of 12 and 6, so 12 samples.
                    int divisions = SegmentDivisions(MathF.Ceiling(seconds / timeStep), MathF.Ceiling(length / resolution), seconds, current.Motion);
                    // Kept samples skip the solving entirely.
                    if (Kept(i, previous, current, divisions))
                    {
                        return;
                    }

                    var times = new float[divisions];
                    var fractions = new float[divisions];
                    for (int k = 0; k < divisions; k++)
                    {
                        // Sample k sits at (k + 1)/n of the time, so the last sample lands on the
                        // target.
                        times[k] = Convert.ToSingle(k + 1) / Convert.ToSingle(divisions);
                        fractions[k] = TrapezoidalPositionFraction(times[k], current.StartSpeedFactor, current.EndSpeedFactor, current.AverageSpeedFactor);
                    }

                    var frames = CoordinateSystemInterpolationMatrices(in startMatrix, in endMatrix, fractions);
                    SolveSamples(i, previous, frames, fractions, times, isLinear);
                    return;
                }

                // Later arc blocks follow the arc through the three targets
                var circle = (Circular)current.Motion;
                int block = current.BlockIndex;
                // The arc through the three targets; block 1 runs to the middle target, block 2
                // from it to the end.
                var arc = new Arc(circle.Targets[0].Position.GetOrigin(), circle.Targets[1].Position.GetOrigin(), circle.Targets[2].Position.GetOrigin(), resolution, block);
                // The middle target's place along the arc, 0.5 when the arc cannot be built.
                float middle = arc.IsValid ? arc.ParameterOf(circle.Targets[1].Position.GetOrigin()) : 0.5f;
                float share = block == 1 ? middle : 1f - middle;
                // At least one sample; the length part is the block's share of the arc.
                int arcDivisions = SegmentDivisions(MathF.Ceiling(seconds / timeStep), MathF.Ceiling(arc.GetLength() * share / resolution), seconds, current.Motion, 1f);
                if (Kept(i, previous, current, arcDivisions))
                {
                    return;
                }

                var arcFractions = new float[arcDivisions];
                var parameters = new float[arcDivisions];
                for (int k = 0; k < arcDivisions; k++)
                {
                    float fraction = TrapezoidalPositionFraction(Convert.ToSingle(k + 1) / Convert.ToSingle(arcDivisions), current.StartSpeedFactor, current.EndSpeedFactor, current.AverageSpeedFactor);
                    arcFractions[k] = fraction;
                    // Example: with the middle at 0.4, a fraction of 0.5 gives 0.2 in block 1 and
                    // 0.7 in block 2.
                    parameters[k] = block == 1 ? middle * fraction : middle + (1f - middle) * fraction;
                }

                // The orientation follows the interpolation between the two ends; only the origins
                // are moved onto the arc.
                var arcFrames = CoordinateSystemInterpolationMatrices(in startMatrix, in endMatrix, arcFractions);
                if (arc.IsValid)
                {
                    for (int k = 0; k < arcFrames.Length; k++)
                    {
                        var point = arc.PointAt(parameters[k]);
                        arcFrames[k].M41 = point.X;
                        arcFrames[k].M42 = point.Y;
                        arcFrames[k].M43 = point.Z;
                    }
                }

                // Arc samples take no redundancy interpolation and no spline.
                SolveSamples(i, previous, arcFrames, arcFractions, null, false);
            });
        }

        /// <summary>
        /// Interpolates the samples of joint moves.
        /// </summary>
        public void InterpolateAxis(SimulationData[] newMotion, SimulationData previousMotion, float timeStep, float resolution, Robot robot, IMotionGroup motionGroup, SplinePlan splinePlan = null, Func<int, SimulationData, SimulationData, int, bool, bool> keep = null)
        {
            var props = robot?.Properties;
            if (props == null)
            {
                return;
            }

            // The group's tool must be known
            _ = props.ToolDictionary[motionGroup.ToolID];

            // Each target on its own worker, as in the Cartesian interpolation.
            Parallel.For(0, newMotion.Length, i =>
            {
                SimulationData previous;
                var current = newMotion[i];
                if (i == 0)
                {
                    if (previousMotion == null)
                    {
                        newMotion[0].InterpolatedData = [newMotion[0]];
                        return;
                    }

                    previous = previousMotion;
                }
                else
                {
                    previous = newMotion[i - 1];
                }

                float seconds = current.Time - previous.Time;
                float length = Vector3.Distance(current.CartesianData.Position.GetOrigin(), previous.CartesianData.Position.GetOrigin());
                // A NaN distance counts as 1, so it cannot turn the sample count into NaN.
                if (float.IsNaN(length))
                {
                    length = 1f;
                }

                int divisions = SegmentDivisions(MathF.Ceiling(seconds / timeStep), MathF.Ceiling(length / resolution), seconds, current.Motion);
                // Joints always matter for a joint move.
                if (keep != null && keep(i, previous, current, divisions, true))
                {
                    return;
                }

                newMotion[i].InterpolatedData = new SimulationData[divisions];
                for (int k = 0; k < divisions; k++)
                {
                    // Sample times at (k + 1)/n; the profile turns them into fractions of the
                    // joint travel.
                    float time = Convert.ToSingle(k + 1) / Convert.ToSingle(divisions);
                    float fraction = TrapezoidalPositionFraction(time, current.StartSpeedFactor, current.EndSpeedFactor, current.AverageSpeedFactor);
                    var joints = new JointTarget(newMotion[i].JointData);
                    // A spline plan may give the axes directly; the external values then come from
                    // it as well, or else linearly.
                    var axes = splinePlan?.EvaluateJointAxes(current, time);
                    if (axes != null)
                    {
                        joints.AxisValues = axes;
                        joints.ExternalAxisValues = splinePlan.EvaluateJointExternal(current, time) ?? AxisValuesInterpolation(previous.JointData.ExternalAxisValues, current.JointData.ExternalAxisValues, fraction);
                    }
                    else
                    {
                        joints.AxisValues = AxisValuesInterpolation(previous.JointData.AxisValues, current.JointData.AxisValues, fraction);
                        joints.ExternalAxisValues = AxisValuesInterpolation(previous.JointData.ExternalAxisValues, current.JointData.ExternalAxisValues, fraction);
                    }

                    // Each sample's pose is found by forward kinematics.
                    newMotion[i].InterpolatedData[k] = ForwardKinematics(joints, robot, motionGroup, newMotion[i].Motion);
                    if (k != 0)
                    {
                        // Samples after the first carry the target's reach flags; the first keeps
                        // what forward kinematics gave it.
                        newMotion[i].InterpolatedData[k].IsOutOfReach = (bool[])current.IsOutOfReach?.Clone();
                        newMotion[i].InterpolatedData[k].ExternalAxisOutOfReach = (bool[])current.ExternalAxisOutOfReach?.Clone();
                    }
                }
            });
        }

        /// <summary>
        /// The prefix of the variable names written by StateFromSimulationData, as in
        /// "&lt;prefix&gt; Axis Position A1".
        /// </summary>
        public virtual string VariablePrefix => Name;

        /// <summary>
        /// The letter written before the axis number in those names.
        /// </summary>
        public virtual string AxisVariableLetter => "A";

        /// <summary>The containers that hold motion, and holds with samples, cached per result list.</summary>
        private static List<SimulationDataContainer> GetMotionContainers(List<SimulationDataContainer> source)
        {
            // A hit only when this same list was filtered before and its count has not changed.
            if (_motionContainerCache.TryGetValue(source, out var cached) && cached.SourceCount == source.Count)
            {
                return cached.Containers;
            }

            var containers = new List<SimulationDataContainer>(source.Count);
            foreach (var container in source)
            {
                // Flow checks never hold program motion.
                if (container.IsFlowCheck)
                {
                    continue;
                }

                // Motion containers, and holds that carry a sample; other commands are left out.
                if (container.Command.Category == CommandCategory.Motion
                    || container.Command.Type == CommandType.Hold && container.SimulationData != null && container.SimulationData.Length != 0)
                {
                    containers.Add(container);
                }
            }

            // Replaces a stale entry for the same list.
            _motionContainerCache.AddOrUpdate(source, new MotionContainerCache { SourceCount = source.Count, Containers = containers });
            return containers;
        }

        /// <summary>
        /// The robot's state at a normalized point (0 to 1) of the simulated program. With <paramref name="fillReaches"/> a
        /// sample that was never checked gets its reach flags from the axis limits, as the simulation sets them.
        /// </summary>
        public RobotState StateFromSimulationData(List<SimulationDataContainer> simulationDataContainers, IKinematicSolverSettings settings, List<Task> tasks, float state, bool includeVariables = true, bool fillReaches = false)
        {
            if (simulationDataContainers == null || simulationDataContainers.Count == 0)
            {
                Logging.WriteLine("No simulation data provided. Returning null.");
                return null;
            }

            // Values outside [0, 1] keep their fractional part: 1.3 becomes 0.3, -0.25 becomes
            // 0.25 and 2 becomes 0; exactly 1 stays 1.
            if (state > 1f)
            {
                float normalized = state - MathF.Floor(state);
                Logging.WriteLine("Simulation state should be normalized. You provided " + state.ToString() + ". The value was set to " + normalized.ToString() + " instead.");
                state = normalized;
            }
            else if (state < 0f)
            {
                float normalized = MathF.Abs(state) - MathF.Floor(MathF.Abs(state));
                Logging.WriteLine("Simulation state should be normalized. You provided " + state.ToString() + ". The value was set to " + normalized.ToString() + " instead.");
                state = normalized;
            }

            var containers = GetMotionContainers(simulationDataContainers);
            // Only flow checks or commands without motion.
            if (containers.Count == 0)
            {
                Logging.WriteLine("The task has no motion to sample. Returning null.");
                return null;
            }

            float time;
            var lastSamples = containers.Last().SimulationData;
            // The end of the program is the time of the last sample of the last target.
            if (lastSamples != null && lastSamples.Last().InterpolatedData.Length != 0)
            {
                time = lastSamples.Last().InterpolatedData.Last().Time * state;
            }
            else
            {
                time = lastSamples.Last().Time * state;
            }

            string previousToolId = "";
            string currentToolId;

            // A binary search by time over the containers, through the comparer. A time between
            // containers gives the later one, an exact hit on container i also gives i + 1, a time
            // past the end takes the last container, and state 0 always the first.
            int containerIndex = containers.BinarySearch(new SimulationDataContainer { Time = time }, new SimulationDataContainerTimeComparer());
            containerIndex = Math.Abs(~containerIndex);
            if (containerIndex == containers.Count)
            {
                containerIndex--;
            }
            else if (state == 0f)
            {
                containerIndex = 0;
            }

            var samples = containers[containerIndex].SimulationData;

            // A hold takes the tool of the nearest motion group
            IMotionGroup holdGroup = null;
            // At a hold or just after one, the tool is taken from the nearest motion group before
            // it, or failing that after it.
            if (containers[containerIndex].Command.Type == CommandType.Hold || containerIndex >= 1 && containers[containerIndex - 1].Command.Type == CommandType.Hold)
            {
                for (int k = containerIndex; k >= 0; k--)
                {
                    if (containers[k].Command.Category == CommandCategory.Motion)
                    {
                        holdGroup = (IMotionGroup)containers[k].Command;
                        break;
                    }
                }

                for (int k = containerIndex + 1; holdGroup == null && k < containers.Count; k++)
                {
                    if (containers[k].Command.Category == CommandCategory.Motion)
                    {
                        holdGroup = (IMotionGroup)containers[k].Command;
                    }
                }

                currentToolId = holdGroup.ToolID;
            }
            else
            {
                currentToolId = ((IMotionGroup)containers[containerIndex].Command).ToolID;
            }

            var probe = new SimulationData { Time = time };
            var comparer = new SimulationDataTimeComparer();
            // The same search among the container's targets, then among the target's samples; past
            // the end the last one is taken.
            int sampleIndex = Math.Abs(~Array.BinarySearch(samples, probe, comparer));
            if (sampleIndex == samples.Length)
            {
                sampleIndex--;
            }

            var sample = samples[sampleIndex];
            int stepIndex = Math.Abs(~Array.BinarySearch(sample.InterpolatedData, probe, comparer));
            if (stepIndex == sample.InterpolatedData.Length)
            {
                stepIndex--;
            }

            SimulationData from = null;
            SimulationData to = stepIndex < 0 ? sample : sample.InterpolatedData[stepIndex];

            string toolId = "";
            var result = new SimulationData(to);

            // The sample found is the first of its target, so the interval starts at the previous
            // target's last sample, the previous container's last sample, or the start of the
            // program.
            if (stepIndex == 0)
            {
                if (containerIndex == 0 && sampleIndex == 0)
                {
                    previousToolId = currentToolId;
                    var firstSample = containers[containerIndex].SimulationData.First();
                    from = firstSample.InterpolatedData.Length == 0 ? firstSample : firstSample.InterpolatedData.First();
                }
                else if (sampleIndex > 0)
                {
                    var before = containers[containerIndex].SimulationData[sampleIndex - 1];
                    from = before.InterpolatedData.Length == 0 ? before : before.InterpolatedData.Last();
                }
                else if (containerIndex > 0 && sampleIndex == 0)
                {
                    previousToolId = containers[containerIndex - 1].Command.Type == CommandType.Hold
                        ? holdGroup.ToolID
                        : ((IMotionGroup)containers[containerIndex - 1].Command).ToolID;

                    var before = containers[containerIndex - 1].SimulationData.Last();
                    // A previous target with at most one sample is used as it is.
                    from = before.InterpolatedData.Length <= 1 ? before : before.InterpolatedData.Last();
                }
            }
            else if (stepIndex - 1 < 0)
            {
                from = sample;
            }
            else
            {
                from = sample.InterpolatedData[stepIndex - 1];
            }

            if (previousToolId == "")
            {
                previousToolId = from.ToolID;
            }

            // Where the time falls between the two samples. Example: from 2.0 s to 2.1 s, a time
            // of 2.04 s gives 0.4; a zero-length interval gives infinity or NaN, both read as 0.
            float factor = (time - from.Time) / (to.Time - from.Time);
            if (float.IsInfinity(factor))
            {
                factor = 0f;
            }

            if (float.IsNaN(factor))
            {
                factor = 0f;
            }

            var transformations = new List<List<CoordinateSystem>>();
            bool externalTool = false;
            IMotionGroup group = null;
            if (containers[containerIndex].Command.Type == CommandType.Hold)
            {
                group = holdGroup;
            }
            else if (containers[containerIndex].Command.Category == CommandCategory.Motion)
            {
                group = (IMotionGroup)containers[containerIndex].Command;
            }

            if (group != null && settings.Robot.Properties != null)
            {
                externalTool = settings.Robot.Properties.ToolDictionary[group.ToolID].ToolType == FrameType.External;
            }

            // Joint moves interpolate their joints linearly and are solved forward.
            if (to.Motion.Type == CommandType.PTP || to.Motion.Type == CommandType.Axis)
            {
                result.JointData.AxisValues = AxisValuesInterpolation(from.JointData.AxisValues, to.JointData.AxisValues, factor);
                toolId = group.ToolID;
                result = ForwardKinematics(result.JointData, settings.Robot, group, null, transformations);
                result.ExternalAxisOutOfReach = (bool[])to.ExternalAxisOutOfReach?.Clone();
            }
            else
            {
                CoordinateSystem start, end;
                if (externalTool)
                {
                    // With an external tool both ends are rebuilt from the flanges, the tool frame
                    // and the motion base.
                    var fromFlange = new CoordinateSystem(from.CartesianData.Position.Matrix);
                    var toFlange = new CoordinateSystem(to.CartesianData.Position.Matrix);
                    var tcp = new CoordinateSystem(settings.Robot.Properties.ToolDictionary[group.ToolID].TCP.Matrix);
                    start = new CoordinateSystem(tcp);
                    start.Transform(Transform.CSToCS(fromFlange, CoordinateSystem.WorldXY));
                    end = new CoordinateSystem(tcp);
                    end.Transform(Transform.CSToCS(toFlange, CoordinateSystem.WorldXY));
                    var motionBase = new CoordinateSystem(group.Base.BaseFrame.Matrix);
                    start.Transform(Transform.CSToCS(motionBase, CoordinateSystem.WorldXY));
                    end.Transform(Transform.CSToCS(motionBase, CoordinateSystem.WorldXY));
                }
                else
                {
                    // After a tool change the start is seen through the new tool, and the state
                    // jumps to the end of the interval.
                    if (previousToolId != currentToolId)
                    {
                        from = ForwardKinematics(from.JointData, settings.Robot, group, null, null);
                        start = new CoordinateSystem(from.CartesianData.Position.Parent);
                        factor = 1f;
                    }
                    else if (from.Motion.Type == CommandType.PTP)
                    {
                        // A PTP start uses its programmed target pose.
                        start = new CoordinateSystem(((PTP)from.Motion).Target.Position.Matrix);
                    }
                    else if (from.Motion.Type == CommandType.Axis)
                    {
                        from = ForwardKinematics(from.JointData, settings.Robot, group, null, null);
                        start = new CoordinateSystem(from.CartesianData.Position.Parent);
                    }
                    else
                    {
                        start = new CoordinateSystem(from.CartesianData.Position.Matrix);
                    }

                    end = new CoordinateSystem(to.CartesianData.Position.Matrix);
                }

                var frames = CoordinateSystemInterpolation(start, end, new[] { factor });
                result.JointData.ExternalAxisValues = AxisValuesInterpolation(from.JointData.ExternalAxisValues, to.JointData.ExternalAxisValues, factor);
                result.CartesianData.ExternalAxisValues = result.JointData.ExternalAxisValues;
                result.CartesianData.Position.Matrix = frames[0].GetMatrix4x4;
                toolId = group.ToolID;
                // The interpolated pose is solved inverse, then forward to collect the link
                // transformations, then turned nearest to the starting joints.
                result = InverseKinematics(result.CartesianData, settings.Robot, group, null);
                result = ForwardKinematics(result.JointData, settings.Robot, group, null, transformations);
                MatchAxisValues(from.JointData.AxisValues, result.JointData, settings.Robot.Properties.AxisRangeMin, settings.Robot.Properties.AxisRangeMax);
            }

            // Flags are copied from the later sample of the interval.
            result.IsColliding = to.IsColliding;
            result.IsOutOfReach = (bool[])to.IsOutOfReach?.Clone();
            result.IsSingularity = to.IsSingularity;
            // Only a sample that was never checked gets its reach flags filled here.
            if (fillReaches && result.IsOutOfReach == null)
            {
                CheckReachabilityInPlace(ref result, settings.Robot);
                CheckExternalReachabilityInPlace(ref result, settings.Robot);
            }

            var robotTransformations = new Matrix4x4[transformations.Count][];
            for (int k = 0; k < transformations.Count; k++)
            {
                robotTransformations[k] = new Matrix4x4[transformations[k].Count];
                for (int e = 0; e < transformations[k].Count; e++)
                {
                    robotTransformations[k][e] = transformations[k][e].GetMatrix4x4;
                }
            }

            var flange = new CoordinateSystem(settings.Robot.Properties.FlangeCS);
            // The flange is placed by the first transformation list at index AxisCenter.Length,
            // the frame after the last axis.
            flange.Transform(Transform.CSToCS(CoordinateSystem.WorldXY, transformations[0][settings.Robot.Properties.AxisCenter.Length]));

            // Variables are written only for robots with six or more axes.
            if (result.JointData.AxisValues.Length >= 6)
            {
                for (int k = 0; k < result.JointData.AxisValues.Length; k++)
                {
                    string name = VariablePrefix + " Axis Position " + AxisVariableLetter + (k + 1).ToString();
                    settings.Robot.VariableDirectory[name] = new Variable(name, result.JointData.AxisValues[k]);
                }

                string factorName = VariablePrefix + " Simulation Factor";
                settings.Robot.VariableDirectory[factorName] = new Variable(factorName, state);
            }

            var robotState = new RobotState
            {
                ToolID = toolId,
                AxisPosition = result.JointData,
                AxisAlarm = CheckReachabilityAssignCollision(ref result, settings.Robot),
                ExternalAxisAlarm = CheckExternalReachabilityAssignCollision(ref result, settings.Robot),
                RobotTransformations = robotTransformations,
                RootFrame = settings.Robot.Properties.RootCS,
                ToolFrame = result.CartesianData.Position.Matrix,
                FlangeFrame = flange.GetMatrix4x4,
                NormalizedToolpathFactor = state
            };

            if (includeVariables)
            {
                robotState.Variables = ZENTANOR.Core.Static.Data.GetAllVariables();
            }

            robotState.RobotID = settings.Robot.ID;
            // The task ID is the last task's name.
            robotState.TaskID = tasks.Count > 0 ? tasks[^1].Name : "";
            if (from.Motion != null)
            {
                robotState.CommandID = from.Motion.Data != null ? from.Motion.Data.ID : "";
            }
            else
            {
                robotState.CommandID = "";
            }

            robotState.Status = RobotStatus.Idle;
            return robotState;
        }

        /// <summary>
        /// The robot's state at a joint position.
        /// </summary>
        public RobotState StateFromJointPosition(JointTarget target, string toolID, Base robotBase, IKinematicSolverSettings settings)
        {
            if (settings.Robot == null)
            {
                // Waits, polling every millisecond, until another thread sets the robot.
                while (settings.Robot == null)
                {
                    Thread.Sleep(1);
                }
            }

            var transformations = new List<List<CoordinateSystem>>();
            var data = new SimulationData();
            var group = new PTPMotionGroup
            {
                ToolID = toolID,
                Base = robotBase
            };
            data.JointData = target;
            // Solves the joint target forward and collects the link transformations for the state.
            data = ForwardKinematics(data.JointData, settings.Robot, group, null, transformations);

            var robotTransformations = new Matrix4x4[transformations.Count][];
            for (int k = 0; k < transformations.Count; k++)
            {
                robotTransformations[k] = new Matrix4x4[transformations[k].Count];
                for (int e = 0; e < transformations[k].Count; e++)
                {
                    robotTransformations[k][e] = transformations[k][e].GetMatrix4x4;
                }
            }

            var flange = new CoordinateSystem(settings.Robot.Properties.FlangeCS);
            flange.Transform(Transform.CSToCS(CoordinateSystem.WorldXY, transformations[0][settings.Robot.Properties.AxisCenter.Length]));

            return new RobotState
            {
                ToolID = toolID,
                AxisPosition = data.JointData,
                AxisAlarm = CheckReachabilityAssignCollision(ref data, settings.Robot),
                ExternalAxisAlarm = CheckExternalReachabilityAssignCollision(ref data, settings.Robot),
                RobotTransformations = robotTransformations,
                RootFrame = settings.Robot.Properties.RootCS,
                ToolFrame = data.CartesianData.Position.Matrix,
                FlangeFrame = flange.GetMatrix4x4,
                NormalizedToolpathFactor = 0f,
                Status = RobotStatus.Idle
            };
        }

        /// <summary>
        /// The link-frame angles of a joint target, for solvers that provide them; none by default.
        /// </summary>
        protected internal virtual bool TryGetLinkFrameFkAngles(JointTarget target, IRobotProperties robotData, Span<float> radians, out LinkFrameFkTraits traits)
        {
            // No angles and default traits: callers must fall back to the general path.
            traits = default;
            return false;
        }

        /// <summary>
        /// The frames must come in rows: one for the robot with one more frame than axes, one per
        /// external axis with one frame per geometry, and, with a cell group, a last row of one
        /// frame; any other shape fails.
        /// </summary>
        private static bool ShapeMatches(Matrix4x4[][] frames, int groupCount, int axisCount, ExternalAxis[] externalAxes, bool cellGroup)
        {
            if (frames.Length != groupCount || frames[0].Length != axisCount + 1)
            {
                return false;
            }

            if (externalAxes != null)
            {
                for (int i = 0; i < externalAxes.Length; i++)
                {
                    if (frames[1 + i].Length != externalAxes[i].Geometry.Length)
                    {
                        return false;
                    }
                }
            }

            if (cellGroup && frames[groupCount - 1].Length != 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A cell frame is needed only when the cell has meshes or hulls, as the gate asks; any
        /// other gate never opens.
        /// </summary>
        private static bool CellGateOpen(CellFrameGate gate, IRobotProperties robotData) => gate switch
        {
            CellFrameGate.Meshes => robotData.CellGeometry != null && robotData.CellGeometry.Meshes.Count > 0,
            CellFrameGate.Hulls => robotData.CellGeometry != null && robotData.CellGeometry.CollisionConvexHull.Count > 0,
            _ => false,
        };
    }
}
