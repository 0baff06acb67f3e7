/*
 * Pairs a UDP socket with its bound endpoint, so both can travel through the single parameter of
 * the receive thread's start method.
 */
using System.Net;
using System.Net.Sockets;

namespace Calderix.Communication {
  internal class SrvlocClient {
    private IPEndPoint ipEndPoint;
    private UdpClient udpClient;

    public SrvlocClient(UdpClient udpClient, IPEndPoint ipEndPoint) {
      this.udpClient = udpClient;
      this.ipEndPoint = ipEndPoint;
    }

    public IPEndPoint IpEndPoint {
      get { return ipEndPoint; }
    }

    public UdpClient UdpClient {
      get { return udpClient; }
    }
  }
}
