/*
 * Failure kinds carried by EvvoniaDeviceAccessException, mapped to user messages by
 * AccessErrorManager.
 */
namespace EvmeRen.Models
{
    public enum DeviceAccessStatus
    {
        Disconnected,
        Timeout,
        Unauthorized,
        NoPermission,
        LoginError,
        ServerError,
        DeviceError,
        DeviceMismatch,
        UnexpectedFormat,
        CannotTrack,
    }
}
