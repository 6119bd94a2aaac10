/*
 * Discovers devices by sending a UDP probe from one broadcast-enabled socket, while a concurrent
 * loop reads replies on the same socket. DiscoverAsync reports progress as a percentage and probes
 * until the time is up. It then closes the socket, which ends the receive loop. Each JSON reply
 * becomes a Device at the sender's address, created through the core and passed to onFound.
 */
namespace EvmeRen.Models
{
    using NLog;
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;
    using System.Threading.Tasks;
    /// <summary>
    /// Finds devices on the LAN: a UDP probe goes to the SearchAddress setting once a second, and
    /// each device answers with its serial and version from its own address.
    /// </summary>
    public class DeviceSearch
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const int SearchPort = 30600;
        private static readonly byte[] Probe = Encoding.ASCII.GetBytes("EVVONIA_SEARCH");

        public async Task DiscoverAsync(CoreModel core, Action<int> onProgress, Action<DeviceAccess> onFound, TimeSpan timeout)
        {
            var target = new IPEndPoint(IPAddress.Parse(Properties.Settings.Default.SearchAddress), SearchPort);
            var started = DateTime.Now;
            // Port 0 lets the system pick the local port, and replies come back to that port.
            using (var client = new UdpClient(0) { EnableBroadcast = true })
            {
                var receiving = ReceiveAsync(core, client, onFound);
                TimeSpan elapsed;
                while ((elapsed = DateTime.Now - started) < timeout)
                {
                    // Progress is elapsed time over timeout; for example, 3 seconds of a 10-second
                    // search gives 30. The value 100 is reported only after the loop ends.
                    onProgress?.Invoke((int)(100 * elapsed.Ticks / timeout.Ticks));
                    await client.SendAsync(Probe, Probe.Length, target);
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
                // Closing makes the pending receive throw, which ends ReceiveAsync. Awaiting it
                // ensures no onFound call happens after DiscoverAsync returns.
                client.Close();
                await receiving;
            }
            onProgress?.Invoke(100);
        }

        private static async Task ReceiveAsync(CoreModel core, UdpClient client, Action<DeviceAccess> onFound)
        {
            var serializer = new DataContractJsonSerializer(typeof(DeviceInfoResponse));
            while (true)
            {
                UdpReceiveResult received;
                try
                {
                    received = await client.ReceiveAsync();
                }
                catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
                {
                    // The client is closed when the search time is over.
                    return;
                }
                try
                {
                    var info = (DeviceInfoResponse)serializer.ReadObject(new MemoryStream(received.Buffer));
                    // No de-duplication is done here: a device that answers every probe is
                    // reported once per reply.
                    var device = core.CreateDeviceFromIpAddress(received.RemoteEndPoint.Address.ToString(), DeviceAccessMode.None, info.Serial);
                    device.DeviceVersion.Value = info.Version ?? "";
                    onFound?.Invoke(new DeviceAccess { Device = device });
                }
                catch (SerializationException e)
                {
                    // Replies that are not valid JSON of the expected shape are logged and
                    // skipped, and receiving continues.
                    logger.Warn(e, $"unexpected search reply from {received.RemoteEndPoint}");
                }
            }
        }
    }
}
