using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace EthernetPacketGenerator {
    /// <summary>
    /// A class that enables the bit rate at which packets are sent and their size to be
    /// configured.
    /// </summary>
    public class PacketSender {

        /// <summary>
        /// This class reads the counter in raw counter ticks, not in the DateTime ticks
        /// HighResolutionClock gives.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int QueryPerformanceCounter(out long count);
        [DllImport("kernel32.dll")]
        private static extern int QueryPerformanceFrequency(out long count);


        /// <summary>
        /// The thread that sends packets.
        /// </summary>
        private Thread m_tWorkerThread;

        /// <summary>
        /// A delegate for the event handler fired when a packet has been sent.
        /// </summary>
        public event PacketSentDelegate PacketSent;

        /// <summary>
        /// A delegate for an event handler fired when the packet sender has finished sending all
        /// the packets.
        /// </summary>
        public event StoppedDelegate Stopped;

        /// <summary>
        /// A flag specifying whether the packet generator is running.
        /// </summary>
        public bool Running { get; private set; }

        /// <summary>
        /// The IP address being sent to.
        /// </summary>
        public IPAddress IPAddress { get; private set; }

        /// <summary>
        /// The port that is being sent to.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// The size, in bytes, of the IP packet being sent. This includes the IP and UDP headers,
        /// and the payload portion.
        /// </summary>
        public int PacketSize { get; private set; }

        /// <summary>
        /// The average delay between packets sent, in ms.
        /// </summary>
        public decimal Delay { get; private set; }

        /// <summary>
        /// The network interface packets are being sent on.
        /// </summary>
        public NetworkInterface OutputInterface { get; private set; }

        /// <summary>
        /// The total packets sent so far in this packet sender run.
        /// </summary>
        public ulong PacketsSent { get; private set; }

        /// <summary>
        /// The time the packet sender was started.
        /// </summary>
        public DateTime StartTime { get; private set; }

        /// <summary>
        /// An event that is set when the send thread has finished.
        /// </summary>
        private ManualResetEvent m_mreFinished = new ManualResetEvent(true);

        /// <summary>
        /// An object used to prevent multiple simultaneous calls to Start and Stop.
        /// </summary>
        private object m_oLockObject = new object();

        /// <summary>
        /// A flag used to signal to the send thread whether it should continue.
        /// </summary>
        private bool m_bContinue = true;

        /// <summary>
        /// Constructor.
        /// </summary>
        public PacketSender() {
            Running = false;
        }

        /// <summary>
        /// Starts the packet generator.
        /// </summary>
        /// <param name="outputInterface">
        /// A <see cref="NetworkInterface"/> specifying the network interface to send packets via.
        /// </param>
        /// <param name="address">
        /// An <see cref="IPAddress"/> specifying the IP address to send packets to.
        /// </param>
        /// <param name="port">
        /// A <see cref="int"/> specifying the UDP port to send packets to (in the range
        /// <c>0</c> to <c>65535</c>).
        /// </param>
        /// <param name="packetSize">
        /// A <see cref="int"/> specifying the IP packet size of the packet to send, in bytes.
        /// </param>
        /// <param name="delay">
        /// A <see cref="decimal"/> specifying the average delay, in ms, between packets sent, not
        /// including any Ethernet overhead.
        /// </param>
        public void Start(NetworkInterface outputInterface, IPAddress address, int port, int packetSize, decimal delay) {
            // Make sure we're not running already
            if (!Running) {
                // Running is tested again inside the lock because another caller may have started
                // the sender meanwhile.
                lock (m_oLockObject) {
                    // Make sure we still have not been started, as we're the only one in control of
                    // setting the Running flag, we don't need to set it straight away
                    if (!Running) {
                        // Make sure the previous send thread has finished, just in case a user has stopped
                        // and started the packet sender very quickly
                        if (m_tWorkerThread != null) {
                            // Waits for a stopped thread to finish its cleanup; otherwise its
                            // finally block could set Running false after this run set it true.
                            m_tWorkerThread.Join();
                        }

                        // Send the packets
                        m_bContinue = true;
                        // Mark the finished event as unset before the thread starts, so a wait
                        // straight after Start lasts until this run has ended.
                        m_mreFinished.Reset();
                        // Set before the thread starts, so a second Start at once sees the sender
                        // as running.
                        Running = true;
                        OutputInterface = outputInterface;
                        IPAddress = address;
                        Port = port;
                        PacketSize = packetSize;
                        Delay = delay;
                        // A background thread does not keep the process alive on exit.
                        m_tWorkerThread = new Thread(new ThreadStart(SendPackets));
                        m_tWorkerThread.IsBackground = true;
                        m_tWorkerThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Stops the packet generator.
        /// </summary>
        public void Stop() {
            // Signal the existing thread to stop
            m_bContinue = false;
        }

        /// <summary>
        /// Sends packets.
        /// </summary>
        private void SendPackets() {
            // Any failure, such as a bind or send error or a packet size below 28, is swallowed,
            // so the thread just ends.
            try {
                // Reset the counters
                StartTime = HighResolutionClock.Now;
                // Counters in the packets start at one per run, matching the receiver's start from
                // zero.
                PacketsSent = 0;

                // Create the socket
                Socket udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                // Send the specified packets
                try {
                    // Bind the socket to the first IPv4 address of the output interface
                    UnicastIPAddressInformationCollection uacAddrCollection = OutputInterface.GetIPProperties().UnicastAddresses;
                    // Only the first IPv4 address is used; with none the socket is not bound here and
                    // the system picks the source address.
                    foreach (UnicastIPAddressInformation addrInfo in uacAddrCollection) {
                        IPAddress addr = addrInfo.Address;
                        if (addr.AddressFamily == AddressFamily.InterNetwork) {
                            // Found an IPv4 address - bind to it
                            udpSocket.Bind(new IPEndPoint(addrInfo.Address, 0));
                            break;
                        }
                    }

                    // Allocate a buffer with the correct packet size
                    byte[] packet = new byte[PacketSize - 28];

                    // Work out the destination address
                    IPEndPoint ipDestination = new IPEndPoint(IPAddress, Port);

                    // Record the beginning of the test
                    ulong iTicksPerMillisecond = TimerFrequency / 1000;
                    // For example a 10 kHz counter gives 10 ticks per ms, so a 2.5 ms delay is 25
                    // ticks; the integer division leaves an unrounded remainder.
                    ulong iPacketIntervalTicks = (ulong)(Delay * iTicksPerMillisecond);
                    // Due times follow a fixed timetable from the start, so a late send is made up
                    // by sending the next ones sooner.
                    ulong iNextArrivalTicks = CurrentTicks + iPacketIntervalTicks;

                    // The loop spins without sleeping so the schedule is checked as often as
                    // possible; it keeps one core busy while running.
                    while (m_bContinue) {
                        // Get the current time
                        ulong iCurrentTicks = CurrentTicks;

                        // See if we need to send the next packet, which we do if we are on or ahead of schedule
                        // (although multiple packets are very unlikely if the delay between packets is sufficient - a
                        // multitasking OS can introduce delays of upwards of 10 milliseconds otherwise)
                        if (iCurrentTicks >= iNextArrivalTicks) {
                            // The packet is a 64-bit unsigned counter (enough for a 155.52Mbps link for ~5200 years...)
                            byte[] bCounter = BitConverter.GetBytes(PacketsSent + 1);
                            // Only the first 8 bytes change; the rest of the packet stays zero.
                            Array.Copy(bCounter, packet, bCounter.Length);

                            // Send the packet and update our stats
                            udpSocket.SendTo(packet, ipDestination);

                            // Counted after the send succeeds, so a failed send is not counted.
                            PacketsSent++;
                            if (PacketSent != null) {
                                PacketSent(this, new PacketSentEventArgs());
                            }
                            // Added to the due time rather than to the current time, so the
                            // average rate stays at the set delay after late sends.
                            iNextArrivalTicks += iPacketIntervalTicks;
                        }
                    }
                }
                finally {
                    // Runs on a normal stop and on a bind, size or send failure alike, so Stopped
                    // always fires and the wait handle is always set once the socket exists.
                    udpSocket.Close();
                    Running = false;
                    if (Stopped != null) {
                        Stopped(this, new StoppedEventArgs());
                    }
                    // We're done: set the event indicating that this run has completed
                    m_mreFinished.Set();
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// A <see cref="WaitHandle"/> that can be used to wait for sending to complete.
        /// </summary>
        public WaitHandle WaitHandle { get { return m_mreFinished; } }

        /// <summary>
        /// The current value of the high performance timer counter.
        /// </summary>
        private ulong CurrentTicks {
            get {
                long iValue;
                QueryPerformanceCounter(out iValue);
                // The counter is never negative, so the cast keeps its value.
                return (ulong)iValue;
            }
        }
        /// <summary>
        /// The frequency, in ticks per second, of the high performance timer.
        /// </summary>
        private ulong TimerFrequency {
            get {
                long iValue;
                QueryPerformanceFrequency(out iValue);
                // Read each call; the frequency is fixed after system start, so the value does not
                // change.
                return (ulong)iValue;
            }
        }
    }
}
