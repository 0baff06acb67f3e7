using System.Net;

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

    private DiscoverySocket socket;

    public OptocoreDiscovery() {
      socket = new DiscoverySocket("OptocoreDiscovery", readSpecial, OptocorePort, receive);
    }

    public event OptocoreDiscoveryEventHandler ServiceReply;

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
      OptocoreReadSpecialReturn reply = new OptocoreReadSpecialReturn(receiveBytes);
      if (reply.ValidData && reply.CalderixNet) {
        ServiceReply?.Invoke(this, new OptocoreDiscoveryEventArgs(remote.Address.ToString(), remote.Port, reply.ToString()));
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
