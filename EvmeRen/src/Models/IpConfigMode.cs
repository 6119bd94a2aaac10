/*
 * Addressing mode, exchanged with the device as "dhcp" or "static".
 */
namespace EvmeRen.Models
{
    public enum IpConfigMode
    {
        Dhcp,
        Static,
    }
}
