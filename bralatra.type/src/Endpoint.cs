/*
 * Pairs an IPv6 address with a port and converts implicitly to and from System.Net.EndPoint, so it
 * can go straight into socket calls. Only an IPEndPoint is accepted; any other EndPoint throws
 * ArgumentOutOfRangeException. Equality and hashing both use the address and the port, which lets
 * instances serve as dictionary keys. CreateSocket picks the IPv4 or IPv6 family by whether the
 * address lies in IPv6.V4Space, then binds the socket to this endpoint.
 */
using System.Net;

namespace bralatra.type
{
	public class Endpoint
    {
		public IPv6 Address { get; }
		public int Port { get; }

		private Endpoint()
        {
			
		}

		public Endpoint(IPv6 address, int port)
        {
			Address = address;
			Port = port;
        }

		public Endpoint(EndPoint netEndpoint)
        {
			if (netEndpoint is IPEndPoint ipep)
			{
				Port = ipep.Port;
				// Assigns an IPAddress to the IPv6 property, so a conversion between the two types
				// must exist; the operator at the end of the class relies on the reverse one.
				Address = ipep.Address;
			}
            else
            {
				throw new System.ArgumentOutOfRangeException(nameof(netEndpoint));
            }
        }

		public override int GetHashCode()
        {
			// XOR of the address hash and the port, so endpoints that are equal under Equals also
			// give equal hashes.
			return Address.GetHashCode() ^ Port;
        }

		public override bool Equals(object obj)
        {
			if(obj is Endpoint)
            {
				Endpoint other = obj as Endpoint;
				if (Address.Equals(other.Address))
					return Port.Equals(other.Port);
				return false;
            }
			return false;
        }

		public System.Net.Sockets.Socket CreateSocket(System.Net.Sockets.SocketType socketType)
        {
			System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(IPv6.V4Space.Contains(Address) ? System.Net.Sockets.AddressFamily.InterNetwork : System.Net.Sockets.AddressFamily.InterNetworkV6, socketType, System.Net.Sockets.ProtocolType.IP);
			// Bind receives this object through the implicit conversion to IPEndPoint.
			socket.Bind(this);
			return socket;
        }
		
		
		public static implicit operator Endpoint(EndPoint endPoint)
        {
			return new Endpoint(endPoint);
        }

		public static implicit operator EndPoint(Endpoint endPoint)
        {
			return new IPEndPoint(endPoint.Address, endPoint.Port);
        }
    }
}
