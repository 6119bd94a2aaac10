/*
 * How a device is reached. Usb keeps the address after a settings change and changes the
 * disconnect message; search results use None.
 */
namespace EvmeRen.Models
{
    public enum DeviceAccessMode
    {
        None,
        IpManual,
        Usb,
    }
}
