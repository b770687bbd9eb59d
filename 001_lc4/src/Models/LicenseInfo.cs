namespace lc4.Models
{
    /// <summary>
    /// The box's licence check result (get_license_info / import_license; Check is sent as its name).
    /// </summary>
    public sealed record LicenseInfo(
        LicenseCheck Check,
        string? Tier = null,
        string? LicenseId = null,
        string? SupportUntil = null
    );
}
