/*
 * Progress and outcome values for editing device settings, with each failure kind kept separate.
 */
namespace EvmeRen.ViewModels
{
    public enum DeviceEditStatus
    {
        None,
        Dirty,
        Waiting,
        CurrentConfigGetting,
        Sending,
        Renewing,
        Completed,
        ParameterError,
        AuthError,
        ConnectError,
        DeviceError,
        CannotTrack,
        UnknownError,
        SaveError,
    }
}
