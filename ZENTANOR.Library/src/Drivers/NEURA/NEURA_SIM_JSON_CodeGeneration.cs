/*
 * Converts robot program commands into JSON strings. motionToString handles motion groups: it
 * emits any tool change first, then passes each CP or PTP motion through linToString,
 * circularToString, ptpToString or axisToString, parses each returned command back and nests it in
 * one container per group. Positions are divided by 1000 and angles converted from degrees to
 * radians, with every number formatted in the invariant culture. The speed fields and the base
 * class's ToolID and BaseID carry state between calls, and the three EmitState overrides save,
 * roll back or reset the speeds. Flow, section and base commands emit nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Xml.Linq;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Library.Drivers.NEURA
{
    public class NEURA_SIM_JSON_CodeGeneration : CodeGeneration
    {
        private RPY _previousCartesian;

        /// <summary>
        /// Last joint speed taken from a PTP or Axis motion. Both float.MinValue at start and NaN
        /// after invalidation differ from any ordinary speed, so the next joint motion always
        /// replaces the value.
        /// </summary>
        private float _jointSpeed = float.MinValue;

        /// <summary>
        /// Last Cartesian speed taken from a LIN or Circular motion, shared by both kinds and
        /// written into their "speed" field.
        /// </summary>
        private float _cartesianSpeed = float.MinValue;

        private string _indentation = " ";

        private float _defaultAcceleration = 0.5f;
        private float _defaultBlending = 0.05f;

        public List<JSON_Container> data = new List<JSON_Container>();
        /// <summary>
        /// Initialize the code generator with default motion parameters.
        /// </summary>
        public NEURA_SIM_JSON_CodeGeneration(float defaultAcceleration, float defaultBlending)
        {
            _defaultAcceleration = defaultAcceleration;
            _defaultBlending = defaultBlending;
        }

        /// <summary>
        /// Adds both speed fields to the base snapshot under their field names, so RestoreEmitState
        /// can roll speed tracking back together with the base state.
        /// </summary>
        protected override System.Collections.Generic.Dictionary<string, object> CaptureEmitState()
        {
            var d = base.CaptureEmitState();
            d["_jointSpeed"] = _jointSpeed;
            d["_cartesianSpeed"] = _cartesianSpeed;
            return d;
        }
        protected override void RestoreEmitState(System.Collections.Generic.Dictionary<string, object> state)
        {
            base.RestoreEmitState(state);
            // The unboxing casts need a snapshot made by CaptureEmitState: a missing key throws
            // KeyNotFoundException, and a value that is not a boxed float throws
            // InvalidCastException.
            _jointSpeed = (float)state["_jointSpeed"];
            _cartesianSpeed = (float)state["_cartesianSpeed"];

        }
        protected override void InvalidateEmitState()
        {
            base.InvalidateEmitState();
            // NaN compares unequal to every value, itself included, so after invalidation the next
            // speed check always takes the incoming speed.
            _jointSpeed = float.NaN;
            _cartesianSpeed = float.NaN;
        }

        /// <summary>
        /// Dispatches on command.Type, and any other type returns an empty list. Tool output is
        /// added to the list before the group's own output, so a tool change always precedes the
        /// motions that use it.
        /// </summary>
        public override List<string> motionToString(ICommand command)
        {
            var list = new List<string>();
            switch (command.Type)
            {
                case CommandType.CPGroup:
                    {
                        var cPMotionGroup = (CPMotionGroup)command;

                        // Tool change
                        var toolToString = base.ResolveToolRobotVariable(((CPMotionGroup)command).ToolID);
                        if (toolToString != ToolID)
                        {
                            list.AddRange(this.toolToString(cPMotionGroup.ToolID));
                            ToolID = toolToString;
                        }
                        // Base change
                        if (cPMotionGroup.Base.BaseId != BaseID)
                        {
                            list.AddRange(this.baseToString(cPMotionGroup.Base.BaseId));
                            BaseID = cPMotionGroup.Base.BaseId;

                        }

                        var motionSegments = new List<List<IMotion>>(); // Holds all segements of linear and circular motions that need grouping, will contain all motions causing segregation as their own segment
                        var tempSegment = new List<IMotion>(); // Holds the current segment of linear and circular motions being processed

                        // Create a JSON container for the CP motion group
                        var cpMotionData = new JSON_Container();
                        cpMotionData.container_type = "CP Motion Group";

                        //Workflow
                        // 1. Iterate through all CP motions
                        // 2. Group linear and circular motions that are consecutive and have the same speed
                        // 3. When a motion with a different speed is encountered, finalize the current segment and start a new one
                        for (var j = 0; j < cPMotionGroup.CPMotions.Length; j++)
                        {
                            var cPMotion = cPMotionGroup.CPMotions[j];
                            if (cPMotion is LIN lin)
                            {
                                if (tempSegment.Count == 0 || (tempSegment.Last() is LIN lastLin && lastLin.Target.Speed[0] == lin.Target.Speed[0]))
                                {
                                    tempSegment.Add(lin);
                                }
                                else
                                {
                                    // Speed change detected, finalize current segment
                                    motionSegments.Add(tempSegment);
                                    // Start new segment with the new speed
                                    tempSegment = new List<IMotion> { lin };
                                }
                            }
                            else if (cPMotion is Circular circular)
                            {
                                // Only the first target's speed is compared, and the speeds of the
                                // other two targets play no part in grouping.
                                if (tempSegment.Count == 0 || (tempSegment.Last() is Circular lastCircular && lastCircular.Targets[0].Speed[0] == circular.Targets[0].Speed[0]))
                                {
                                    tempSegment.Add(circular);
                                }
                                else
                                {
                                    // Speed change detected, finalize current segment
                                    motionSegments.Add(tempSegment);
                                    // Start new segment with the new speed
                                    tempSegment = new List<IMotion> { circular };
                                }
                            }
                        }
                        // Add the last segment if it has any motions
                        if (tempSegment.Count > 0)
                        {
                            motionSegments.Add(tempSegment);
                        }

                        //Process each segment to generate code strings
                        foreach (var segment in motionSegments)
                        {
                            if (segment[0] is LIN)
                            {
                                // A LIN segment takes its Cartesian speed from its first motion,
                                // and linToString updates the same field again for each motion.
                                if (((LIN)segment[0]).Target.Speed[0] != _cartesianSpeed)
                                {
                                    _cartesianSpeed = ((LIN)segment[0]).Target.Speed[0];
                                }
                                foreach (var cPMotion in segment)
                                {

                                    // Each per-motion method returns a one-element list holding a
                                    // serialized JSON_Command. It is parsed back into an object so
                                    // it can sit in the container's command list and be serialized
                                    // once with it.
                                    cpMotionData.commands.Add(JsonSerializer.Deserialize<JSON_Command>(this.linToString((LIN)cPMotion, cPMotionGroup)[0]));
                                }
                            }
                            else if (segment[0] is Circular)
                            {

                                foreach (var cPMotion in segment)
                                {
                                    // Circular motions update the shared speed one by one, because
                                    // each carries its own first-target speed.
                                    if (((Circular)cPMotion).Targets[0].Speed[0] != _cartesianSpeed)
                                    {
                                        _cartesianSpeed = ((Circular)cPMotion).Targets[0].Speed[0];
                                    }

                                    cpMotionData.commands.Add(JsonSerializer.Deserialize<JSON_Command>(this.circularToString((Circular)cPMotion, cPMotionGroup)[0]));

                                }

                            }
                        }
                        // One container string is added per CP group even when no motion matched,
                        // in which case its commands list is empty.
                        list.Add(JsonSerializer.Serialize(cpMotionData));
                        break;
                    }
                case CommandType.PTPGroup:
                    {
                        var pTPMotionGroup = (PTPMotionGroup)command;


                        // Create a JSON container for the PTP motion group
                        var ptpMotionData = new JSON_Container();
                        ptpMotionData.container_type = "PTP Motion Group";


                        // Tool change
                        var toolToString = base.ResolveToolRobotVariable(pTPMotionGroup.ToolID);
                        if (toolToString != ToolID)
                        {
                            list.AddRange(this.toolToString(pTPMotionGroup.ToolID));
                            ToolID = toolToString;
                        }
                        // Base change
                        if (pTPMotionGroup.Base.BaseId != BaseID)
                        {
                            list.AddRange(this.baseToString(pTPMotionGroup.Base.BaseId));
                            BaseID = pTPMotionGroup.Base.BaseId;

                        }

                        var motionSegments = new List<List<(int, IMotion)>>(); // Holds all segements of ptp and axis motions that need grouping, will contain all motions causing segregation as their own segment
                        var tempSegment = new List<(int, IMotion)>(); // Holds the current segment of ptp and axis motions beingprocessed
                        // Speed of the last motion added to a segment. Unlike the CP loop, PTP and
                        // Axis motions share a segment whenever their speeds are equal.
                        float prevSpeed = _jointSpeed;

                        //Workflow
                        // 1. Iterate through all PTP motions
                        // 2. Group PTP and Axis motions that are consecutive and have the same speed
                        // 3. When a motion with a different speed is encountered, finalize the current segment and start a new one
                        for (var j = 0; j < pTPMotionGroup.PTPMotions.Length; j++)
                        {
                            var pTPMotion = pTPMotionGroup.PTPMotions[j];
                            if (pTPMotion is PTP ptp)
                            {
                                if (tempSegment.Count == 0 || prevSpeed == ptp.Target.Speed[0])
                                {
                                    tempSegment.Add((j, ptp));
                                    prevSpeed = ptp.Target.Speed[0];
                                }
                                else
                                {
                                    // Speed change detected, finalize current segment
                                    motionSegments.Add(tempSegment);
                                    prevSpeed = ptp.Target.Speed[0];
                                    // Start new segment with the new speed
                                    tempSegment = new List<(int, IMotion)> { (j, ptp) };
                                }
                            }
                            else if (pTPMotion is Axis axis)
                            {
                                if (tempSegment.Count == 0 || prevSpeed == axis.Target.Speed[0])
                                {
                                    tempSegment.Add((j, axis));
                                    prevSpeed = axis.Target.Speed[0];
                                }
                                else
                                {
                                    // Speed change detected, finalize current segment
                                    motionSegments.Add(tempSegment);
                                    prevSpeed = axis.Target.Speed[0];
                                    // Start new segment with the new speed
                                    tempSegment = new List<(int, IMotion)> { (j, axis) };
                                }

                            }
                        }
                        // Add the last segment if it has any motions
                        if (tempSegment.Count > 0)
                        {
                            motionSegments.Add(tempSegment);
                        }


                        // Process each segment to generate code strings
                        foreach (var segment in motionSegments)
                        {
                            // The segment's first motion sets _jointSpeed, whether it is a PTP or
                            // an Axis.
                            if (segment[0].Item2 is PTP)
                            {
                                if (((PTP)segment[0].Item2).Target.Speed[0] != _jointSpeed)
                                {
                                    _jointSpeed = ((PTP)segment[0].Item2).Target.Speed[0];
                                }
                            }
                            else if (segment[0].Item2 is Axis)
                            {
                                if (((Axis)segment[0].Item2).Target.Speed[0] != _jointSpeed)
                                {
                                    _jointSpeed = ((Axis)segment[0].Item2).Target.Speed[0];
                                }
                            }

                            foreach (var pTPMotion in segment)
                            {
                                // This is the motion's original position in the group, not its
                                // position in the segment.
                                int j = pTPMotion.Item1;
                                var item = pTPMotion.Item2;
                                if (item is PTP ptp)
                                {
                                    ptpMotionData.commands.Add(JsonSerializer.Deserialize<JSON_Command>(this.ptpToString(ptp, pTPMotionGroup, j)[0]));
                                }
                                else if (item is Axis axis)
                                {
                                    ptpMotionData.commands.Add(JsonSerializer.Deserialize<JSON_Command>(this.axisToString(axis, pTPMotionGroup)[0]));
                                }
                            }
                        }

                        // As with CP groups, one container is emitted per PTP group, possibly with
                        // no commands.
                        list.Add(JsonSerializer.Serialize(ptpMotionData));
                        break;
                    }

                // Spline groups get no container. Each motion is cast to Spline, which throws
                // InvalidCastException for any other type, and its strings from splineToString are
                // appended directly with no speed tracking.
                case CommandType.SplineGroup:
                    var splineMotionGroup = (SplineMotionGroup)command;
                    // Tool change
                    var toolToStringSpline = base.ResolveToolRobotVariable(((SplineMotionGroup)command).ToolID);
                    if (toolToStringSpline != ToolID)
                    {
                        list.AddRange(this.toolToString(splineMotionGroup.ToolID));
                        ToolID = toolToStringSpline;
                    }
                    // Base change
                    if (splineMotionGroup.Base.BaseId != BaseID)
                    {
                        list.AddRange(this.baseToString(splineMotionGroup.Base.BaseId));
                        BaseID = splineMotionGroup.Base.BaseId;

                    }
                    foreach (var motion in splineMotionGroup.SplineMotions)
                    {
                        list.AddRange(splineToString((Spline)motion, splineMotionGroup));
                    }


                    break;

            }
            return list;
        }



        /// <summary>
        /// Builds a bare AXIS command, not a container, from the target's own axis values. It
        /// throws unless there are exactly 6 or 7 values, and it leaves _jointSpeed unchanged.
        /// </summary>
        public override List<string> axisToString(Axis axis, PTPMotionGroup motionGroup)
        {

            var list = new List<string>();
            if (axis.Target.AxisValues.Length != 6 && axis.Target.AxisValues.Length != 7)
            {
                throw new Exception("Axis values must be 6 or 7");
            }

            var command_data = new Dictionary<string, string>();
            // The speed is written as given, not taken from _jointSpeed.
            command_data.Add("speed", axis.Target.Speed[0].ToString(System.Globalization.CultureInfo.InvariantCulture));


            for (int i = 0; i < axis.Target.AxisValues.Length; i++)
            {

                // Keys run a1 to a6 or a7, each converted from degrees to radians. Example: 90
                // becomes about 1.5708.
                command_data.Add("a" + (i + 1).ToString(), (axis.Target.AxisValues[i] * MathF.PI / 180f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            var command = new JSON_Command();
            command.command_type = "AXIS";
            command.command_data = command_data;

            list.Add(JsonSerializer.Serialize(command));
            return list;
        }

        /// <summary>
        /// Reads three targets, so Targets needs at least three entries, and only the first
        /// target's speed is used.
        /// </summary>
        public override List<string> circularToString(Circular circular, CPMotionGroup motionGroup)
        {
            var list = new List<string>();

            if (circular.Targets[0].Speed[0] != _cartesianSpeed)
            {
                _cartesianSpeed = circular.Targets[0].Speed[0];
            }


            var rpy = new RPY();
            // With a non-identity base frame, the target matrix is combined with the base frame
            // matrix through Matrix4x4.Multiply(target, base) before converting to position and
            // RPY angles. With an identity base, the pose's own RPY is used.
            if (!motionGroup.Base.BaseFrame.GetMatrix().IsIdentity)
            {
                rpy = new RPY(Matrix4x4.Multiply(circular.Targets[0].Position.Matrix, motionGroup.Base.BaseFrame.GetMatrix()));
            }
            else
            {
                rpy = circular.Targets[0].Position.GetRPY();
            }

            var rpy2 = new RPY();
            if (!motionGroup.Base.BaseFrame.GetMatrix().IsIdentity)
            {
                rpy2 = new RPY(Matrix4x4.Multiply(circular.Targets[1].Position.Matrix, motionGroup.Base.BaseFrame.GetMatrix()));
            }
            else
            {
                rpy2 = circular.Targets[1].Position.GetRPY();
            }

            var rpy3 = new RPY();
            if (!motionGroup.Base.BaseFrame.GetMatrix().IsIdentity)
            {
                rpy3 = new RPY(Matrix4x4.Multiply(circular.Targets[2].Position.Matrix, motionGroup.Base.BaseFrame.GetMatrix()));
            }
            else
            {
                rpy3 = circular.Targets[2].Position.GetRPY();
            }
            // Each of the three poses gives six keys with suffixes 1, 2 and 3. Example: X = 250
            // becomes "0.25", and A = 180 becomes about 3.14159.
            var command_data = new Dictionary<string, string>();
            command_data.Add("X1", (rpy.X / 1000f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("Y1", (rpy.Y / 1000f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("Z1", (rpy.Z / 1000f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("A1", (rpy.A * MathF.PI / 180f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("B1", (rpy.B * MathF.PI / 180f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("C1", (rpy.C * MathF.PI / 180f).ToString(System.Globalization.CultureInfo.InvariantCulture));

            command_data.Add("X2", (rpy2.X / 1000f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("Y2", (rpy2.Y / 1000f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("Z2", (rpy2.Z / 1000f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("A2", (rpy2.A * MathF.PI / 180f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("B2", (rpy2.B * MathF.PI / 180f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("C2", (rpy2.C * MathF.PI / 180f).ToString(System.Globalization.CultureInfo.InvariantCulture));

            command_data.Add("X3", (rpy3.X / 1000f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("Y3", (rpy3.Y / 1000f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("Z3", (rpy3.Z / 1000f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("A3", (rpy3.A * MathF.PI / 180f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("B3", (rpy3.B * MathF.PI / 180f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("C3", (rpy3.C * MathF.PI / 180f).ToString(System.Globalization.CultureInfo.InvariantCulture));

            // This equals the first target's speed, since it was assigned just above when
            // different.
            command_data.Add("speed", _cartesianSpeed.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var command = new JSON_Command();
            command.command_type = "Circular";
            command.command_data = command_data;

            list.Add(JsonSerializer.Serialize(command));
            return list;
        }

        /// <summary>
        /// Spline output comes entirely from the base class.
        /// </summary>
        public override List<string> splineToString(Spline spline, SplineMotionGroup motionGroup)
        {
            return base.splineToString(spline, motionGroup);
        }

        /// <summary>
        /// Builds a bare LIN command for one target, handling the base frame the same way
        /// circularToString does.
        /// </summary>
        public override List<string> linToString(LIN lin, CPMotionGroup motionGroup)
        {
            var list = new List<string>();

            var command_data = new Dictionary<string, string>();

            if (lin.Target.Speed[0] != _cartesianSpeed)
            {
                _cartesianSpeed = lin.Target.Speed[0];
            }


            var rpy = new RPY();
            if (!motionGroup.Base.BaseFrame.GetMatrix().IsIdentity)
            {
                rpy = new RPY(Matrix4x4.Multiply(lin.Target.Position.Matrix, motionGroup.Base.BaseFrame.GetMatrix()));
            }
            else
            {
                rpy = lin.Target.Position.GetRPY();
            }

            command_data.Add("speed", _cartesianSpeed.ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("X", (rpy.X / 1000f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("Y", (rpy.Y / 1000f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("Z", (rpy.Z / 1000f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("A", (rpy.A * MathF.PI / 180f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("B", (rpy.B * MathF.PI / 180f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            command_data.Add("C", (rpy.C * MathF.PI / 180f).ToString(System.Globalization.CultureInfo.InvariantCulture));

            var command = new JSON_Command();
            command.command_type = "LIN";
            command.command_data = command_data;

            list.Add(JsonSerializer.Serialize(command));
            return list;


        }

        /// <summary>
        /// Does not read the PTP target pose. Joint values come from CodeGeneration.SimulatedSample
        /// for this motion's index in the group, and there is no axis-count check, so the number of
        /// a-keys follows the sample.
        /// </summary>
        public override List<string> ptpToString(PTP ptp, PTPMotionGroup motionGroup, int motionGroupIndex)
        {
            var list = new List<string>();
            if (ptp.Target.Speed[0] != _jointSpeed)
            {
                _jointSpeed = ptp.Target.Speed[0];
            }
            var simSample = CodeGeneration.SimulatedSample(motionGroup, motionGroupIndex);

            var axisValues = simSample.JointData.AxisValues;

            var command_data = new Dictionary<string, string>();
            command_data.Add("speed", _jointSpeed.ToString(System.Globalization.CultureInfo.InvariantCulture));

            for (int i = 0; i < axisValues.Length; i++)
            {
                command_data.Add("a" + (i + 1).ToString(), (axisValues[i] * MathF.PI / 180f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            var command = new JSON_Command();
            command.command_type = "PTP";
            command.command_data = command_data;

            list.Add(JsonSerializer.Serialize(command));
            return list;
        }

        /// <summary>
        /// Returns nothing, so base changes never appear in the output as commands of their own.
        /// </summary>
        public override List<string> baseToString(string baseId)
        {
            return new List<string>();
        }

        /// <summary>
        /// Resolves the ID again and wraps a single "Set Tool" command holding the resolved name in
        /// its own container.
        /// </summary>
        public override List<string> toolToString(string toolID)
        {
            var command_data = new Dictionary<string, string>();
            command_data.Add("tool", base.ResolveToolRobotVariable(toolID));





            var container = new JSON_Container(new JSON_Command() { command_type = "Set Tool", command_data = command_data });
            return new List<string> { JsonSerializer.Serialize(container) };
        }

        /// <summary>
        /// Each comment becomes its own one-command container, and the text goes in unchanged, with
        /// JSON escaping left to the serializer.
        /// </summary>
        public override List<string> addComment(string comment)
        {
            var command_data = new Dictionary<string, string>();
            command_data.Add("comment", comment);

            var command = new JSON_Command();
            command.command_type = "Comment";
            command.command_data = command_data;

            var container = new JSON_Container(command);

            return new List<string> { System.Text.Json.JsonSerializer.Serialize(container) };
        }
        /// <summary>
        /// Gives one container per comment in input order, and an empty input list gives an empty
        /// result.
        /// </summary>
        public override List<string> addComments(List<string> comments)
        {
            var list = new List<string>();
            foreach (string s in comments)
            {
                list.AddRange(this.addComment(s));
            }
            return list;

        }

        /// <summary>
        /// Hold time is formatted with the invariant culture, so the decimal separator is always a
        /// period.
        /// </summary>
        public override List<string> holdToString(Hold hold)
        {
            var command_data = new Dictionary<string, string>();
            command_data.Add("hold", hold.Time.ToString(System.Globalization.CultureInfo.InvariantCulture));

            var command = new JSON_Command();
            command.command_type = "Hold";
            command.command_data = command_data;

            var container = new JSON_Container(command);

            var list = new List<string>();
            list.Add(System.Text.Json.JsonSerializer.Serialize(container));
            return list;

        }

        /// <summary>
        /// Sends the variable's name together with the string form of its state.
        /// </summary>
        public override List<string> setVariableToString(SetVariable setVariable)
        {

            var command_data = new Dictionary<string, string>();
            command_data.Add("name", setVariable.VariableToSet.Name);
            command_data.Add("value", setVariable.VariableToSet.GetStateString());

            var command = new JSON_Command();
            command.command_type = "Set Variable";
            command.command_data = command_data;


            var container = new JSON_Container(command);

            var list = new List<string>();
            list.Add(System.Text.Json.JsonSerializer.Serialize(container));
            return list;

        }

        /// <summary>
        /// Same shape as Set Variable but typed "Wait For Variable", carrying the state the
        /// variable is compared against.
        /// </summary>
        public override List<string> waitForVariableToString(WaitForVariable waitForVariable)
        {
            var command_data = new Dictionary<string, string>();
            command_data.Add("name", waitForVariable.WaitVariable.Name);
            command_data.Add("value", waitForVariable.WaitVariable.GetStateString());

            var command = new JSON_Command();
            command.command_type = "Wait For Variable";
            command.command_data = command_data;

            var container = new JSON_Container(command);

            var list = new List<string>();
            list.Add(System.Text.Json.JsonSerializer.Serialize(container));
            return list;
        }

        /// <summary>
        /// Returns an empty list, so the body lines passed in are not part of the returned output.
        /// </summary>
        public override List<string> whileToString(While whileCommand, List<string> body)
        {
            return new List<string>();
        }
        /// <summary>
        /// Both branch bodies are left out of the output as well.
        /// </summary>
        public override List<string> ifElseToString(IfElse ifElse, List<string> ifTrue, List<string> ifFalse)
        {
            var list = new List<string>(); //meaningless because we ignore flow in json
            return list;
        }
        /// <summary>
        /// End and section markers produce no output.
        /// </summary>
        public override List<string> endToString(End endCommand)
        {
            return new List<string>();
        }
        public override List<string> endSection()
        {
            return new List<string>();
        }
        public override List<string> startSection(string name)
        {
            return new List<string>();
        }







    }
}
