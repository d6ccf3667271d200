/*
 * Runs PacketSender and PacketReceiver over real UDP sockets on the loopback address. The helpers
 * find the loopback interface, pick a free port and poll for a condition. The tests check that a
 * sender's run ends through its WaitHandle, its Stopped event and its Running flag, whether it is
 * stopped or fails to start. They also check that the receiver counts every packet sent, with no
 * loss or reordering, and that a receiver limited to one source ignores packets from other
 * addresses.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using EthernetPacketGenerator;
using Xunit;

namespace EthernetPacketGenerator.Tests
{
    public class SendReceiveTests
    {
        internal static NetworkInterface Loopback
        {
            // First throws if the machine has no loopback interface.
            get { return NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback); }
        }

        internal static int FreeUdpPort()
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Port 0 lets the operating system choose a port; the socket is closed on return,
                // so the caller can bind that port later.
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for at most 100 tries, about two seconds, and returns quietly on
            // timeout, so the asserts after the call decide the outcome.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void SentPacketsAreAllCountedByTheReceiver()
        {
            int port = FreeUdpPort();
            PacketReceiver receiver = new PacketReceiver();
            PacketSender sender = new PacketSender();
            bool stopped = false;
            sender.Stopped += (s, e) => stopped = true;

            receiver.Start(IPAddress.Loopback, IPAddress.Any, port, 2.0);
            try
            {
                sender.Start(Loopback, IPAddress.Loopback, port, 100, 2m);
                // Right after Start, the run has not ended, so the handle is not yet signaled.
                Assert.False(sender.WaitHandle.WaitOne(0));
                Thread.Sleep(300);
                sender.Stop();
                Assert.True(sender.WaitHandle.WaitOne(2000));
                // Datagrams can still be in flight after the sender stops, so the test waits until
                // the receiver has counted them all.
                WaitFor(() => receiver.GetReceiveStatistics().PacketsReceived >= sender.PacketsSent);
            }
            finally
            {
                receiver.Stop();
            }
            // This second Stop after the finally also requires that calling Stop again does not
            // throw.
            receiver.Stop();

            ReceiveStatistics statistics = receiver.GetReceiveStatistics();
            Assert.True(stopped);
            Assert.False(sender.Running);
            Assert.InRange(sender.PacketsSent, 50UL, 200UL);
            Assert.Equal(sender.PacketsSent, statistics.PacketsReceived);
            Assert.Equal(sender.PacketsSent * 100, statistics.BytesReceived);
            Assert.Equal(0UL, statistics.LostPacketCount);
            Assert.Equal(0UL, statistics.OutOfOrderCount);
        }

        [Fact]
        public void SenderThatFailsToStartEndsItsRun()
        {
            PacketSender sender = new PacketSender();
            bool stopped = false;
            sender.Stopped += (s, e) => stopped = true;

            // Below the 28 bytes of IP and UDP headers.
            sender.Start(Loopback, IPAddress.Loopback, FreeUdpPort(), 20, 2m);

            // No Stop call is made, so the run must end by itself after the failed start.
            Assert.True(sender.WaitHandle.WaitOne(2000));
            Assert.True(stopped);
            Assert.False(sender.Running);
        }

        [Fact]
        public void ReceiverRestrictedToOneSourceCountsOnlyThatSource()
        {
            int port = FreeUdpPort();
            PacketReceiver receiver = new PacketReceiver();
            receiver.Start(IPAddress.Loopback, IPAddress.Parse("127.0.0.2"), port, null);
            try
            {
                using (UdpClient other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                using (UdpClient source = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
                {
                    IPEndPoint target = new IPEndPoint(IPAddress.Loopback, port);
                    for (ulong i = 1; i <= 3; i++)
                    {
                        other.Send(BitConverter.GetBytes(i), 8, target);
                    }
                    source.Send(BitConverter.GetBytes(1UL), 8, target);
                    WaitFor(() => receiver.GetReceiveStatistics().PacketsReceived >= 1);
                    Thread.Sleep(100);
                }
            }
            finally
            {
                receiver.Stop();
            }

            Assert.Equal(1UL, receiver.GetReceiveStatistics().PacketsReceived);
        }
    }
}
