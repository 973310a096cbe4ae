namespace ZENTANOR.Library.Solvers.Collision;

/// <summary>
/// Why a pair of links of the same body is excluded from self-collision checks.
/// <para><see cref="NoHulls"/>: a link has no convex hull.</para>
/// <para><see cref="NeverReachable"/>: the two links can never come into contact.</para>
/// <para><see cref="ModelingPoseContact"/>: the links touch in the modeling pose.</para>
/// </summary>
public enum SelfCollisionExclusion
{
    /// <summary>
    /// NoHulls is value 0, so a default or unset value reads as NoHulls.
    /// </summary>
    NoHulls,
    NeverReachable,
    ModelingPoseContact
}
