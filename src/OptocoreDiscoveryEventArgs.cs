using System;

namespace Calderix.Communication {
  public delegate void OptocoreDiscoveryEventHandler(object sender, OptocoreDiscoveryEventArgs e);

  /// <summary>
  /// Holds one Optocore reply: the sender's address and port, and what the reply describes.
  /// </summary>
  public class OptocoreDiscoveryEventArgs : UdpNodeDiscoveryEventArgs {
    public OptocoreDiscoveryEventArgs(String ip, int port, String description) : base(ip, port, description) {
    }
  }
}
