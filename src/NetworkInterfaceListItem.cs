using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace EthernetPacketGenerator {
	/// <summary>
	///	List entry pairing a network interface with one of its IP addresses.
	/// </summary>
	
	public class NetworkInterfaceListItem {
		/// <summary>
		/// Setters are private, so the pairing is fixed once constructed.
		/// </summary>
		public NetworkInterface NetworkInterface { get; private set; }
		public IPAddress IPAddress { get; private set; }
		public NetworkInterfaceListItem(NetworkInterface networkInterface, IPAddress ipAddress) {
			NetworkInterface = networkInterface;
			IPAddress = ipAddress;
		}
		public override string ToString() {
			return string.Format("{0} ({1})", NetworkInterface.Name, IPAddress.ToString());
		}
	}

} // End of namespace EthernetPacketGenerator
