using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Calderix.Common;

namespace Calderix.Communication {
  /// <summary>
  /// Broadcasts a read-special request to the Optocore port. Each reply is read with
  /// OptocoreReadSpecialReturn, and only a valid one from a Calderix board raises ServiceReply from
  /// the background receive thread.
  /// </summary>
  public class OptocoreDiscovery {
    public const int OptocorePort = 6363;
    // Read-special request: command 'R', sub-command 'S', then two zero bytes.
    private static readonly byte[] readSpecial = { 0x52, 0x53, 0x00, 0x00 };

    private UdpClient udpClient;
    private IPEndPoint target;
    private bool run;

    public OptocoreDiscovery() {
      target = new IPEndPoint(DiscoveryAddress.Get(IPAddress.Broadcast), OptocorePort);
    }

    public event OptocoreDiscoveryEventHandler ServiceReply;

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
        Thread thread = new Thread(new ParameterizedThreadStart(rxThreadLoop)) { Name = "OptocoreDiscovery RX Thread", IsBackground = true };
        thread.Start(udpClient);
      }
      catch (Exception e) {
        SystemLog.Instance.WriteLine(String.Format("OptocoreDiscovery failed: {0}", e.Message));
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
        udpClient?.Send(readSpecial, readSpecial.Length, target);
      }
      catch { }
    }

    private void receive(byte[] receiveBytes, IPEndPoint remote) {
      OptocoreReadSpecialReturn reply = new OptocoreReadSpecialReturn(receiveBytes);
      if (reply.ValidData && reply.CalderixNet) {
        ServiceReply?.Invoke(this, new OptocoreDiscoveryEventArgs(remote.Address.ToString(), remote.Port, reply.ToString()));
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
