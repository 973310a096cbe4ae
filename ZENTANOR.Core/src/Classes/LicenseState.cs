/*
 * Carries a license status for display: the three strings start empty, and the validity, community
 * and expiration-warning flags start false.
 */
namespace ZENTANOR.Core.Classes;

public class LicenseState
{
    public string Name { get; set; } = string.Empty;
    public string ExpirationDate { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool IsValid { get; set; }
    public bool IsCommunity { get; set; }
    public bool ExpirationWarning { get; set; }
    public string Message { get; set; } = string.Empty;
}
