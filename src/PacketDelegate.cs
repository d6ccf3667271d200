using System;

namespace EthernetPacketGenerator {
	/// <summary>
	///		Called When a Packet is received
	/// </summary>
	public delegate void PacketReceivedDelegate(Object sender, PacketReceivedEventArgs args);

	/// <summary>
	///		Called When a Packet Has Been Sent
	/// </summary>
	public delegate void PacketSentDelegate(Object sender, PacketSentEventArgs args);

	/// <summary>
	///		Called When Communication Is Stopped
	/// </summary>
	public delegate void StoppedDelegate(Object sender, StoppedEventArgs args);

} // End of namespace EthernetPacketGenerator
