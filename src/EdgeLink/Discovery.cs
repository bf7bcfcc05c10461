/*
 * Announces and finds EdgeLink servers on the local network with UDP broadcasts on port 24899.
 * StartBeacon runs a background thread that sends "EDGELINK1|name|port" every 2 seconds to the
 * limited broadcast address and to each IPv4 subnet broadcast. StartListener runs one that
 * receives those packets and publishes the latest sender's address, name and port in FoundHost,
 * FoundName and FoundPort. HasRecent tells whether that result is under 8 seconds old. Dispose
 * stops either loop at its next check of the running flag.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EdgeLink {
    // Finds servers on the local network by UDP broadcast, so EdgeLink works with
    // no IP address to type. Our side announces itself ~every 2s; the other side
    // listens and sees it.
    internal sealed class Discovery : IDisposable {
        public const int BeaconPort = 24899;

        private Thread thread;
        private volatile bool running = true;

        // newest server found (any)
        public volatile string FoundHost;
        public volatile int FoundPort;
        public volatile string FoundName;
        /// <summary>
        /// Kept as a long and accessed through Interlocked, so reads and writes of the 64-bit value
        /// are atomic in 32-bit processes too.
        /// </summary>
        private long foundAt;  // last receive time (Environment.TickCount, for staleness)
        /// <summary>
        /// The subtraction is unchecked, so it stays right when TickCount wraps past int.MaxValue.
        /// 8000 ms lets about three 2-second beacons go missing before the server counts as gone.
        /// </summary>
        public bool HasRecent { get { return FoundHost != null && unchecked(Environment.TickCount - (int)Interlocked.Read(ref foundAt)) < 8000; } }

        public static Discovery StartBeacon(string name, int port) {
            Discovery d = new Discovery();
            d.thread = new Thread(delegate () { d.BeaconLoop(name, port); });
            // A background thread does not keep the process alive after the UI exits.
            d.thread.IsBackground = true;
            d.thread.Name = "EdgeLink beacon";
            d.thread.Start();
            return d;
        }

        public static Discovery StartListener() {
            Discovery d = new Discovery();
            d.thread = new Thread(delegate () { d.ListenLoop(); });
            d.thread.IsBackground = true;
            d.thread.Name = "EdgeLink discovery";
            d.thread.Start();
            return d;
        }

        // broadcast to every (subnet) broadcast address, not just 255.255.255.255:
        // on networks that don't forward limited broadcasts, "find server" would
        // otherwise find nothing in the box.
        private void BeaconLoop(string name, int port) {
            // Pipes in the name become '_' so the listener's three-field split still holds.
            byte[] payload = Encoding.UTF8.GetBytes("EDGELINK1|" + name.Replace('|', '_') + "|" + port);
            using (UdpClient udp = new UdpClient()) {
                udp.EnableBroadcast = true;
                while (running) {
                    try {
                        var targets = new System.Collections.Generic.List<IPAddress>();
                        targets.Add(IPAddress.Broadcast);
                        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                            if (ni.OperationalStatus != OperationalStatus.Up) continue;
                            foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses) {
                                if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
                                // subnet broadcast = host-part bits all set, for THIS address's mask
                                byte[] a = ua.Address.GetAddressBytes(), m = ua.IPv4Mask.GetAddressBytes(), b = new byte[4];
                                for (int i = 0; i < 4; i++) b[i] = (byte)(a[i] | ~m[i]);
                                targets.Add(new IPAddress(b));
                            }
                        }
                        foreach (IPAddress t in targets) {
                            // One failing target doesn't stop the rest.
                            try { udp.Send(payload, payload.Length, new IPEndPoint(t, BeaconPort)); } catch { }
                        }
                    } catch { }
                    // After Dispose, the loop ends once this sleep finishes.
                    Thread.Sleep(2000);
                }
            }
        }

        private void ListenLoop() {
            while (running) {
                UdpClient udp = null;
                try {
                    udp = new UdpClient();
                    udp.ExclusiveAddressUse = false;
                    // Address reuse lets more than one listener on this PC bind the beacon port.
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    udp.Client.Bind(new IPEndPoint(IPAddress.Any, BeaconPort));
                    // The 1-second timeout makes Receive return regularly, so the loop sees
                    // running turn false; a timeout just restarts the wait.
                    udp.Client.ReceiveTimeout = 1000;
                    while (running) {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data;
                        try { data = udp.Receive(ref from); }
                        catch (SocketException sx) {
                            if (sx.SocketErrorCode == SocketError.TimedOut) continue;
                            throw;
                        }
                        string msg = Encoding.UTF8.GetString(data);
                        string[] parts = msg.Split('|');
                        int p;
                        // Only three-field packets with the EDGELINK1 tag and a port from 1 to
                        // 65534 are taken; anything else is dropped silently.
                        if (parts.Length == 3 && parts[0] == "EDGELINK1" && int.TryParse(parts[2], out p) && p > 0 && p < 65535) {
                            FoundName = parts[1]; FoundPort = p;
                            // The host comes from the packet's source address, not its contents,
                            // and the time is stamped after all three fields are set.
                            FoundHost = from.Address.ToString();
                            Interlocked.Exchange(ref foundAt, Environment.TickCount);
                        }
                    }
                } catch {
                    // Any other error, including a failed bind, waits 2 seconds and then rebuilds
                    // the socket.
                    Thread.Sleep(2000);
                } finally {
                    if (udp != null) { try { udp.Close(); } catch { } }
                }
            }
        }

        /// <summary>
        /// Only clears the flag; the threads are not joined. The listener exits within about a
        /// second, the beacon after its current sleep.
        /// </summary>
        public void Dispose() { running = false; }
    }
}
