using System;

namespace Calderix.Communication {
  /// <summary>
  /// A node reached at a remote host and port. A local port of 0 leaves the local port to the
  /// system.
  /// </summary>
  public class UdpComNodeInfo : ComNodeInfo {
    private String remoteHost;
    private int remotePort;
    private int localPort;

    public UdpComNodeInfo(String remoteHost, int remotePort, int localPort) {
      this.remoteHost = remoteHost;
      this.remotePort = remotePort;
      this.localPort = localPort;
    }

    public String RemoteHost {
      get { return remoteHost; }
    }

    public int RemotePort {
      get { return remotePort; }
    }

    public int LocalPort {
      get { return localPort; }
    }
  }
}
