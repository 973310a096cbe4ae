/*
 * Enum of the two timeline modes, Capture and Path.
 */
namespace ZENTANOR.GH.Components.Utilities;
public enum TimelineMode {
	Capture,
	Path
}
