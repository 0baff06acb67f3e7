using System;

namespace Calderix.Communication {
  public delegate void UdpNodeDiscoveryEventHandler(object sender, UdpNodeDiscoveryEventArgs e);

  /// <summary>
  /// Holds one device's answer: its address, the port it is reached on and its description.
  /// </summary>
  public class UdpNodeDiscoveryEventArgs : EventArgs {
    private String ip;
    private int port;
    private String description;

    public UdpNodeDiscoveryEventArgs(String ip, int port, String description) {
      this.ip = ip;
      this.port = port;
      this.description = description;
    }

    public String IpAddress {
      get { return ip; }
    }

    public int Port {
      get { return port; }
    }

    public String Description {
      get { return description; }
    }
  }
}
