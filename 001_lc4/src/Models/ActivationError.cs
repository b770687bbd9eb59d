/*
 * Error codes for license activation, covering license, device, fingerprint, network and server
 * failures. None is the zero value, so a default-initialized field reads as None.
 */
namespace lc4.Models
{
    public enum ActivationError
    {
        None,
        InvalidLicenseFormat,
        InvalidLicense,
        LicenseRevoked,
        LicenseInUse,
        FingerprintMismatch,
        DeviceHasOtherLicense,
        DeviceNotRegistered,
        DeviceRevoked,
        TooManyRequests,
        Busy,
        Network,
        Server,
        CouldNotGetFingerprint,
        CouldNotRegisterDevice,
        DeviceKeyError,
    }
}
