/*
 * Builds a piecewise cubic Hermite interpolation over the simulated frames of a motion command
 * list, then evaluates it per channel group at a fraction of a segment. Build flattens the frames
 * of all motion groups into one sequence. It marks where the curve must come to rest or break:
 * holds, waits, tool changes, axis-type motions, zero time steps and zero exit speed. It packs
 * each frame's joint, external and Cartesian values into one NaN-padded knot, gives moving knots
 * central-difference tangents, and stores a segment under each segment's end frame. The evaluate
 * methods look that segment up and blend its two knots. The plan is not changed after Build, which
 * returns null whenever it cannot produce a usable set of segments.
 */
using System;
using System.Collections.Generic;

namespace ZENTANOR.Library.Solvers.Generic
{
	/// <summary>
	/// Per-link-kind cell gates and flags used when solving the frame of a linear rail setup.
	/// </summary>
	public readonly struct LinkFrameFkTraits
	{
		public CellFrameGate InitCell { get; init; }
		public CellFrameGate RailCell { get; init; }
		public CellFrameGate SingleCell { get; init; }
		public CellFrameGate DoubleCell { get; init; }
		public bool HasAgv { get; init; }
	}

	/// <summary>
	/// Piecewise cubic Hermite plan over the simulated frames of a command list, keyed by each segment's
	/// end frame. Joint axes, joint external axes, the Cartesian origin and Cartesian external axes are
	/// evaluated on separate channels; a channel group that is not finite on a segment is not evaluated.
	/// </summary>
	public sealed class SplinePlan
	{
		/// <summary>
		/// Serves as both the smallest accepted time step between knots and the largest joint
		/// change that still counts as standing still.
		/// </summary>
		private const float MinKnotSpacing = 1e-4f;
		private const float DwellEpsilon = 1e-4f;

		/// <summary>
		/// One segment per frame that ends it; frames that open a barrier have no entry, so
		/// evaluating at them yields null or false.
		/// </summary>
		private readonly Dictionary<ZENTANOR.Core.Classes.SimulationData, Segment> _segments;
		/// <summary>
		/// The three counts are maxima over all frames and fix the channel layout: axes, joint
		/// externals, three Cartesian origin values, then Cartesian externals; the offsets below
		/// mirror that order.
		/// </summary>
		private readonly int _axisCount;
		private readonly int _jointExternalCount;
		private readonly int _cartesianExternalCount;
		private int JointExternalOffset => _axisCount;
		private int CartesianOffset => _axisCount + _jointExternalCount;
		private int CartesianExternalOffset => _axisCount + _jointExternalCount + 3;

		private SplinePlan(Dictionary<ZENTANOR.Core.Classes.SimulationData, Segment> segments, int axisCount,
		                   int jointExternalCount, int cartesianExternalCount)
		{
			_segments = segments;
			_axisCount = axisCount;
			_jointExternalCount = jointExternalCount;
			_cartesianExternalCount = cartesianExternalCount;
		}

		public static SplinePlan Build(System.Collections.Generic.List<ZENTANOR.Core.Interfaces.ICommand> commands,
			ZENTANOR.Core.Classes.Robot robot, Solver solver)
		{
			ZENTANOR.Core.Interfaces.IRobotProperties props = robot?.Properties;
			if (commands == null || props == null)
			{
				return null;
			}

			System.Collections.Generic.List<ZENTANOR.Core.Classes.SimulationData> framesList = new();
			System.Collections.Generic.List<ZENTANOR.Core.Interfaces.IMotionGroup> groupsList = new();
			System.Collections.Generic.List<bool> dwellList = new();
			System.Collections.Generic.List<bool> barrierList = new();

			bool firstInGroup = true;
			bool previousSynchronousMotion = false;
			string previousToolId = null;
			// The four lists stay index-aligned: each accepted frame adds exactly one entry to
			// each.
			foreach (ZENTANOR.Core.Interfaces.ICommand command in commands)
			{
				if (command.Category == ZENTANOR.Core.Primitives.Enums.CommandCategory.Motion)
				{
					ZENTANOR.Core.Interfaces.IMotionGroup group = (ZENTANOR.Core.Interfaces.IMotionGroup)command;
					ZENTANOR.Core.Classes.SimulationData[] groupFrames = group.SimulationData;
					if (groupFrames == null || groupFrames.Length == 0)
					{
						// An empty group makes the next recorded frame start at rest.
						firstInGroup = true;
						continue;
					}

					// A tool change starts a new segment that is not connected to the previous one.
					bool afterToolChange = previousToolId != null && group.ToolID != previousToolId;

					for (int index = 0; index < groupFrames.Length; index++)
					{
						if (groupFrames[index]?.JointData?.AxisValues == null)
						{
							// A single frame without joint axis values abandons the whole plan.
							return null;
						}

						framesList.Add(groupFrames[index]);
						groupsList.Add(group);
						// The first frame after an empty group or a hold or wait starts at
						// rest.
						dwellList.Add(firstInGroup);
						bool synchronousMotion = groupFrames[index].Motion != null
						                         && groupFrames[index].Motion.Type
						                         == ZENTANOR.Core.Primitives.Enums.CommandType.Axis;
						barrierList.Add(false);
						firstInGroup = false;

						int flatIndex = framesList.Count - 1;
						// At the first frame of a group after a tool change, the segment into it
						// is dropped and both frames around the break come to rest; nothing
						// happens when no earlier frame exists.
						if (index == 0 & afterToolChange && flatIndex > 0)
						{
							barrierList[flatIndex] = true;
							dwellList[flatIndex - 1] = true;
							dwellList[flatIndex] = true;
						}

						// A synchronous motion and the motion following it are split off and start at rest.
						if (synchronousMotion || previousSynchronousMotion)
						{
							barrierList[flatIndex] = true;
							dwellList[flatIndex] = true;
							if (flatIndex > 0)
							{
								dwellList[flatIndex - 1] = true;
							}
						}

						previousSynchronousMotion = synchronousMotion;
					}

					previousToolId = group.ToolID;
				}
				else if (command.Type == ZENTANOR.Core.Primitives.Enums.CommandType.Hold
				         || command.Type == ZENTANOR.Core.Primitives.Enums.CommandType.WaitForVariable)
				{
					// A hold or a wait ends the preceding motion at rest and restarts at rest.
					if (dwellList.Count > 0)
					{
						// Only the last recorded frame is touched; a hold before any motion just
						// sets firstInGroup.
						dwellList[dwellList.Count - 1] = true;
					}

					firstInGroup = true;
				}
			}

			if (framesList.Count < 2)
			{
				return null;
			}

			// Both ends always dwell, which also keeps the central-difference loop below from
			// reading before index 0 or past the last knot.
			dwellList[0] = true;
			dwellList[framesList.Count - 1] = true;

			int axisCount = 0;
			int jointExternalCount = 0;
			int cartesianExternalCount = 0;
			foreach (ZENTANOR.Core.Classes.SimulationData frame in framesList)
			{
				axisCount = Math.Max(axisCount, frame.JointData.AxisValues.Length);
				jointExternalCount = Math.Max(jointExternalCount, frame.JointData.ExternalAxisValues?.Length ?? 0);
				// Cartesian externals come from CartesianData when non-empty, otherwise from the
				// joint external values, so the widest of either sets the count.
				cartesianExternalCount = Math.Max(cartesianExternalCount, CartesianExternals(frame)?.Length ?? 0);
			}

			int channelCount = axisCount + jointExternalCount + 3 + cartesianExternalCount;
			Knot[] knots = new Knot[framesList.Count];
			for (int index = 0; index < framesList.Count; index++)
			{
				float[] values = new float[channelCount];
				// Channels a frame does not supply stay NaN, which later marks the matching
				// channel group invalid on any segment touching that frame.
				Array.Fill(values, float.NaN);
				FillRange(values, 0, framesList[index].JointData.AxisValues);
				FillRange(values, axisCount, framesList[index].JointData.ExternalAxisValues);
				FillCartesianOrigin(framesList[index], groupsList[index], robot, solver,
					values, axisCount + jointExternalCount);
				FillRange(values, axisCount + jointExternalCount + 3, CartesianExternals(framesList[index]));
				knots[index] = new Knot { Time = framesList[index].Time, Values = values,
					Tangents = new float[channelCount] };
			}

			bool[] jointDwell = new bool[framesList.Count];
			for (int index = 1; index < framesList.Count; index++)
			{
				// Frames without a measurable time step break the plan; frames that do not move the joints dwell.
				if (!(knots[index].Time - knots[index - 1].Time > MinKnotSpacing))
				{
					barrierList[index] = true;
					dwellList[index - 1] = true;
					dwellList[index] = true;
					continue;
				}

				// MaxJointDistance returns infinity on any NaN channel, so frames with fewer axes
				// than the maximum never count as standing still.
				if (MaxJointDistance(knots[index - 1], knots[index], axisCount + jointExternalCount) < MinKnotSpacing)
				{
					jointDwell[index] = true;
					dwellList[index - 1] = true;
					dwellList[index] = true;
				}
			}

			// A frame without exit speed ends at rest.
			for (int index = 0; index < framesList.Count - 1; index++)
			{
				// The last frame is skipped because it already dwells.
				if (framesList[index].EndSpeedFactor <= 0)
				{
					dwellList[index] = true;
				}
			}

			for (int index = 0; index < framesList.Count; index++)
			{
				// Dwell knots keep the zero tangents from their fresh arrays. A moving knot gets
				// (next − previous) / (time span), e.g. values 0, 2, 6 at times 0, 1, 3 give
				// tangent 6 / 3 = 2 per time unit. A NaN neighbour makes the tangent NaN.
				if (!dwellList[index])
				{
					float span = knots[index + 1].Time - knots[index - 1].Time;
					for (int channel = 0; channel < channelCount; channel++)
					{
						knots[index].Tangents[channel] = (knots[index + 1].Values[channel] - knots[index - 1].Values[channel]) / span;
					}
				}
			}

			Dictionary<ZENTANOR.Core.Classes.SimulationData, Segment> segments = new(framesList.Count);
			for (int index = 1; index < framesList.Count; index++)
			{
				if (barrierList[index])
				{
					continue;
				}
				Segment segment = new()
				{
					Start = knots[index - 1],
					End = knots[index],
					Dwell = jointDwell[index],
					JointAxesValid = RangeFinite(knots[index - 1], knots[index], 0, axisCount),
					JointExternalValid = RangeFinite(knots[index - 1], knots[index], axisCount, jointExternalCount),
					CartesianValid = RangeFinite(knots[index - 1], knots[index], axisCount + jointExternalCount, 3),
					CartesianExternalValid = RangeFinite(knots[index - 1], knots[index], axisCount + jointExternalCount + 3, cartesianExternalCount)
				};

				// A frame already present as a key discards the entire plan rather than overwrite
				// a segment.
				if (!segments.TryAdd(framesList[index], segment))
				{
					return null;
				}
			}

			return segments.Count > 0
				? new SplinePlan(segments, axisCount, jointExternalCount, cartesianExternalCount)
				: null;
		}

		public float[] EvaluateJointAxes(ZENTANOR.Core.Classes.SimulationData segmentEnd, float timeFraction)
		{
			return EvaluateRange(segmentEnd, 0, _axisCount, ChannelGroup.JointAxes, timeFraction);
		}

		public float[] EvaluateJointExternal(ZENTANOR.Core.Classes.SimulationData segmentEnd, float timeFraction)
		{
			return EvaluateRange(segmentEnd, JointExternalOffset, _jointExternalCount, ChannelGroup.JointExternal, timeFraction);
		}

		public float[] EvaluateCartesianExternal(ZENTANOR.Core.Classes.SimulationData segmentEnd, float timeFraction)
		{
			return EvaluateRange(segmentEnd, CartesianExternalOffset, _cartesianExternalCount, ChannelGroup.CartesianExternal, timeFraction);
		}

		public bool TryEvaluateCartesianOrigin(ZENTANOR.Core.Classes.SimulationData segmentEnd, float timeFraction, out System.Numerics.Vector3 origin)
		{
			origin = default;
			if (!_segments.TryGetValue(segmentEnd, out Segment segment) || !segment.CartesianValid)
			{
				return false;
			}

			int offset = CartesianOffset;
			// A standstill segment returns its start origin regardless of the time fraction.
			if (segment.Dwell)
			{
				origin = new System.Numerics.Vector3(segment.Start.Values[offset], segment.Start.Values[offset + 1], segment.Start.Values[offset + 2]);
				return true;
			}

			// Fractions outside 0..1 are clamped, so the result never extrapolates past the
			// segment's knots.
			float clampedTime = Math.Clamp(timeFraction, 0f, 1f);
			origin = new System.Numerics.Vector3(EvaluateChannel(segment, offset, clampedTime),
			                                     EvaluateChannel(segment, offset + 1, clampedTime),
			                                     EvaluateChannel(segment, offset + 2, clampedTime));
			return true;
		}

		private float[] EvaluateRange(ZENTANOR.Core.Classes.SimulationData segmentEnd, int offset, int count, ChannelGroup group, float timeFraction)
		{
			if (!_segments.TryGetValue(segmentEnd, out Segment segment))
			{
				return null;
			}

			// The default arm stands for CartesianExternal; the Cartesian origin goes through
			// TryEvaluateCartesianOrigin instead.
			if (!(group switch
				{
					ChannelGroup.JointAxes => segment.JointAxesValid,
					ChannelGroup.JointExternal => segment.JointExternalValid,
					_ => segment.CartesianExternalValid
				}))
			{
				return null;
			}

			// A new array is returned on each call, sized by the maximum count for the group.
			float[] values = new float[count];
			if (segment.Dwell)
			{
				Array.Copy(segment.Start.Values, offset, values, 0, count);
				return values;
			}

			float clampedTime = Math.Clamp(timeFraction, 0f, 1f);
			for (int index = 0; index < count; index++)
			{
				values[index] = EvaluateChannel(segment, offset + index, clampedTime);
			}

			return values;
		}

		private static float EvaluateChannel(Segment segment, int channel, float u)
		{
			// Tangents are per time unit, so they are scaled by the segment duration for the 0..1
			// parameter. At u = 0.5 the weights are 0.5, 0.125, 0.5 and −0.125, giving the average
			// of both values plus dt·(startTangent − endTangent)/8.
			float dt = segment.End.Time - segment.Start.Time;
			float uu = u * u;
			float uuu = uu * u;
			float h00 = 2f * uuu - 3f * uu + 1f;
			float h10 = uuu - 2f * uu + u;
			float h01 = -2f * uuu + 3f * uu;
			float h11 = uuu - uu;
			return h00 * segment.Start.Values[channel] + h10 * dt * segment.Start.Tangents[channel]
				+ h01 * segment.End.Values[channel] + h11 * dt * segment.End.Tangents[channel];
		}

		private static void FillRange(float[] values, int offset, float[] source)
		{
			if (source == null)
			{
				return;
			}

			for (int index = 0; index < source.Length; index++)
			{
				values[offset + index] = source[index];
			}
		}

		private static float[] CartesianExternals(ZENTANOR.Core.Classes.SimulationData data)
		{
			float[] values = data.CartesianData?.ExternalAxisValues;
			// An empty Cartesian external array falls back to the joint external values just like
			// a null one.
			return values != null && values.Length > 0 ? values : data.JointData?.ExternalAxisValues;
		}

		private static void FillCartesianOrigin(ZENTANOR.Core.Classes.SimulationData data, ZENTANOR.Core.Interfaces.IMotionGroup group,
			ZENTANOR.Core.Classes.Robot robot, Solver solver, float[] values, int offset)
		{
			try
			{
				System.Numerics.Vector3 origin;
				ZENTANOR.Core.Classes.Tool tool = null;
				// A null tool id is looked up as the empty string; a missing dictionary leaves
				// tool null and goes to the Cartesian branch.
				robot.Properties?.ToolDictionary?.TryGetValue(group.ToolID ?? string.Empty, out tool);
				if (tool != null && tool.ToolType == ZENTANOR.Core.Primitives.Enums.FrameType.External)
				{
					// For an external tool the origin comes from forward kinematics on the frame's
					// joint data rather than from its stored Cartesian data.
					var baseData = solver.ForwardKinematics(data.JointData, robot, group, data.Motion, null);
					origin = new ZENTANOR.Core.Geometry.CoordinateSystem(baseData.CartesianData.Position.Matrix).Origin;
				}
				else if (data.CartesianData?.Position != null)
				{
					// With an identity parent the position matrix is used directly; otherwise the parent frame's origin.
					origin = data.CartesianData.Position.Parent.IsIdentity
						? new ZENTANOR.Core.Geometry.CoordinateSystem(data.CartesianData.Position.Matrix).Origin
						: new ZENTANOR.Core.Geometry.CoordinateSystem(data.CartesianData.Position.Parent).Origin;
				}
				else
				{
					// Without a position, the three origin channels stay NaN.
					return;
				}

				values[offset] = origin.X;
				values[offset + 1] = origin.Y;
				values[offset + 2] = origin.Z;
			}
			catch
			{
				// Cartesian channels stay NaN when the origin cannot be determined.
			}
		}

		private static float MaxJointDistance(Knot a, Knot b, int channelCount)
		{
			float result = 0f;
			for (int index = 0; index < channelCount; index++)
			{
				float distance = MathF.Abs(b.Values[index] - a.Values[index]);
				if (float.IsNaN(distance))
				{
					// Treats a missing channel as an infinite move so it can never be taken for a
					// standstill.
					return float.PositiveInfinity;
				}
				if (distance > result)
				{
					result = distance;
				}
			}

			return result;
		}

		private static bool RangeFinite(Knot start, Knot end, int offset, int count)
		{
			for (int index = offset; index < offset + count; index++)
			{
				// Tangents are checked too, because a finite knot next to a NaN neighbour can
				// carry a NaN tangent.
				if (!(float.IsFinite(start.Values[index]) && float.IsFinite(end.Values[index])
				      && float.IsFinite(start.Tangents[index]) && float.IsFinite(end.Tangents[index])))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Values and Tangents have one entry per channel in the shared layout; Time is the frame's
		/// simulation time.
		/// </summary>
		private sealed class Knot
		{
			public float Time;
			public float[] Values;
			public float[] Tangents;
		}

		private sealed class Segment
		{
			public Knot Start;
			public Knot End;
			public bool Dwell;
			public bool JointAxesValid;
			public bool JointExternalValid;
			public bool CartesianValid;
			public bool CartesianExternalValid;
		}

		private enum ChannelGroup
		{
			JointAxes,
			JointExternal,
			CartesianExternal
		}
	}
}
