using System;
using System.Net;
using System.Text;

namespace Calderix.Communication {
  /// <summary>
  /// Broadcasts a query to the discovery port. A device answers with "port;description" in ASCII,
  /// and each answer with a port in 1..65535 raises ServiceReply from the background receive
  /// thread. Anything else is dropped.
  /// </summary>
  public class UdpNodeDiscovery {
    public const int DiscoveryPort = 6364;
    private const String query = "x-calderix-query";

    private DiscoverySocket socket;

    public UdpNodeDiscovery() {
      socket = new DiscoverySocket("UdpNodeDiscovery", Encoding.ASCII.GetBytes(query), DiscoveryPort, receive);
    }

    public event UdpNodeDiscoveryEventHandler ServiceReply;

    /// <summary>
    /// Returns false without opening anything if already running.
    /// </summary>
    public bool Open() {
      return socket.Open();
    }

    public void Request() {
      socket.Request();
    }

    private void receive(byte[] receiveBytes, IPEndPoint remote) {
      String[] answer = Encoding.ASCII.GetString(receiveBytes).Split(new char[] { ';' }, 2);
      int port;
      if (answer.Length == 2 && int.TryParse(answer[0].Trim(), out port) && port > 0 && port <= 65535) {
        ServiceReply?.Invoke(this, new UdpNodeDiscoveryEventArgs(remote.Address.ToString(), port, answer[1].Trim()));
      }
    }

    /// <summary>
    /// Safe to call twice.
    /// </summary>
    public void Close() {
      socket.Close();
    }
  }
}
