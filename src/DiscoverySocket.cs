using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Calderix.Common;

namespace Calderix.Communication {
  /// <summary>
  /// One socket that sends a fixed request to a port, by broadcast unless DiscoveryAddress is set,
  /// and hands each reply to its receiver from a background receive thread. UdpNodeDiscovery and
  /// OptocoreDiscovery each use one.
  /// </summary>
  internal class DiscoverySocket {
    private String name;
    private byte[] request;
    private IPEndPoint target;
    private Action<byte[], IPEndPoint> receive;
    private UdpClient udpClient;
    private bool run;

    public DiscoverySocket(String name, byte[] request, int port, Action<byte[], IPEndPoint> receive) {
      this.name = name;
      this.request = request;
      this.receive = receive;
      target = new IPEndPoint(DiscoveryAddress.Get(IPAddress.Broadcast), port);
    }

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
        Thread thread = new Thread(new ParameterizedThreadStart(rxThreadLoop)) { Name = name + " RX Thread", IsBackground = true };
        thread.Start(udpClient);
      }
      catch (Exception e) {
        SystemLog.Instance.WriteLine(String.Format("{0} failed: {1}", name, e.Message));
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
      try {
        udpClient?.Send(request, request.Length, target);
      }
      catch { }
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
