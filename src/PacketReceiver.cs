using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace EthernetPacketGenerator {
    /// <summary>
    /// Event arguments for the <see cref="PacketSender.PacketSent"/> event.
    /// </summary>
    public class PacketSentEventArgs : EventArgs {
    }

    /// <summary>
    /// A class containing information about a packet that has been received.
    /// </summary>
    public class ReceivedPacketInfo {
        /// <summary>
        /// The time at which the packet was received.
        /// </summary>
        private DateTime m_dtReceivedTime;

        /// <summary>
        /// The counter value the packet contained.
        /// </summary>
        private ulong m_iCounterValue;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ReceivedPacketInfo(DateTime receivedTime, ulong counterValue) {
            // Stored as given; the class never changes it after construction.
            m_dtReceivedTime = receivedTime;
            m_iCounterValue = counterValue;
        }

        /// <summary>
        /// A <see cref="DateTime"/> specifying the time at which the packet was received.
        /// </summary>
        public DateTime ReceivedTime { get { return m_dtReceivedTime; } }

        /// <summary>
        /// The counter value the packet contained.
        /// </summary>
        public ulong CounterValue { get { return m_iCounterValue; } }
    }

    /// <summary>
    /// Event arguments for the <see cref="PacketReceiver.PacketReceived"/> event.
    /// </summary>
    public class PacketReceivedEventArgs : EventArgs {
    }

    /// <summary>
    /// Event arguments for the <see cref="PacketSender.Stopped"/> event.
    /// </summary>
    public class StoppedEventArgs : EventArgs {
    }

    /// <summary>
    /// A class containing the statistics for received packets.
    /// </summary>
    public class ReceiveStatistics {
        /// <summary>
        /// The number of bytes in the first packet.
        /// </summary>
        private int m_iFirstPacketBytes;

        /// <summary>
        /// A <see cref="DateTime"/> containing the time at which the first packet arrived.
        /// </summary>
        private DateTime m_dtFirstReceivedTime;

        /// <summary>
        /// A <see cref="DateTime"/> containing the time at which the last packet arrived.
        /// </summary>
        private DateTime m_dtLastReceivedTime;

        /// <summary>
        /// The number of packets that have been received.
        /// </summary>
        private ulong m_iPacketsReceived;

        /// <summary>
        /// The total number of bytes that have been received.
        /// </summary>
        private ulong m_iBytesReceived;

        /// <summary>
        /// The interval between the last two packets received.
        /// </summary>
        private TimeSpan m_tsPreviousInterval;

        /// <summary>
        /// The total absolute PDV sum.
        /// </summary>
        private double m_dMAPDVSum;

        /// <summary>
        /// The total of the interpacket PDV (delay variation).
        /// </summary>
        private double m_dMPPDVSum;

        /// <summary>
        /// The counter value of the most recently received packet.
        /// </summary>
        private ulong m_iLastCounterValue;

        /// <summary>
        /// The number of received packets that were out of order.
        /// </summary>
        private ulong m_iOutOfOrderCount;

        /// <summary>
        /// The number of lost packets.
        /// </summary>
        private ulong m_iLostPacketCount;

        /// <summary>
        /// The nominal packet arrival time, or <see langword="null"/> if no nominal packet arrival
        /// time was specified.
        /// </summary>
        private double? m_dNominalArrivalTime = null;

        /// <summary>
        /// An object used to prevent simultaneous access to the packet information.
        /// </summary>
        private object m_oLockObject = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="nominalArrivalTime">
        /// A <see cref="double?"/> containing the interval that the sender is expected to send
        /// packets with, or <see langword="null"/> if no nominal arrival time is specified.
        /// </param>
        public ReceiveStatistics(double? nominalArrivalTime) {
            // Only the mean absolute delay variation uses this; MPPDV and the counts do not.
            m_dNominalArrivalTime = nominalArrivalTime;
        }

        /// <summary>
        /// Copy Constructor.
        /// </summary>
        /// <param name="original">
        /// The original <see cref="ReceiveStatistics"/> object to copy.
        /// </param>
        public ReceiveStatistics(ReceiveStatistics original) {
            // Lock the original for the duration of the inialisation
            lock (original.m_oLockObject) {
                // Every field is copied inside the original's lock, so the copy shows one
                // consistent state even while AddPacket runs on another thread.
                m_dNominalArrivalTime = original.m_dNominalArrivalTime;
                m_iFirstPacketBytes = original.m_iFirstPacketBytes;
                m_dtFirstReceivedTime = original.m_dtFirstReceivedTime;
                m_dtLastReceivedTime = original.m_dtLastReceivedTime;
                m_iPacketsReceived = original.m_iPacketsReceived;
                m_iBytesReceived = original.m_iBytesReceived;
                m_tsPreviousInterval = original.m_tsPreviousInterval;
                m_dMAPDVSum = original.m_dMAPDVSum;
                m_dMPPDVSum = original.m_dMPPDVSum;
                m_iLastCounterValue = original.m_iLastCounterValue;
                m_iOutOfOrderCount = original.m_iOutOfOrderCount;
                m_iLostPacketCount = original.m_iLostPacketCount;
            }
        }

        /// <summary>
        /// The number of bytes in the first packet received, or <c>0</c> if no packets have yet
        /// been received.
        /// </summary>
        public int FirstPacketBytes { get { return m_iFirstPacketBytes; } }

        /// <summary>
        /// The average arrival interval of the received packets, in ms, or <c>0</c> if less than
        /// two packets have been received.
        /// </summary>
        public double AverageInterval {
            get {
                // N packets give N - 1 intervals; for example 11 packets over 100 ms average 10
                // ms.
                if (m_iPacketsReceived > 1) {
                    return HighResolutionClock.GetTimeSpan(m_dtFirstReceivedTime,
                        m_dtLastReceivedTime).TotalMilliseconds / (m_iPacketsReceived - 1);
                }
                else {
                    return 0d;
                }
            }
        }

        /// <summary>
        /// The MPPDV (Mean Packet Pair Delay Variation in ms) between incoming packets, computed
        /// using successive arrival intervals as specified in ITU-T Y.1540 Appendix II.7.2 and
        /// RFC5481/RFC3550.
        /// </summary>
        /// <remarks>
        /// The <b><i>varphi<sub>k</sub></i></b> function in the formula for calculating the
        /// packet pair delay variation specified in Appendix II is simply the absolute value of the
        /// difference, as we don't have an a priori knowledge of the underlying probability
        /// distribution.
        /// </remarks>
        public double MPPDV {
            get {
                // The first difference between intervals needs three packets, so with two or fewer
                // the sum is still zero.
                if (m_iPacketsReceived > 2) {
                    // N packets give N - 2 differences between successive intervals.
                    return m_dMPPDVSum / (m_iPacketsReceived - 2);
                }
                else {
                    return 0d;
                }
            }
        }

        /// <summary>
        /// The MAPDV (Mean Absolute Packet Delay Variation in ms) of the incoming packets, averaged
        /// over all the packets received, or <c>0</c> if less than two packets have been received.
        /// </summary>
        public double MAPDV {
            get {
                // The sum is only built when a nominal interval was given, so without one the
                // result is always zero.
                if (m_iPacketsReceived > 1 && m_dNominalArrivalTime != null) {
                    // One absolute deviation is added per interval, so N packets supply N - 1
                    // terms.
                    return m_dMAPDVSum / (m_iPacketsReceived - 1);
                }
                else {
                    return 0d;
                }
            }
        }

        /// <summary>
        /// The total number of packets received.
        /// </summary>
        public ulong PacketsReceived { get { return m_iPacketsReceived; } }

        /// <summary>
        /// The total number of received packets that were out of order.
        /// </summary>
        public ulong OutOfOrderCount { get { return m_iOutOfOrderCount; } }

        /// <summary>
        /// The total number of packets lost.
        /// </summary>
        public ulong LostPacketCount { get { return m_iLostPacketCount; } }

        /// <summary>
        /// The total number of bytes received.
        /// </summary>
        public ulong BytesReceived { get { return m_iBytesReceived; } }

        /// <summary>
        /// A <see cref="DateTime"/> containing the time at which the first packet was received,
        /// or <c>DateTime.MinValue</c> if no packets have been received.
        /// </summary>
        public DateTime FirstPacketReceivedTime { get { return m_dtFirstReceivedTime; } }

        /// <summary>
        /// Adds information about a received packet.
        /// </summary>
        /// <param name="receivedTime">
        /// A <see cref="DateTime"/> specifying the time the packet wa received.
        /// </param>
        public void AddPacket(DateTime receivedTime, ulong counterValue, int bytesReceived) {
            // The same lock guards the copy constructor, so a snapshot never sees a half-applied
            // packet.
            lock (m_oLockObject) {
                // The first packet fixes the start time for AverageInterval and the reported first
                // packet size.
                if (m_iPacketsReceived == 0) {
                    m_dtFirstReceivedTime = receivedTime;
                    m_iFirstPacketBytes = bytesReceived;
                }
                m_iPacketsReceived++;
                m_iBytesReceived += (ulong)bytesReceived;
                // Counters start at one and the last value starts at zero, so the first packet
                // counts as in order. A repeated or older counter counts as out of order and is
                // not treated as a new high point.
                if (counterValue <= m_iLastCounterValue) {
                    // We've received an earlier packet, meaning out of order. Decrement
                    // the lost packet count if there were any previously - no point in holding off
                    if (m_iLostPacketCount > 0) {
                        // A late packet fills a gap counted earlier, so one loss is taken back;
                        // the count never goes below zero.
                        m_iLostPacketCount--;
                    }
                    m_iOutOfOrderCount++;
                }
                else {
                    // Detect missed packets
                    m_iLostPacketCount += counterValue - (m_iLastCounterValue + 1);
                    // Record the last packet's counter value
                    m_iLastCounterValue = counterValue;
                }

                // An interval needs a previous arrival time, which the first packet does not have.
                if (m_iPacketsReceived > 1) {
                    // GetTimeSpan takes off one clock step and clamps at zero, so each interval
                    // may be slightly short and never negative.
                    TimeSpan tsInterval = HighResolutionClock.GetTimeSpan(m_dtLastReceivedTime, receivedTime);
                    // Calculate the nominal PDV if we're given a nominal interval
                    if (m_dNominalArrivalTime != null) {
                        // Add the absolute difference between the nominal (i.e. expected) arrival
                        // time and the actual arrival time
                        m_dMAPDVSum += Math.Abs(tsInterval.TotalMilliseconds - m_dNominalArrivalTime.Value);
                    }

                    // Calculate the MPPDV (Mean Packet Pair Delay Variation), as defined in
                    // ITU-T Y.1540 Appendix II.7.2 and RFC5481. Note that the function in the
                    // ITU-T formula is simply the absolute value as we don't have a priori
                    // knowledge about the underlying probability distribution.
                    if (m_iPacketsReceived > 2) {
                        // For example intervals of 10 ms then 12 ms add 2 ms.
                        m_dMPPDVSum += Math.Abs(tsInterval.TotalMilliseconds - m_tsPreviousInterval.TotalMilliseconds);
                    }

                    // Kept for the next packet's difference; set only once an interval exists.
                    m_tsPreviousInterval = tsInterval;
                }

                // Updated for every packet, including out-of-order ones.
                m_dtLastReceivedTime = receivedTime;
            }
        }
    }

    /// <summary>
    /// A class that receives UDP packets, and measures the statistics of the received packets.
    /// </summary>
    public class PacketReceiver {
        /// <summary>
        /// A delegate for the event fired when a packet has been received.
        /// </summary>
        public event PacketReceivedDelegate PacketReceived;

        /// <summary>
        /// A flag specifying if the receiver is running or not.
        /// </summary>
        public bool Running { get; private set; }

        /// <summary>
        /// The IP address packets are being received on.
        /// </summary>
        public IPAddress ListenIpAddress { get; private set; }

        /// <summary>
        /// The IP address packets are being received from. Can be <see cref="IPAddress.Any"/> if
        /// packets from any address should be accepted.
        /// </summary>
        public IPAddress SourceIpAddress { get; private set; }

        /// <summary>
        /// The port packets are being received on.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// The socket used to listen for packets.
        /// </summary>
        private Socket m_sockListenSocket;

        /// <summary>
        /// A <see cref="ReceiveStatistics"/> object containing the receive statistics.
        /// </summary>
        private ReceiveStatistics m_rsReceiveStatistics = new ReceiveStatistics((double?)null);

        /// <summary>
        /// A flag specifying whether we should restrict our receipt of packets to those with a
        /// specific source address only.
        /// </summary>
        private bool m_bRestrictSourceAddress;

        /// <summary>
        /// The size of the receive buffer.
        /// </summary>
        private const int ReceiveBufferSize = 65535;

        /// <summary>
        /// The receive buffer, of a length specified by <see cref="ReceiveBufferSize"/>.
        /// </summary>
        private readonly byte[] ReceiveBuffer = new byte[ReceiveBufferSize];

        /// <summary>
        /// An object used to prevent simultaneous access to the start and stop functions.
        /// </summary>
        private object m_oLockObject = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        public PacketReceiver() {
        }

        /// <summary>
        /// Starts receiving packets.
        /// </summary>
        /// <param name="listenIp">
        /// An <see cref="IPAddress"/> specifying the IP address to listen for packets on.
        /// </param>
        /// <param name="sourceIp">
        /// An <see cref="IPAddress"/> specifying the IP address to receive packets from. Specify
        /// <c><see cref="IPAddress.Any"/></c> for packets from any IP address to be accepted.
        /// </param>
        /// <param name="port">
        /// A <see cref="int"/> specifying the port to receive packets on.
        /// </param>
        /// <param name="nominalArrivalTime">
        /// A <see cref="double?"/> specifying the interval that the sender is expected to send
        /// packets with, in ms, or <c>null</c> if no nominal interval is specified.
        /// </param>
        public void Start(IPAddress listenIp, IPAddress sourceIp, int port, double? nominalArrivalTime) {
            // Checked without the lock for speed, and again inside it because another thread may
            // start the receiver in between.
            if (!Running) {
                lock (m_oLockObject) {
                    // Ensure that we're still not running, in case we've been stopped and
                    // started by another thread
                    if (!Running) {
                        try {
                            // Reset the receive statistics and mark our operation as starting
                            m_rsReceiveStatistics = new ReceiveStatistics(nominalArrivalTime);
                            Running = true;
                            ListenIpAddress = listenIp;
                            SourceIpAddress = sourceIp;
                            // Work out whether we need to accept packets from one IP address only
                            m_bRestrictSourceAddress = !SourceIpAddress.Equals(IPAddress.Any);
                            Port = port;

                            // Open the socket
                            m_sockListenSocket = new Socket(AddressFamily.InterNetwork,
                                SocketType.Dgram, ProtocolType.Udp);

                            // Create the endpoint used for listening
                            IPEndPoint epReceivingEndpoint = GetReceivingEndpoint();
                            // Bind our socket to the endpoint
                            m_sockListenSocket.Bind(epReceivingEndpoint);

                            // Start receiving data
                            StartReceive();
                        }
                        catch {
                            // Failed to start: mark the packet receiver as not running, and
                            // rethrow the exception
                            Running = false;
                            // Running is cleared first so a later Start can try again; a socket
                            // created before the failure is closed and cleared by Stop.
                            Stop();
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops the packet receiver.
        /// </summary>
        public void Stop() {
            lock (m_oLockObject) {
                // Closing the socket ends the pending receive, whose completion then finds Running
                // false and does not queue another.
                // Before any Start, or after an earlier Stop, there is no socket to close.
                if (m_sockListenSocket != null) {
                    m_sockListenSocket.Close();
                }
                m_sockListenSocket = null;
                Running = false;
            }
        }

        /// <summary>
        /// Gets an endpoint representing the address and port packets will be received on.
        /// </summary>
        /// <returns>
        /// An <see cref="IPEndPoint"/> containing the IP address and port that packets should be
        /// received on.
        /// </returns>
        private IPEndPoint GetReceivingEndpoint() {
            // Create the endpoint used for listening
            return new IPEndPoint(ListenIpAddress, Port);
        }

        /// <summary>
        /// Starts an asynchronous receive processor.
        /// </summary>
        private void StartReceive() {
            try {
                SocketAsyncEventArgs sockArgs = new SocketAsyncEventArgs();
                // 65,535 bytes holds any UDP datagram, so no payload is cut short.
                sockArgs.SetBuffer(ReceiveBuffer, 0, ReceiveBufferSize);
                // ReceiveFromAsync needs an endpoint of the right family; the sender's real
                // address replaces this on completion.
                sockArgs.RemoteEndPoint = new IPEndPoint(SourceIpAddress, 0);
                sockArgs.Completed += new EventHandler<SocketAsyncEventArgs>(SocketAsyncReceive_Completed);
                lock (m_oLockObject) {
                    // Taken under the start and stop lock, so no receive is queued on a socket
                    // Stop has closed or cleared.
                    if (m_sockListenSocket != null && Running) {
                        // False means it finished at once and no Completed event will fire, so it
                        // is handed on here.
                        bool bPending = m_sockListenSocket.ReceiveFromAsync(sockArgs);
                        if (!bPending) {
                            // Handed to the thread pool as a completion would be, so a run of quick
                            // completions does not nest these calls or run them inside the lock.
                            ThreadPool.QueueUserWorkItem(delegate { SocketAsyncReceive_Completed(this, sockArgs); });
                        }
                    }
                }
            }
            catch (Exception) {
                // No receive could be queued, so the receiver stops rather than seem to run.
                Stop();
            }
        }

        /// <summary>
        /// Handles the completion of an asynchronous receive.
        /// </summary>
        /// <param name="e">
        /// A <see cref="SocketAsyncEventArgs"/> containing information about the asynchronous
        /// operation, including any data received.
        /// </param>
        private void SocketAsyncReceive_Completed(object sender, SocketAsyncEventArgs e) {
            // A failure on the completion thread queues no further receive, so the receiver is
            // stopped, and Running shows it.
            try {
                ProcessReceive(e);
            }
            catch (Exception) {
                Stop();
            }
        }

        /// <summary>
        /// Processes a receive.
        /// </summary>
        /// <param name="args">
        /// A <see cref="SocketAsyncEventArgs"/> specifying the arguments of the receive.
        /// </param>
        private void ProcessReceive(SocketAsyncEventArgs args) {
            // A failed receive is not counted but still queues the next one while running.
            if (args.SocketError == SocketError.Success) {
                // Get the sender of the data
                IPEndPoint ep = (IPEndPoint)args.RemoteEndPoint;
                // Check whether we've been instructed to ignore packets from other hosts
                if (!m_bRestrictSourceAddress || ep.Address.Equals(SourceIpAddress)) {
                    // Taken before any other work on the packet so the timestamp stays close to
                    // the arrival.
                    DateTime dtArrivedTime = HighResolutionClock.Now;
                    // Read the counter value of the incoming packet
                    ulong iCounterValue = 0;
                    // A payload shorter than 8 bytes carries no counter and is counted as 0, which
                    // AddPacket treats as out of order.
                    if (args.BytesTransferred >= 8) {
                        // The sender writes the counter with BitConverter on the same kind of
                        // machine, so the byte order matches.
                        iCounterValue = BitConverter.ToUInt64(args.Buffer, 0);
                    }

                    // Record the arrival of the packet to update the statistics
                    m_rsReceiveStatistics.AddPacket(dtArrivedTime, iCounterValue, args.BytesTransferred + 28);
                    // Raised on the socket thread, so handlers must pass any UI work to the UI
                    // thread themselves.
                    if (PacketReceived != null) {
                        PacketReceived(this, new PacketReceivedEventArgs());
                    }
                }
            }

            // Done - get ready for a new packet if we're still accepting packets
            if (Running) {
                // One receive is pending at a time; each one queues the next.
                StartReceive();
            }
        }

        /// <summary>
        /// Gets a copy of the <see cref="ReceiveStatistics"/> for this receiver.
        /// </summary>
        /// <returns>
        /// A <see cref="ReceiveStatistics"/> object containing copies of the receive statistics.
        /// </returns>
        public ReceiveStatistics GetReceiveStatistics() {
            // Returns a copy, so the caller can read the counts while packets keep arriving.
            return new ReceiveStatistics(m_rsReceiveStatistics);
        }
    }
}
