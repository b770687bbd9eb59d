/*
 * Outcomes of a license check. Valid is the zero value, so it is also the default.
 */
namespace lc4.Models
{
    public enum LicenseCheck
    {
        Valid,
        NotFound,
        Malformed,
        BadSignature,
        WrongDevice,
        WrongFingerprint,
        CouldNotGetFingerprint,
    }
}
