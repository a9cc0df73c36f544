/*
 * Asks a UPnP router to forward the same port number to this machine, then reads the mapping back
 * to confirm it.
 */
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Open.Nat;

namespace Garvetix.Multiplayer {
	static class UPnP {
		/// <summary>
		/// Detect routers/firewalls via UPnP and ask them to open a port.
		/// </summary>
		/// <param name="protocol">TCP or UDP</param>
		public static async Task<bool> SetupPortForwarding(Protocol protocol, int port) {
			try {
				var discoverer = new NatDiscoverer();
				// Discovery is cancelled after 3000 ms; a timeout or any other failure is caught
				// below and reported as false.
				var device = await discoverer.DiscoverDeviceAsync(PortMapper.Upnp, new CancellationTokenSource(3000));
				await device.CreatePortMapAsync(new Mapping(protocol, port, port, "Garvetix"));
				var m = await device.GetSpecificMappingAsync(protocol, port);
				var addressList = (await Dns.GetHostEntryAsync(Dns.GetHostName())).AddressList;
				// The mapping only counts if it points at one of this host's own addresses.
				return m.PrivatePort == port && m.PublicPort == port && m.Protocol == protocol
					&& addressList.Contains(m.PrivateIP);
			} catch {
				return false;
			}
		}
	}
}
