/*
 * Implements a six-axis arm solver. Inverse kinematics turns a Cartesian target into six joint
 * angles in degrees. Forward kinematics turns joint angles into a tool frame and a three-digit
 * posture string, and a trapezoidal speed profile estimates how long a Cartesian move takes. For
 * inverse kinematics, BuildWristTarget removes the tool, base, rail, positioner and root
 * transforms to find the wrist-centre frame, DecodeStatusBits picks the solution branch,
 * SolveArmTriangle and SolveWristAngles give the radians, and the main method converts those to
 * degrees and folds them into range. For forward kinematics, InitializeVisualizationXForms must
 * build the lists before ApplyExternalAxesFk and the joint loop write into them by index. Both
 * directions finish with FlagCoupledLimitViolations, and GetStatusfromAxis writes its digits in
 * the order DecodeStatusBits reads them.
 */
using System.Numerics;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Extensions;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using Enums = ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Library.Solvers.FANUC;

public class FANUC_6DOF : Generic.Solver
{
	/// <summary>
	/// Delegates to the shared base-class helper. In this solver's posture strings, the first
	/// character is the one DecodeStatusBits reads as the wrist-flip selector.
	/// </summary>
	protected internal override string WristFlipped(string posture)
	{
		return Generic.Solver.FirstDigitWristFlipped(posture);
	}

	/// <summary>
	/// Created once per solver instance and returned on every access.
	/// </summary>
	public override ICollisionCheck CollisionCheck { get; } = new Collision.CollisionCheck_6DOF();

	public override string Name => "FANUC_6DOF";

	public override string VariablePrefix => "FANUC";

	public override string AxisVariableLetter => "J";

	/// <summary>
	/// Link lengths and offsets derived from the zero-pose axis centres. It reads AxisCenter
	/// indices 1 to 5, so the array must hold at least six entries. It is rebuilt on every IK and
	/// FK call.
	/// </summary>
	private readonly struct ArmDimensions
	{
		public readonly float A01Length;
		public readonly float A01Offset;
		public readonly float A02Length;
		public readonly float A03Length;
		public readonly float A03Offset;
		public readonly float A04Length;

		public ArmDimensions(IRobotProperties robotData)
		{
			A01Length  = robotData.AxisCenter[1].Z;
			// The sign is flipped: an axis-2 centre at X = 50 gives A01Offset = -50, and callers
			// negate it again to get the forward reach.
			A01Offset  = robotData.AxisCenter[1].X * -1f;
			A02Length  = robotData.AxisCenter[2].Z - robotData.AxisCenter[1].Z;
			A03Length  = robotData.AxisCenter[4].X - robotData.AxisCenter[3].X;
			// The vertical step from axis 3 to axis 4 is stored negated. For example, Z values of
			// 890 and 925 give A03Offset = -35.
			A03Offset  = (robotData.AxisCenter[3].Z - robotData.AxisCenter[2].Z) * -1f;
			A04Length  = robotData.AxisCenter[5].X - robotData.AxisCenter[4].X;
		}
	}

	/// <summary>
	/// Returns null when the robot or its properties are missing. Otherwise it always returns data,
	/// and a target it cannot reach comes back with every IsOutOfReach entry set and a fixed
	/// fallback pose.
	/// </summary>
	public override SimulationData InverseKinematics(CartesianTarget target, Robot? robot,
		IMotionGroup motionGroup, IMotion? motion = null)
	{
		var robotData = robot?.Properties;
		if (robotData == null)
			return null!;

		var tool = robotData.ToolDictionary[motionGroup.ToolID];
		var dims  = new ArmDimensions(robotData);

		// wristM is the wrist-centre frame in the robot's own base frame. offsetM receives the
		// target matrix after any positioner swings have been applied to it.
		var wristM = BuildWristTarget(target, robotData, tool, motionGroup, in dims, out var offsetM);
		var ptN    = Generic.MatrixFrame.Origin(in wristM);

		// A posture that is not exactly three characters falls back to turn 0, wrist 1 and
		// toolType 0.
		var (turn, wrist, toolType) = DecodeStatusBits(target.Posture);

		var a01Rotation = 0f;
		var a02Rotation = 0f;
		var a03Rotation = 0f;
		bool outOfReach;

		// The four branches cover the front and back reach (turn) and the two elbow variants
		// (wrist). A digit other than 0 or 1 matches no branch, so the first three angles stay
		// zero. In each branch, the local beta is the elbow angle of the triangle and gamma is the
		// elevation of the line to the wrist (see SolveArmTriangle).
		if (wrist == 1 && turn == 0) {
			// J1 faces the wrist centre. For example, ptN = (0, 500, z) gives pi/2.
			a01Rotation = float.Atan2(ptN.Y, ptN.X);
			var (alpha, beta, gamma, phi) = SolveArmTriangle(ptN, in dims,
				dims.A01Offset, dims.A03Offset);
			a02Rotation = alpha + gamma - float.Pi / 2f;
			a03Rotation = beta + phi - float.Pi / 2f;
		} else if (wrist == 0 && turn == 0) {
			a01Rotation = float.Atan2(ptN.Y, ptN.X);
			var (alpha, beta, gamma, phi) = SolveArmTriangle(ptN, in dims,
				dims.A01Offset, dims.A03Offset);
			a02Rotation = 3f * float.Pi / 2f - alpha + gamma;
			a03Rotation = 3f * float.Pi / 2f - beta + phi;
		} else if (wrist == 0 && turn == 1) {
			// Reaching over the back turns J1 by a half turn, and the two offsets are passed
			// negated because the arm now extends away from the wrist centre.
			a01Rotation = float.Atan2(ptN.Y, ptN.X) + float.Pi;
			var (alpha, beta, gamma, phi) = SolveArmTriangle(ptN, in dims,
				-1f * dims.A01Offset, -1f * dims.A03Offset);
			a02Rotation = float.Pi / 2f - (alpha + gamma);
			a03Rotation = 3f * float.Pi / 2f - beta - phi;
		} else if (wrist == 1 && turn == 1) {
			a01Rotation = float.Atan2(ptN.Y, ptN.X) + float.Pi;
			var (alpha, beta, gamma, phi) = SolveArmTriangle(ptN, in dims,
				-1f * dims.A01Offset, -1f * dims.A03Offset);
			a02Rotation = float.Pi / 2f + alpha - gamma;
			a03Rotation = -1f * float.Pi / 2f + beta - phi;
		}

		outOfReach = false;
		// SolveArmTriangle yields NaN when the three sides cannot form a triangle, which is how an
		// unreachable wrist centre is detected here.
		if (float.IsNaN(a02Rotation) || float.IsNaN(a03Rotation)) {
			// For turn 1 this undoes the half turn added above, so J1 faces the target again.
			if (turn == 1)
				a01Rotation += float.Pi;
			outOfReach  = true;
			a02Rotation = -1f * float.Pi / 2f;
			a03Rotation = float.Pi / 2f;
		}

		// The wrist is solved in radians against the arm pose just computed, before any degree
		// conversion or folding.
		var (rot4, rot5, rot6) = SolveWristAngles(
			robotData, in wristM, in dims, a01Rotation, a02Rotation, a03Rotation);

		float axis4;
		float axis5;
		float axis6;

		// The two toolType values give the two wrist solutions for the same orientation: J4
		// differs by a half turn, J5 changes sign and J6 differs by a half turn.
		if (toolType == 1) {
			axis4 = rot6;
			axis5 = rot5;
			axis6 = float.Pi - rot4;
		} else {
			axis4 = rot6 + float.Pi;
			axis5 = rot5 * -1f;
			axis6 = rot4 * -1f;
		}

		// Radians become degrees. J2 is negated, so a02Rotation = pi/4 becomes -45.
		a01Rotation /= float.Pi;
		a01Rotation *= 180f * 1f;
		a02Rotation /= float.Pi;
		a02Rotation *= 180f * -1f;

		// J2 is shifted by a full turn when the shifted value still lies inside the limits. For
		// example, with limits [-100, 200], -300 becomes 60. Values that fit neither way are only
		// folded back from beyond ±270.
		if (a02Rotation > robotData.AxisRangeMax[1]
			&& a02Rotation - 360f >= robotData.AxisRangeMin[1])
			a02Rotation -= 360f;
		else if (a02Rotation < robotData.AxisRangeMin[1]
			&& a02Rotation + 360f <= robotData.AxisRangeMax[1])
			a02Rotation += 360f;
		else if (a02Rotation < -270f)
			a02Rotation += 360f;
		else if (a02Rotation > 270f)
			a02Rotation -= 360f;

		// This gives J3 = the triangle-derived angle in degrees minus the folded J2, which undoes
		// the -(J2 + J3) coupling that ForwardKinematics applies. J2 must therefore be folded
		// first.
		a03Rotation = (a02Rotation + a03Rotation / float.Pi * 180f * -1f) * -1f;
		// J4 and J6 are negated on conversion and J5 is not, mirroring the sign mapping in
		// ForwardKinematics.
		axis4       = axis4 / float.Pi * 180f * -1f;
		axis5       = axis5 / float.Pi * 180f * 1f;
		axis6       = axis6 / float.Pi * 180f * -1f;

		// This is the fallback wrist pose. The tiny positive J5 makes GetStatusfromAxis report
		// tool bit 1, because that bit is 1 for any J5 above zero.
		if (outOfReach) {
			axis4 = 0f;
			axis5 = 1e-8f;
			axis6 = 0f;
		}

		// J1 is wrapped only when it lies outside its limit and beyond ±180. For example, 200 with
		// a maximum of 170 becomes -160.
		if (a01Rotation > robotData.AxisRangeMax[0]) {
			if (a01Rotation > 180f)
				a01Rotation -= 360f;
		} else if (a01Rotation < robotData.AxisRangeMin[0] && a01Rotation < -180f) {
			a01Rotation += 360f;
		}

		// Only J4 is wrapped into [-180, 180]; J5 and J6 keep their converted values.
		if (axis4 > 180f)
			axis4 -= 360f;
		else if (axis4 < -180f)
			axis4 += 360f;

		var axisValues = new[] {a01Rotation, a02Rotation, a03Rotation, axis4, axis5, axis6};

		var simulationData = new SimulationData();
		if (outOfReach) {
			// Every entry is flagged, sized by the number of axis centres rather than by the six
			// joint values.
			simulationData.IsOutOfReach = new bool[robotData.AxisCenter.Length];
			for (var i = 0; i < robotData.AxisCenter.Length; i++)
				simulationData.IsOutOfReach[i] = true;
		}
		// This runs after the out-of-reach array may have been created, so coupled-limit flags are
		// added to it rather than replacing it.
		FlagCoupledLimitViolations(simulationData, robotData, axisValues);
		simulationData.JointData = new JointTarget
		{
			AxisValues        = axisValues,
			Speed             = target.Speed,
			ExternalAxisValues = target.ExternalAxisValues,
		};
		simulationData.CartesianData = target;
		simulationData.OffsetMatrix  = offsetM;
		simulationData.HasOffset     = true;
		simulationData.Motion        = motion;
		simulationData.ToolID        = motionGroup.ToolID;
		return simulationData;
	}

	/// <summary>
	/// This fills the radians with the same sign and J2/J3 coupling used by ForwardKinematics, and
	/// returns false without writing when either span holds fewer than six values. Every cell gate
	/// is set to Meshes.
	/// </summary>
	protected internal override unsafe bool TryGetLinkFrameFkAngles(JointTarget target,
		IRobotProperties robotData, Span<float> radians, out Generic.LinkFrameFkTraits traits)
	{
		traits = new Generic.LinkFrameFkTraits
		{
			InitCell   = Generic.CellFrameGate.Meshes,
			RailCell   = Generic.CellFrameGate.Meshes,
			SingleCell = Generic.CellFrameGate.Meshes,
			DoubleCell = Generic.CellFrameGate.Meshes,
		};
		if (radians.Length < 6 || target.AxisValues.Length < 6)
			return false;
		// J3 is stored relative to J2. For example, J2 = 30 and J3 = 10 give -40 here, which the
		// loop turns into about 0.698 rad.
		Span<float> signed = stackalloc float[6] {
			target.AxisValues[0],
			target.AxisValues[1],
			(target.AxisValues[2] + target.AxisValues[1]) * -1f,
			target.AxisValues[3] * -1f,
			target.AxisValues[4] * -1f,
			target.AxisValues[5] * -1f,
		};
		for (var i = 0; i < 6; i++) {
			var radian = signed[i] * float.Pi / 180f;
			// Every axis except J1 is negated after conversion, as in the ForwardKinematics joint
			// loop.
			if (i > 0)
				radian *= -1f;
			radians[i] = radian;
		}
		return true;
	}

	/// <summary>
	/// Rotates each zero-pose joint frame in turn and carries every later joint, the tool frame,
	/// the wrist point and the visual frames along with it. It then adds root, base and positioner
	/// placement and derives the posture from the resulting pose. Returns null, after logging, when
	/// properties are missing.
	/// </summary>
	public override SimulationData ForwardKinematics(JointTarget target, Robot? robot,
		IMotionGroup motionGroup, IMotion? motion,
		List<List<CoordinateSystem>>? visualizationXForms = null)
	{
		var robotData = robot?.Properties;
		if (robotData == null) {
			Logging.WriteLine(
				"Null reference found. Make sure that you are awaiting all async calls.");
			return null!;
		}

		var tool  = robotData.ToolDictionary[motionGroup.ToolID];
		var dims  = new ArmDimensions(robotData);
		var robotBasePlacement = new CoordinateSystem(motionGroup.Base.BaseFrame.Matrix);
		var root = new CoordinateSystem(robotData.RootCS);

		// This uses the same sign flips and J2/J3 coupling as TryGetLinkFrameFkAngles, so both
		// give identical radians.
		var rotations = new[] {
			target.AxisValues[0],
			target.AxisValues[1],
			(target.AxisValues[2] + target.AxisValues[1]) * -1f,
			target.AxisValues[3] * -1f,
			target.AxisValues[4] * -1f,
			target.AxisValues[5] * -1f,
		};

		// Each joint frame starts at its zero-pose axis centre, with its normal along the axis
		// direction.
		var joints = new CoordinateSystem[6];
		for (var i = 0; i < 6; i++)
			joints[i] = new CoordinateSystem(robotData.AxisCenter[i],
				robotData.AxisDirection[i]);

		var toolFrame = BuildFkToolFrame(tool, in dims);
		// With an external tool, the frame is the bare flange at the zero pose and the robot base
		// is treated as the world frame.
		if (tool.ToolType == Enums.FrameType.External) {
			toolFrame = new CoordinateSystem(
				new Vector3(
					dims.A01Offset * -1f + dims.A03Length + dims.A04Length,
					0f,
					dims.A01Length + dims.A02Length + dims.A03Offset * -1f),
				new Vector3(0f, 0f, 1f),
				new Vector3(0f, -1f, 0f),
				true);
			robotBasePlacement = CoordinateSystem.WorldXY;
		}

		var invertedBaseShift = Transform.CSToCS(robotBasePlacement, CoordinateSystem.WorldXY);
		// This is the wrist centre at the zero pose, which excludes A04Length. Only J1 to J3 move
		// it, and GetStatusfromAxis uses it for the turn bit.
		var a02Origin = new Vector3(
			dims.A01Offset * -1f + dims.A03Length,
			0f,
			dims.A01Length + dims.A02Length + dims.A03Offset * -1f);

		// This must run before ApplyExternalAxesFk and the joint loop, because both write into
		// these lists by index.
		InitializeVisualizationXForms(visualizationXForms, target, robotData);

		var hasPositioner = false;
		var robotPositionerBaseFrame = CoordinateSystem.WorldXY;
		// Positioner axes may replace invertedBaseShift and set hasPositioner. The robot root and
		// positioner frames are passed in to be moved.
		ApplyExternalAxesFk(robotData, target, robotBasePlacement, root,
			robotPositionerBaseFrame, ref invertedBaseShift, ref hasPositioner,
			visualizationXForms);

		var secondJointFrame = CoordinateSystem.WorldXY;

		for (var i = 0; i < 6; i++) {
			var rad = rotations[i] * float.Pi / 180f;
			if (i > 0)
				rad *= -1f;
			// Rotation i is applied to every later joint, so each axis turns about where the
			// earlier axes have already moved it.
			var t = Transform.Rotation(rad, joints[i].Normal, joints[i].Origin);

			for (var j = i + 1; j <= 5; j++)
				joints[j].Transform(t);

			if (visualizationXForms != null) {
				// Robot link j + 1 follows joint j. This needs at least seven link entries, which
				// six axis values provide.
				for (var j = i + 1; j < 7; j++)
					visualizationXForms[0][j].Transform(t);
			}

			toolFrame.Transform(t);

			if (i < 3)
				a02Origin = a02Origin.Transform(t);

			// Only J1's rotation is kept, so GetStatusfromAxis can judge front or back reach in
			// the turned base frame.
			if (i == 0)
				secondJointFrame.Transform(t);
		}

		// flipFrame is the tool frame after the root placement and then the base shift are
		// applied.
		var flipFrame = new CoordinateSystem(toolFrame);
		var basePlacement = Transform.CSToCS(CoordinateSystem.WorldXY, root);
		flipFrame.Transform(basePlacement);
		flipFrame.Transform(invertedBaseShift);

		if (visualizationXForms != null) {
			// Only the robot's own links get the root placement. Every list, including external
			// axes and cell meshes, gets the base shift.
			for (var i = 0; i < visualizationXForms.Count; i++) {
				for (var j = 0; j < visualizationXForms[i].Count; j++) {
					if (i == 0)
						visualizationXForms[i][j].Transform(basePlacement);
					visualizationXForms[i][j].Transform(invertedBaseShift);
				}
			}
		}

		var posture = GetStatusfromAxis(robot, target.AxisValues, a02Origin, secondJointFrame);

		Matrix4x4 cartesianParent;
		// With a positioner, the Cartesian parent is re-expressed through the positioner's rotated
		// frame. Otherwise it equals the tool frame itself.
		if (hasPositioner) {
			var worldOnTool = new CoordinateSystem(flipFrame);
			worldOnTool.Transform(Transform.CSToCS(robotPositionerBaseFrame,
				CoordinateSystem.WorldXY));
			cartesianParent = worldOnTool.GetMatrix4x4;
		} else {
			cartesianParent = flipFrame;
		}

		// Redundancy is the joint value at RedundancyIndex.
		var simulationData = new SimulationData
		{
			JointData = target,
			CartesianData = new CartesianTarget
			{
				Posture = posture,
				Position = new CartesianPosition
				{
					Matrix = flipFrame,
					Reference = Enums.CartesianReference.Absolute,
					Parent = cartesianParent,
				},
				Redundancy = target.AxisValues[robotData.RedundancyIndex],
			},
			Motion = motion,
			ToolID = motionGroup.ToolID,
		};
		FlagCoupledLimitViolations(simulationData, robotData, target.AxisValues);
		return simulationData;
	}

	/// <summary>
	/// Sets IsOutOfReach for each dependent axis whose coupled limit is violated. Nothing happens
	/// unless the properties implement ICoupledAxisLimits with at least one coupling. An existing
	/// array is kept, so earlier flags stay. Dependent axes outside the value array are skipped,
	/// and repeated couplings just set the same flag again.
	/// </summary>
	private static void FlagCoupledLimitViolations(SimulationData simulationData,
		IRobotProperties robotData, float[] axisValues)
	{
		var couplings = (robotData as ICoupledAxisLimits)?.AxisLimitCouplings;
		if (couplings == null || couplings.Length == 0 || axisValues == null)
			return;

		for (var i = 0; i < couplings.Length; i++) {
			var axis = couplings[i].DependentAxis;
			if (axis < 0 || axis >= axisValues.Length ||
				!AxisLimits.Violates(couplings, axis, axisValues))
				continue;

			// The array is created only on the first violation and sized to the axis values.
			simulationData.IsOutOfReach ??= new bool[axisValues.Length];
			if (axis < simulationData.IsOutOfReach.Length)
				simulationData.IsOutOfReach[axis] = true;
		}
	}

	/// <summary>
	/// Turns the flange target into the wrist-centre frame in the robot base by removing the tool,
	/// stepping back A04Length, and undoing rails, positioners and root. Positioner swings are also
	/// applied to offsetM so the caller can keep the target's moved frame.
	/// </summary>
	private Matrix4x4 BuildWristTarget(CartesianTarget target, IRobotProperties robotData,
		Tool tool, IMotionGroup motionGroup, in ArmDimensions dims, out Matrix4x4 offsetM)
	{
		offsetM = target.Position.Matrix;

		var preamble = GetIkPreambleWithToolInverse(
			motionGroup.Base.BaseFrame.GetMatrix(),
			tool.TCP.GetMatrix());
		var inverseBase    = preamble.Item1;
		var newAxisCenter  = preamble.Item2;
		var inverseTool    = preamble.Item3;
		var toolInverseRot = preamble.Item4;

		// The wrist centre lies A04Length behind the flange along the target's Z axis.
		var relativeWristFrame = Generic.MatrixFrame.TranslationFrame(
			new Vector3(0f, 0f, dims.A04Length * -1f));

		var ptC        = target.Position.Matrix;
		var negShift      = Matrix4x4.Identity;

		// With an external tool, the target is first moved by the base inverse and re-expressed
		// relative to the inverse tool frame. Both inverses are then reset to identity so the
		// later steps do not apply them again.
		if (tool.ToolType == Enums.FrameType.External) {
			var mount = Generic.MatrixFrame.CsToCs(
				Matrix4x4.Identity, in inverseBase);
			Generic.MatrixFrame.Apply(ref ptC, in mount);
			var shiftInTool = Generic.MatrixFrame.CsToCs(in ptC, in inverseTool);
			shiftInTool.M44 = 1f;
			ptC = shiftInTool;
			inverseTool    = Matrix4x4.Identity;
			inverseBase    = Matrix4x4.Identity;
		}

		// The tool origin is combined with the target's X and Y axes, so the wrist offset is
		// rotated into the target orientation.
		var newTool  = Generic.MatrixFrame.FromOriginXY(
			Generic.MatrixFrame.Origin(in inverseTool),
			Generic.MatrixFrame.XAxis(in ptC),
			Generic.MatrixFrame.YAxis(in ptC),
			true);
		var driftFrame = Generic.MatrixFrame.CsToCsWithInverse(
			in inverseTool, in toolInverseRot, in newTool);
		Generic.MatrixFrame.Apply(ref relativeWristFrame, in driftFrame);

		// The wrist frame is then moved by the difference between the target origin and the tool
		// origin.
		var originDelta = Generic.MatrixFrame.Origin(in ptC) -
			Generic.MatrixFrame.Origin(in inverseTool);
		var driftTranslation = Matrix4x4.CreateTranslation(originDelta);
		Generic.MatrixFrame.Apply(ref relativeWristFrame, in driftTranslation);

		ptC = relativeWristFrame;

		var newAxisCenterLocal = inverseBase;
		var applyElevatedTool  = false;

		if (robotData.ExternalAxes != null) {
			var dofIndex = 0;
			// dofIndex advances by each axis's degree-of-freedom count, so a double rotary axis
			// uses two consecutive external values.
			for (var axisIndex = 0; axisIndex < robotData.ExternalAxes.Length; axisIndex++) {
				var ext = robotData.ExternalAxes[axisIndex];
				// Rail travel d is removed along the rail's Z axis and the rail placement is
				// undone. This is applied to both the base inverse and negShift, which holds only
				// rail transforms.
				if (ext.AxisType == Enums.ExternalAxisType.LinearRail) {
					var normal = Vector3.Normalize(
						Generic.MatrixFrame.ZAxis(in ext.Orientation[0]));
					var d = Generic.Solver.GetExternalAxisValue(
						target.ExternalAxisValues, dofIndex);
					var translateRail = Matrix4x4.CreateTranslation(
						normal.X * -d, normal.Y * -d, normal.Z * -d);
					var placeRail = Generic.MatrixFrame.ChangeBasis(
						Matrix4x4.Identity, in ext.Position.Matrix);
					Generic.MatrixFrame.Apply(ref inverseBase, in translateRail);
					Generic.MatrixFrame.Apply(ref inverseBase, in placeRail);
					Generic.MatrixFrame.Apply(ref negShift, in translateRail);
					Generic.MatrixFrame.Apply(ref negShift, in placeRail);
				} else if (ext.AxisType == Enums.ExternalAxisType.RotarySingle) {
					var angle = Generic.Solver.GetExternalAxisValue(
						target.ExternalAxisValues, dofIndex) / 180f * float.Pi;
					var jointInTool = ext.Orientation[0];
					var relToJoint = Generic.MatrixFrame.CsToCs(
						in newAxisCenter, Matrix4x4.Identity);
					Generic.MatrixFrame.Apply(ref jointInTool, in relToJoint);
					var swing = (Matrix4x4)Transform.Rotation(angle,
						Generic.MatrixFrame.ZAxis(in jointInTool),
						Generic.MatrixFrame.Origin(in jointInTool));
					Generic.MatrixFrame.Apply(ref ptC, in swing);
					Generic.Solver.MountOnPositioner(ref ptC, in newAxisCenterLocal,
						ref applyElevatedTool, in ext.Position.Matrix);
					var relFromJoint = Generic.MatrixFrame.ChangeBasis(
						in newAxisCenter, Matrix4x4.Identity);
					Generic.MatrixFrame.Apply(ref offsetM, in relFromJoint);
					Generic.MatrixFrame.Apply(ref offsetM, in relToJoint);
					Generic.MatrixFrame.Apply(ref offsetM, in swing);
				} else if (ext.AxisType == Enums.ExternalAxisType.RotaryDouble) {
					var shoulder      = Generic.Solver.GetExternalAxisValue(
						target.ExternalAxisValues, dofIndex) / 180f * float.Pi;
					var elbow         = Generic.Solver.GetExternalAxisValue(
						target.ExternalAxisValues, dofIndex + 1) / 180f * float.Pi;
					var shoulderFrame = ext.Orientation[0];
					var elbowFrame    = ext.Orientation[1];
					var relToJoint    = Generic.MatrixFrame.CsToCs(
						in newAxisCenter, Matrix4x4.Identity);
					Generic.MatrixFrame.Apply(ref shoulderFrame, in relToJoint);
					Generic.MatrixFrame.Apply(ref elbowFrame, in relToJoint);
					var shoulderSwing = (Matrix4x4)Transform.Rotation(shoulder,
						Generic.MatrixFrame.ZAxis(in shoulderFrame),
						Generic.MatrixFrame.Origin(in shoulderFrame));
					// The shoulder swing moves the elbow axis before the elbow rotation is built
					// from it, so the two steps cannot be reordered.
					Generic.MatrixFrame.Apply(ref elbowFrame, in shoulderSwing);
					Generic.MatrixFrame.Apply(ref ptC, in shoulderSwing);
					var elbowSwing = (Matrix4x4)Transform.Rotation(elbow,
						Generic.MatrixFrame.ZAxis(in elbowFrame),
						Generic.MatrixFrame.Origin(in elbowFrame));
					Generic.MatrixFrame.Apply(ref ptC, in elbowSwing);
					Generic.Solver.MountOnPositioner(ref ptC, in newAxisCenterLocal,
						ref applyElevatedTool, in ext.Position.Matrix);
					var relFromJoint = Generic.MatrixFrame.ChangeBasis(
						in newAxisCenter, Matrix4x4.Identity);
					Generic.MatrixFrame.Apply(ref offsetM, in relFromJoint);
					Generic.MatrixFrame.Apply(ref offsetM, in relToJoint);
					Generic.MatrixFrame.Apply(ref offsetM, in shoulderSwing);
					Generic.MatrixFrame.Apply(ref offsetM, in elbowSwing);
				}
				dofIndex += Generic.Solver.GetDofCount(ext.AxisType);
			}
		}

		// When MountOnPositioner raised the flag, only the rail shifts are removed from the
		// target, and the base inverse is dropped.
		inverseBase = applyElevatedTool ? negShift : inverseBase;
		var baseInverse = Matrix4x4.Identity;
		var change = Generic.MatrixFrame.ChangeBasis(in inverseBase, in baseInverse);
		Generic.MatrixFrame.Apply(ref ptC, in change);

		// The root transform is applied only when it differs from identity.
		if (!robotData.RootCS.IsIdentity) {
			var shift = Generic.MatrixFrame.CsToCs(robotData.RootCS,
				Matrix4x4.Identity);
			Generic.MatrixFrame.Apply(ref ptC, in shift);
		}

		return ptC;
	}

	/// <summary>
	/// Each character becomes a digit by subtracting '0'. For example, "101" gives toolType 1,
	/// wrist 0 and turn 1. A null string or any other length keeps the defaults.
	/// </summary>
	private static (int turn, int wrist, int toolType) DecodeStatusBits(string posture)
	{
		var turn     = 0;
		var wrist    = 1;
		var toolType = 0;
		if (posture?.Length == 3) {
			turn     = posture[2] - '0';
			wrist    = posture[1] - '0';
			toolType = posture[0] - '0';
		}
		return (turn, wrist, toolType);
	}

	/// <summary>
	/// Solves the shoulder–elbow–wrist triangle with sides upperArm, elbowFlange and c using
	/// half-angle formulas.
	/// </summary>
	private static (float alpha, float beta, float gamma, float phi) SolveArmTriangle(
		Vector3 ptN, in ArmDimensions dims,
		float signedA01Offset, float signedA03Offset)
	{
		// rho is the horizontal distance from the base axis to the wrist centre.
		var rho = float.Sqrt(ptN.X * ptN.X + ptN.Y * ptN.Y);
		var heightAboveBase = ptN.Z - dims.A01Length;
		var horizontal = rho + signedA01Offset;
		var c = float.Sqrt(heightAboveBase * heightAboveBase + horizontal * horizontal);
		var elevation = float.Atan2(heightAboveBase, horizontal);
		var upperArm = dims.A02Length;
		var elbowFlange = float.Sqrt(
			dims.A03Offset * dims.A03Offset + dims.A03Length * dims.A03Length);
		var halfPerimeter = (elbowFlange + upperArm + c) / 2f;
		// tri is the inradius. If c exceeds upperArm + elbowFlange, one factor turns negative and
		// the result is NaN, which the caller treats as out of reach.
		var tri = float.Sqrt(
			(halfPerimeter - elbowFlange) *
			(halfPerimeter - upperArm) *
			(halfPerimeter - c) / halfPerimeter);
		// The angle opposite elbowFlange sits at the shoulder. For sides 4, 3 and 5 it is about
		// 36.87°, and the angle opposite c is 90°.
		var alpha = 2f * float.Atan(tri / (halfPerimeter - elbowFlange));
		var gamma = 2f * float.Atan(tri / (halfPerimeter - c));
		// phi tilts the elbow-to-wrist line by the vertical step between axes 3 and 4.
		var phi = float.Atan(signedA03Offset / dims.A03Length);
		// The order puts the elbow angle in the beta slot and the elevation in the gamma slot.
		return (alpha, gamma, elevation, phi);
	}

	/// <summary>
	/// Frame at the given origin whose rows, in System.Numerics order, put X along world Z, Y along
	/// world -Y and Z along world X.
	/// </summary>
	private static Matrix4x4 FaceplateFrame(Vector3 origin)
	{
		return new Matrix4x4(
			0f, 0f, 1f, 0f,
			0f, -1f, 0f, 0f,
			1f, 0f, 0f, 0f,
			origin.X, origin.Y, origin.Z, 1f);
	}

	/// <summary>
	/// Chains the J1, J2 and J3 rotations onto a zero-pose wrist frame. It then reads the target's
	/// Z axis in that frame: the J5 angle comes from its tilt, the first returned angle from the
	/// target's X and Y axes against the frame's Z, and the last from the tilt direction.
	/// </summary>
	private static (float axis4, float axis5, float axis6) SolveWristAngles(
		IRobotProperties robotData, in Matrix4x4 targetM, in ArmDimensions dims,
		float a01Rotation, float a02Rotation, float a03Rotation)
	{
		var a03Frame = FaceplateFrame(new Vector3(
			dims.A03Length + dims.A01Offset * -1f,
			0f,
			dims.A01Length + dims.A02Length - dims.A03Offset));
		var upperArmFrame = Generic.MatrixFrame.AxisNegYFrame(robotData.AxisCenter[1]);
		var elbowFrame = Generic.MatrixFrame.AxisNegYFrame(robotData.AxisCenter[2]);
		// J1 turns about world Z through axis centre 0. The later rotations use frames already
		// moved by earlier joints, so the order matters.
		var shoulderSwing = (Matrix4x4)Transform.Rotation(a01Rotation, new Vector3(0f, 0f, 1f),
			robotData.AxisCenter[0]);
		Generic.MatrixFrame.Apply(ref a03Frame, in shoulderSwing);
		Generic.MatrixFrame.Apply(ref upperArmFrame, in shoulderSwing);
		Generic.MatrixFrame.Apply(ref elbowFrame, in shoulderSwing);
		var elbowSwing = (Matrix4x4)Transform.Rotation(a02Rotation,
			Generic.MatrixFrame.ZAxis(in upperArmFrame),
			Generic.MatrixFrame.Origin(in upperArmFrame));
		Generic.MatrixFrame.Apply(ref a03Frame, in elbowSwing);
		Generic.MatrixFrame.Apply(ref elbowFrame, in elbowSwing);
		var wristSwing = (Matrix4x4)Transform.Rotation(a03Rotation,
			Generic.MatrixFrame.ZAxis(in elbowFrame),
			Generic.MatrixFrame.Origin(in elbowFrame));
		Generic.MatrixFrame.Apply(ref a03Frame, in wristSwing);

		var targetX = Generic.MatrixFrame.XAxis(in targetM);
		var targetY = Generic.MatrixFrame.YAxis(in targetM);
		var targetZ = Generic.MatrixFrame.ZAxis(in targetM);
		var a03X = Generic.MatrixFrame.XAxis(in a03Frame);
		var a03Y = Generic.MatrixFrame.YAxis(in a03Frame);
		var a03Z = Generic.MatrixFrame.ZAxis(in a03Frame);
		var alignX = Vector3.Dot(a03X, targetZ);
		var alignY = Vector3.Dot(a03Y, targetZ);
		var alignZ = Vector3.Dot(a03Z, targetZ);
		var zDotTargetY = Vector3.Dot(a03Z, targetY);
		var zDotTargetX = Vector3.Dot(a03Z, targetX);
		// horizontalAlign is the sine of the J5 angle, and wrist2 = atan2(sin, cos) gives J5 in
		// [0, pi].
		var horizontalAlign = float.Sqrt(alignX * alignX + alignY * alignY);
		var wristTilt = float.Atan2(zDotTargetY / horizontalAlign, zDotTargetX / horizontalAlign);
		var wrist2 = float.Atan2(horizontalAlign, alignZ);
		var wrist1 = float.Atan2(alignY / horizontalAlign, alignX / horizontalAlign);
		// Below 0.01, which means J5 is within about 0.57° of 0 or 180°, the divisions above
		// become unstable. So wrist1 uses the raw components, and the other angle comes from
		// WristDecomposition.Alpha.
		if (horizontalAlign < 0.01f) {
			wrist1 = float.Atan2(alignY, alignX);
			wristTilt = Generic.WristDecomposition.Alpha(
				Generic.MatrixFrame.XAxis(in a03Frame),
				Generic.MatrixFrame.YAxis(in a03Frame),
				Generic.MatrixFrame.ZAxis(in a03Frame),
				targetX, targetY, wrist1, wrist2);
		}
		// The caller receives wristTilt as rot4 and wrist1 as rot6.
		return (wristTilt, wrist2, wrist1);
	}

	/// <summary>
	/// Places the TCP on the zero-pose flange with axes swapped: tool Z adds along world X, tool Y
	/// is negated onto world Y, and tool X adds along world Z. A, B and C then turn the frame about
	/// its own Z, Y and X axes, in that order.
	/// </summary>
	private static CoordinateSystem BuildFkToolFrame(Tool tool, in ArmDimensions dims)
	{
		var e = new Euler(tool.TCP);
		var aRad = float.Pi * e.A / 180f;
		var bRad = float.Pi * e.B / 180f;
		var cRad = float.Pi * e.C / 180f;

		var cs = new CoordinateSystem(
			new Vector3(
				dims.A01Offset * -1f + dims.A03Length + e.Z + dims.A04Length,
				e.Y * -1f,
				dims.A01Length + dims.A02Length + dims.A03Offset * -1f + e.X),
			new Vector3(0f, 0f, 1f),
			new Vector3(0f, -1f, 0f),
			true);
		cs.Transform(Transform.Rotation(aRad, cs.ZAxis, cs.Origin));
		cs.Transform(Transform.Rotation(bRad, cs.YAxis, cs.Origin));
		cs.Transform(Transform.Rotation(cRad, cs.XAxis, cs.Origin));
		return cs;
	}

	/// <summary>
	/// Clears the caller's list and adds the following: robot links (one more than the joint
	/// values), one list per external axis sized by its geometry count, and a final single-entry
	/// list when cell meshes exist. Index 0 is always the robot, so external axis k is at k + 1.
	/// </summary>
	private static void InitializeVisualizationXForms(
		List<List<CoordinateSystem>>? visualizationXForms,
		JointTarget target, IRobotProperties robotData)
	{
		if (visualizationXForms == null)
			return;

		visualizationXForms.Clear();
		var robotLinks = new List<CoordinateSystem>();
		for (var i = 0; i < target.AxisValues.Length + 1; i++)
			robotLinks.Add(new CoordinateSystem());
		visualizationXForms.Add(robotLinks);

		if (robotData.ExternalAxes != null) {
			foreach (var ext in robotData.ExternalAxes) {
				var links = new List<CoordinateSystem>();
				for (var j = 0; j < ext.Geometry.Length; j++)
					links.Add(new CoordinateSystem());
				visualizationXForms.Add(links);
			}
		}

		if (robotData.CellGeometry != null &&
			robotData.CellGeometry.Meshes.Count > 0)
			visualizationXForms.Add(new List<CoordinateSystem> { new CoordinateSystem() });
	}

	/// <summary>
	/// Moves the robot root and positioner frames and writes external-axis visual frames. A rail
	/// only shifts the root along its normal. A rotary positioner also rotates the positioner
	/// frame, sets hasPositioner, and resets invertedBaseShift to identity after applying it to the
	/// root.
	/// </summary>
	private static void ApplyExternalAxesFk(
		IRobotProperties robotData, JointTarget target,
		CoordinateSystem baseCs, CoordinateSystem robotRootCs,
		CoordinateSystem positionerWorldFrame,
		ref Transform invertedBaseShift, ref bool hasPositioner,
		List<List<CoordinateSystem>>? visualizationXForms)
	{
		if (robotData.ExternalAxes == null)
			return;

		var useMeshes = robotData.CellGeometry != null &&
			robotData.CellGeometry.Meshes.Count > 0;

		var dofIndex = 0;
		for (var axisIndex = 0; axisIndex < robotData.ExternalAxes.Length; axisIndex++) {
			var ext = robotData.ExternalAxes[axisIndex];
			if (ext.AxisType == Enums.ExternalAxisType.LinearRail) {
				var normal = Vector3.Normalize(new CoordinateSystem(ext.Orientation[0]).Normal);
				var d = Generic.Solver.GetExternalAxisValue(
					target.ExternalAxisValues, dofIndex);
				robotRootCs.Transform(Transform.ChangeBasis(
					new CoordinateSystem(ext.Position.Matrix), new CoordinateSystem()));
				var translate = Transform.Translation(
					new Vector3(normal.X * d, normal.Y * d, normal.Z * d));
				robotRootCs.Transform(translate);
				if (visualizationXForms != null) {
					var linkTransform = new CoordinateSystem();
					linkTransform.Transform(translate);
					// Rail link 0 carries the travel, link 1 stays at identity, and the cell-mesh
					// entry is reset when meshes exist.
					visualizationXForms[axisIndex + 1][0] = linkTransform;
					visualizationXForms[axisIndex + 1][1] = new CoordinateSystem();
					if (useMeshes)
						visualizationXForms[^1][0] = new CoordinateSystem();
				}
			} else if (ext.AxisType == Enums.ExternalAxisType.RotarySingle) {
				var angle = Generic.Solver.GetExternalAxisValue(
					target.ExternalAxisValues, dofIndex) / 180f * float.Pi;
				var posFrame = new CoordinateSystem(ext.Position.Matrix.Clone());
				var jointFrame = new CoordinateSystem(ext.Orientation[0].Clone());
				var relativeToRobotBase = Transform.CSToCS(
					new CoordinateSystem(baseCs), CoordinateSystem.WorldXY);
				var jointJ1OriginInRobotBase = new CoordinateSystem();
				jointJ1OriginInRobotBase.Transform(relativeToRobotBase);
				if (visualizationXForms != null)
					visualizationXForms[axisIndex + 1][1] = jointJ1OriginInRobotBase;
				jointFrame.Transform(relativeToRobotBase);
				// The visual swing rotates about the joint placed relative to the robot base. The
				// positioning swing is built from a separate copy of the same orientation.
				var visualSwing = Transform.Rotation(angle * 1f,
					jointFrame.Normal, jointFrame.Origin);
				var withZAxis = new CoordinateSystem(ext.Orientation[0].Clone());
				withZAxis.Transform(
					Transform.CSToCS(baseCs, CoordinateSystem.WorldXY));
				var positioningRotation = Transform.Rotation(angle * 1f,
					withZAxis.Normal, withZAxis.Origin);
				positionerWorldFrame.Transform(positioningRotation);
				hasPositioner = true;
				if (visualizationXForms != null) {
					var linkTransform = new CoordinateSystem();
					linkTransform.Transform(relativeToRobotBase);
					linkTransform.Transform(visualSwing);
					visualizationXForms[axisIndex + 1][0] = linkTransform;
				}
				var posFrameShift = Transform.CSToCS(posFrame, CoordinateSystem.WorldXY);
				robotRootCs.Transform(posFrameShift);
				robotRootCs.Transform(invertedBaseShift);
				// The previous external axis's visual links, held at list index axisIndex, are
				// moved by this positioner's placement.
				if (axisIndex > 0 && visualizationXForms != null) {
					foreach (var cs in visualizationXForms[axisIndex])
						cs.Transform(posFrameShift);
				}
				// Reset to identity so the base shift, already folded into the root, is not
				// applied again by ForwardKinematics.
				invertedBaseShift = Transform.CSToCS(CoordinateSystem.WorldXY,
					CoordinateSystem.WorldXY);
				if (visualizationXForms != null && useMeshes)
					visualizationXForms[^1][0] = jointJ1OriginInRobotBase;
			} else if (ext.AxisType == Enums.ExternalAxisType.RotaryDouble) {
				var shoulder = Generic.Solver.GetExternalAxisValue(
					target.ExternalAxisValues, dofIndex) / 180f * float.Pi;
				var elbow = Generic.Solver.GetExternalAxisValue(
					target.ExternalAxisValues, dofIndex + 1) / 180f * float.Pi;
				var posFrame = new CoordinateSystem(ext.Position.Matrix.Clone());
				var shoulderFrame = new CoordinateSystem(ext.Orientation[0].Clone());
				var elbowFrame = new CoordinateSystem(ext.Orientation[1].Clone());
				var relativeToRobotBase = Transform.CSToCS(
					new CoordinateSystem(baseCs), CoordinateSystem.WorldXY);
				var shoulderJointInRobotBase = new CoordinateSystem();
				shoulderJointInRobotBase.Transform(relativeToRobotBase);
				if (visualizationXForms != null)
					visualizationXForms[axisIndex + 1][0] = shoulderJointInRobotBase;
				shoulderFrame.Transform(relativeToRobotBase);
				elbowFrame.Transform(relativeToRobotBase);
				var shoulderVisual = Transform.Rotation(shoulder * 1f,
					shoulderFrame.Normal, shoulderFrame.Origin);
				// The shoulder swing moves the elbow axis before the elbow rotation is built from
				// it, for both the visual and the positioning frames.
				elbowFrame.Transform(shoulderVisual);
				var elbowJointInRobotBase = new CoordinateSystem();
				elbowJointInRobotBase.Transform(relativeToRobotBase);
				elbowJointInRobotBase.Transform(shoulderVisual);
				if (visualizationXForms != null)
					visualizationXForms[axisIndex + 1][1] = elbowJointInRobotBase;
				var elbowVisual = Transform.Rotation(elbow * 1f,
					elbowFrame.Normal, elbowFrame.Origin);
				var fullPortalChain = new CoordinateSystem();
				fullPortalChain.Transform(relativeToRobotBase);
				fullPortalChain.Transform(shoulderVisual);
				fullPortalChain.Transform(elbowVisual);
				if (visualizationXForms != null)
					visualizationXForms[axisIndex + 1][2] = fullPortalChain;
				var shoulderWorldFrame = new CoordinateSystem(ext.Orientation[0].Clone());
				var elbowWorldFrame = new CoordinateSystem(ext.Orientation[1].Clone());
				var alignToWorldXY = Transform.CSToCS(baseCs, CoordinateSystem.WorldXY);
				shoulderWorldFrame.Transform(alignToWorldXY);
				elbowWorldFrame.Transform(alignToWorldXY);
				var positioningShoulder = Transform.Rotation(shoulder * 1f,
					shoulderWorldFrame.Normal, shoulderWorldFrame.Origin);
				elbowWorldFrame.Transform(positioningShoulder);
				positionerWorldFrame.Transform(positioningShoulder);
				var positioningElbow = Transform.Rotation(elbow * 1f,
					elbowWorldFrame.Normal, elbowWorldFrame.Origin);
				positionerWorldFrame.Transform(positioningElbow);
				hasPositioner = true;
				var posFrameShift = Transform.CSToCS(posFrame, CoordinateSystem.WorldXY);
				robotRootCs.Transform(posFrameShift);
				robotRootCs.Transform(invertedBaseShift);
				if (axisIndex > 0 && visualizationXForms != null) {
					foreach (var cs in visualizationXForms[axisIndex])
						cs.Transform(posFrameShift);
				}
				invertedBaseShift = Transform.CSToCS(CoordinateSystem.WorldXY,
					CoordinateSystem.WorldXY);
				if (visualizationXForms != null && useMeshes)
					visualizationXForms[^1][0] = shoulderJointInRobotBase;
			}
			dofIndex += Generic.Solver.GetDofCount(ext.AxisType);
		}
	}

	/// <summary>
	/// Builds the posture as tool, arm and turn digits, in the order DecodeStatusBits reads them.
	/// Returns an empty string without properties.
	/// </summary>
	public string GetStatusfromAxis(Robot? robot, float[] axisValues,
		Vector3 wristPt, CoordinateSystem a01Cs)
	{
		var robotData = robot?.Properties;
		if (robotData == null)
			return "";

		var turn = 0;
		var arm = 0;
		var tool = 0;

		var l1 = Transform.ChangeBasis(CoordinateSystem.WorldXY, a01Cs);
		var xform = new Vector3(wristPt.X, wristPt.Y, wristPt.Z).Transform(l1);
		// Turn is 1 when the wrist point lies behind the J1-rotated frame, that is when its local
		// X is negative.
		turn = xform.X >= 0 ? 0 : 1;

		var angle2Rad = double.Atan((robotData.AxisCenter[3].Z -
			robotData.AxisCenter[2].Z) /
			(robotData.AxisCenter[4].X - robotData.AxisCenter[3].X));
		var angle2Deg = angle2Rad * 180.0 / double.Pi;

		// C# % keeps the dividend's sign, so the result is folded into (-180, 180]. For example,
		// J2 = J3 = 0 with no offset angle gives 90, which means arm bit 1.
		var rotation2 = (-(axisValues[2] + axisValues[1]) + 90f - (float)angle2Deg) % 360f;
		if (rotation2 > 180f)
			rotation2 -= 360f;
		else if (rotation2 <= -180f)
			rotation2 += 360f;

		arm = rotation2 < 0f ? 0 : 1;
		// The tool bit is 1 only for J5 above zero.
		tool = axisValues[4] <= 0f ? 0 : 1;

		return tool + arm.ToString() + turn;
	}

	/// <summary>
	/// Returns one character per joint, '1' for a negative value, with J6 first. For example, [10,
	/// -5, 0, 0, 0, -1] gives "100010". Any count other than six returns an empty string.
	/// </summary>
	public string GetTurnfromAxis(float[] axisValues)
	{
		if (axisValues.Length != 6) {
			Logging.WriteLine("Axis values should be 6. Returning 0.");
			return "";
		}

		var a1 = "0";
		var a2 = "0";
		var a3 = "0";
		var a4 = "0";
		var a5 = "0";
		var a6 = "0";
		if (axisValues[0] < 0)
			a1 = "1";
		if (axisValues[1] < 0)
			a2 = "1";
		if (axisValues[2] < 0)
			a3 = "1";
		if (axisValues[3] < 0)
			a4 = "1";
		if (axisValues[4] < 0)
			a5 = "1";
		if (axisValues[5] < 0)
			a6 = "1";
		return a6 + a5 + a4 + a3 + a2 + a1;
	}

	/// <summary>
	///     Joint move speed as a whole percentage between 1 and 100.
	/// </summary>
	public static int JointMoveSpeedPercent(float speed)
	{
		// MathF.Round rounds halves to even, so 2.5 gives 2. The result is clamped, so 0.3 becomes
		// 1 and 150 becomes 100.
		return Math.Clamp((int)MathF.Round(speed), 1, 100);
	}

	protected override float JointSpeedPercent(JointTarget target)
	{
		// Only the first speed entry is used.
		return JointMoveSpeedPercent(target.Speed[0]);
	}

	/// <summary>
	/// Forwards to the overload that takes the straight distance between the two positions.
	/// </summary>
	public override float CalculateCartesianTime(CartesianTarget previousPosition,
		CartesianTarget currentPosition)
	{
		return CalculateCartesianTime(previousPosition, currentPosition, 0f, false,
			out _);
	}

	/// <summary>
	/// Estimates move time with a trapezoidal profile using fixed acceleration and deceleration of
	/// 5. When blending, the move ends at the reached speed; otherwise it decelerates to zero.
	/// pathLength is divided by 1000 before it is compared with speeds. A negative previous speed
	/// means the move starts at the target speed.
	/// </summary>
	public override float CalculateCartesianTime(CartesianTarget previousPosition,
		CartesianTarget currentPosition, float pathLength,
		float previousCartesianSpeed, bool blending, out float exitCartesianSpeed)
	{
		const float acceleration = 5f;
		const float deceleration = 5f;

		var distance = pathLength / 1000f;
		var targetSpeed = currentPosition.Speed[0];

		if (previousCartesianSpeed < 0) {
			previousCartesianSpeed = targetSpeed;
		}

		// A zero distance or zero speed returns zero time and zero exit speed.
		if (distance <= 0 || targetSpeed <= 0) {
			exitCartesianSpeed = 0f;
			return 0f;
		}

		var entrySpeed = MathF.Min(previousCartesianSpeed, targetSpeed);

		float time;

		if (blending) {
			// Check if the target speed can be fully reached given the distance and ramp
			// times.
			var distanceRequiredForRamp =
				(targetSpeed * targetSpeed - entrySpeed * entrySpeed) / (2f * acceleration);
			// For example, starting from rest with target 1: the ramp needs 0.1. Over 0.5, time =
			// 0.2 + 0.4 = 0.6 and the move exits at speed 1.
			if (distance >= distanceRequiredForRamp) {
				var rampTime = (targetSpeed - entrySpeed) / acceleration;
				var remainingDistance = distance - distanceRequiredForRamp;
				var remainingTime = remainingDistance / targetSpeed;
				time = rampTime + remainingTime;
				exitCartesianSpeed = targetSpeed;
			} else {
				// Compute exit speed for cut-off blending.
				exitCartesianSpeed =
					MathF.Sqrt(entrySpeed * entrySpeed + 2f * acceleration * distance);
				// For example, over 0.05 from rest the move exits at sqrt(0.5) ≈ 0.707 after about
				// 0.141.
				exitCartesianSpeed = MathF.Min(exitCartesianSpeed, targetSpeed);

				// Time to accelerate over the whole move.
				time = (exitCartesianSpeed - entrySpeed) / acceleration;
			}
		} else {
			var distanceToAccelerateToTargetSpeed =
				(targetSpeed * targetSpeed - entrySpeed * entrySpeed) / (2f * acceleration);
			var distanceToFullyDecelerateWop =
				targetSpeed * targetSpeed / (2f * deceleration);

			// For example, starting from rest with target 1: acceleration and deceleration each
			// need 0.1. Over 0.5, time = 0.2 + 0.3 + 0.2 = 0.7.
			if (distance >=
				distanceToAccelerateToTargetSpeed + distanceToFullyDecelerateWop) {
				// Can reach full speed and decelerate to 0.
				var accelerationDurationWop =
					(targetSpeed - entrySpeed) / acceleration;
				var decelerationDurationWop = targetSpeed / deceleration;

				var remainingDistance = distance
					- distanceToAccelerateToTargetSpeed
					- distanceToFullyDecelerateWop;

				var remainingTime = remainingDistance / targetSpeed;
				time = accelerationDurationWop
					+ remainingTime
					+ decelerationDurationWop;
			} else {
				// Compute max speed reachable before decelerating to 0.
				var v = acceleration * distance
					+ entrySpeed * entrySpeed / 2f;
				var effectiveSpeed = MathF.Sqrt(MathF.Max(0f, v));
				effectiveSpeed = MathF.Min(effectiveSpeed, targetSpeed);

				var accelTime = (effectiveSpeed - entrySpeed) / acceleration;
				var decelTime = effectiveSpeed / deceleration;

				time = accelTime + decelTime;
			}

			exitCartesianSpeed = 0f;
		}

		return time;
	}
}
