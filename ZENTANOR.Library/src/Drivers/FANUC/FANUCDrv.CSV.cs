/*
 * Plain data holders for a program file's name and content, and for a position with frame, tool
 * and coordinate fields.
 */
namespace ZENTANOR.Library.Drivers.FANUC;

public class FANUCProgramFile
{
	public string? Name = string.Empty;
	public string? Content = string.Empty;
}

public class FANUCPosition
{
	// Cartesian properties
	public string? Config = string.Empty;

	public bool IsJoint;
	/// <summary>
	/// Starts as an empty array, not null, though the type allows null.
	/// </summary>
	public float[]? Joints = [];
	public int UserFrame;
	public int UserTool;
	public float W;
	public float X;
	public float Y;
	public float Z;
	public float P;
	public float R;
}
