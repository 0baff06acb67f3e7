using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Calderix.Common;

namespace Calderix.Communication {
  /// <summary>
  /// Broadcasts a query to the discovery port. A device answers with "port;description" in ASCII,
  /// and each answer with a port in 1..65535 raises ServiceReply from the background receive
  /// thread. Anything else is dropped.
  /// </summary>
  public class UdpNodeDiscovery {
    public const int DiscoveryPort = 6364;
    private const String query = "x-calderix-query";

    private UdpClient udpClient;
    private IPEndPoint target;
    private bool run;

    public UdpNodeDiscovery() {
      target = new IPEndPoint(DiscoveryAddress.Get(IPAddress.Broadcast), DiscoveryPort);
    }

    public event UdpNodeDiscoveryEventHandler ServiceReply;

    /// <summary>
    /// Returns false without opening anything if already running. A socket that cannot be opened
    /// is logged.
    /// </summary>
    public bool Open() {
      if (run) {
        return false;
      }

      run = true;
      try {
        udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        Thread thread = new Thread(new ParameterizedThreadStart(rxThreadLoop)) { Name = "UdpNodeDiscovery RX Thread", IsBackground = true };
        thread.Start(udpClient);
      }
      catch (Exception e) {
        SystemLog.Instance.WriteLine(String.Format("UdpNodeDiscovery failed: {0}", e.Message));
      }

      return true;
    }

    /// <summary>
    /// Each thread reads its own socket and leaves once that socket is closed.
    /// </summary>
    private void rxThreadLoop(Object param) {
      UdpClient client = (UdpClient)param;
      IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);

      while (run) {
        try {
          receive(client.Receive(ref remote), remote);
        }
        catch (ObjectDisposedException) {
          break;
        }
        catch { }
      }
    }

    public void Request() {
      byte[] tx = Encoding.ASCII.GetBytes(query);
      try {
        udpClient?.Send(tx, tx.Length, target);
      }
      catch { }
    }

    private void receive(byte[] receiveBytes, IPEndPoint remote) {
      String[] answer = Encoding.ASCII.GetString(receiveBytes).Split(new char[] { ';' }, 2);
      int port;
      if (answer.Length == 2 && int.TryParse(answer[0].Trim(), out port) && port > 0 && port <= 65535) {
        ServiceReply?.Invoke(this, new UdpNodeDiscoveryEventArgs(remote.Address.ToString(), port, answer[1].Trim()));
      }
    }

    /// <summary>
    /// run is cleared first so the receive thread leaves its loop. A second call closes nothing.
    /// </summary>
    public void Close() {
      run = false;
      udpClient?.Close();
      udpClient = null;
    }
  }
}
