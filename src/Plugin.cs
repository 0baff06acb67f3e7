/*
 * Keeps a list of UDP nodes found by two discovery services or added by the caller, and raises
 * NewNode and ClearNode as that list changes. The discovery objects are rebuilt on start and on
 * every network address change, but opened only while discovery is enabled; QueryNodes sends the
 * requests. CreateNodesForm pauses reply handling while its dialog is open. The nodes list doubles
 * as the lock for changes to itself, while lockDiscoverNodes guards the discovery objects and
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml;

namespace Calderix.Communication {
  public class Plugin : IComProvider {
    /// <summary>
    /// Set by EnableDiscoverNodes and cleared by DisableDiscoverNodes; startDiscovery opens the new
    /// objects only when it is set.
    /// </summary>
    private bool discoverNodes;
    private List<ComNode> nodes = new List<ComNode>();
    private Object lockDiscoverNodes = new Object();

    private Srvloc srvloc;
    private UdpNodeDiscovery udpNodeDiscovery;
    /// <summary>
    /// True while CreateNodesForm shows its dialog, so QueryNodes sends no requests then.
    /// </summary>
    private bool suspendDiscover;

    public bool Init() {
      return true;
    }

    /// <summary>
    /// Creates the discovery objects, then rebuilds them on each address change so the sockets
    /// match the current local addresses.
    /// </summary>
    public void Run() {
      startDiscovery();
      NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
    }

    /// <summary>
    /// Requests go out only while discovery is enabled and no dialog is open; the null checks cover
    /// calls made before Run.
    /// </summary>
    public void QueryNodes() {
      lock (lockDiscoverNodes) {
        if (discoverNodes && !suspendDiscover) {
          srvloc?.Request();
          udpNodeDiscovery?.Request();
        }
      }
    }

    private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e) {
      lock (lockDiscoverNodes) {
        startDiscovery();
      }
    }

    /// <summary>
    /// The old objects lose their handlers before closing, so late replies from them add no nodes.
    /// The network-change path holds lockDiscoverNodes here, but Run does not.
    /// </summary>
    private void startDiscovery() {
      if (srvloc != null) {
        srvloc.ServiceReply -= srvloc_ServiceReply;
        srvloc.Close();
      }

      if (udpNodeDiscovery != null) {
        udpNodeDiscovery.ServiceReply -= udpNodeDiscovery_ServiceReply;
        udpNodeDiscovery.Close();
      }

      srvloc = new Srvloc();
      udpNodeDiscovery = new UdpNodeDiscovery();

      srvloc.ServiceReply += new SrvlocEventHandler(srvloc_ServiceReply);
      udpNodeDiscovery.ServiceReply += new UdpNodeDiscoveryEventHandler(udpNodeDiscovery_ServiceReply);

      if (discoverNodes) {
        udpNodeDiscovery.Open();
        srvloc.Open();
      }
    }

    /// <summary>
    /// The objects are opened before the flag is set; Srvloc.Open returns false when already open,
    /// so a repeated call adds no second set of Srvloc sockets.
    /// </summary>
    public void EnableDiscoverNodes() {
      udpNodeDiscovery?.Open();
      srvloc?.Open();
      discoverNodes = true;
    }

    public void DisableDiscoverNodes() {
      discoverNodes = false;
      srvloc?.Close();
      udpNodeDiscovery?.Close();
    }

    public void UsbDeviceArrived() {
    }

    public void UsbDeviceRemoved() {
    }

    /// <summary>
    /// Each reply becomes a node marked discovered and enabled, with local port 0; AddNode drops it
    /// when its host and port are already listed.
    /// </summary>
    void udpNodeDiscovery_ServiceReply(object sender, UdpNodeDiscoveryEventArgs e) {
      try {
        UdpComNodeInfo udpComNodeInfo = new UdpComNodeInfo(e.IpAddress, e.Port, 0);
        udpComNodeInfo.Description = e.Description;
        udpComNodeInfo.Discovered = true;
        udpComNodeInfo.Enabled = true;
        AddNode(udpComNodeInfo);
      }
      catch { }
    }

    /// <summary>
    /// A reply without a port entry, or with a port outside 0..65535, is dropped; the optional
    /// product entry becomes the description.
    /// </summary>
    void srvloc_ServiceReply(object sender, SrvlocEventArgs e) {
      try {
        int port = Convert.ToUInt16(e.Vars["x-calderix-port"]);
        String description = "";
        if (e.Vars.ContainsKey("x-calderix-product")) {
          description = e.Vars["x-calderix-product"];
        }
        UdpComNodeInfo udpComNodeInfo = new UdpComNodeInfo(e.IpAddress, port, 0);
        udpComNodeInfo.Description = description;
        udpComNodeInfo.Discovered = true;
        udpComNodeInfo.Enabled = true;
        AddNode(udpComNodeInfo);
      }
      catch { }
    }

    /// <summary>
    /// Blocks until the dialog closes. The handlers are detached under the lock and reattached
    /// afterwards, so background replies add nothing while the user edits. The returned list holds
    /// only rows accepted with OK and is not added to nodes here.
    /// </summary>
    public List<ComNodeInfo> CreateNodesForm() {
      lock (lockDiscoverNodes) {
        suspendDiscover = true;
        srvloc.ServiceReply -= srvloc_ServiceReply;
        udpNodeDiscovery.ServiceReply -= udpNodeDiscovery_ServiceReply;
      }

      List<ComNodeInfo> nodeList = new List<ComNodeInfo>();
      NewUdpNodesForm frm = new NewUdpNodesForm(nodeList);
      frm.ShowDialog();

      srvloc.ServiceReply += new SrvlocEventHandler(srvloc_ServiceReply);
      udpNodeDiscovery.ServiceReply += new UdpNodeDiscoveryEventHandler(udpNodeDiscovery_ServiceReply);
      suspendDiscover = false;

      return nodeList;
    }

    public void AddNode(ComNodeInfo comNodeInfo) {
      UdpComNodeInfo udpComNodeInfo = comNodeInfo as UdpComNodeInfo;

      ComNode newNode = null;
      bool skip = false;

      // thread save adding of nodes
      lock (nodes) {
        foreach (UdpComNode node in nodes) {
          UdpComNodeInfo nodeInfo = node.Info as UdpComNodeInfo;
          if (nodeInfo != null) {
            if (nodeInfo.RemoteHost == udpComNodeInfo.RemoteHost && nodeInfo.RemotePort == udpComNodeInfo.RemotePort) {
              skip = true;
            }
            if (udpComNodeInfo.LocalPort > 0 && nodeInfo.LocalPort == udpComNodeInfo.LocalPort) {
              skip = true;
            }
          }
        }

        if (!skip && udpComNodeInfo != null) {
          newNode = new UdpComNode(this, udpComNodeInfo);
          nodes.Add(newNode);
        }
      } // fin lock

      // Neue Node mit newNode signalisieren
      if (newNode != null && NewNode != null) {
        NewNode(this, new NodeChangedEventArgs(newNode));
      }

    }

    /// <summary>
    /// Reads until the closing node element, taking the text of remote_host, remote_port and
    /// local_port. A conversion failure in any of them clears remoteHost, so that node is rejected;
    /// a non-IPv4 host or a remote port of 0 also returns null. No description is read.
    /// </summary>
    public ComNodeInfo LoadNode(XmlTextReader xml) {
      UdpComNodeInfo udpComNodeInfo = null;
      String remoteHost = null;
      int remotePort = 0;
      int localPort = 0;
      String name = "";

      while (xml.Read()) {
        if (xml.NodeType == XmlNodeType.Element) {
          name = xml.Name;
        }
        else if (xml.NodeType == XmlNodeType.Text) {
          try {
            switch (name) {
              case "remote_host":
                IPAddress remoteHostAddress;
                if (IPAddress.TryParse(xml.Value, out remoteHostAddress) && remoteHostAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                  remoteHost = remoteHostAddress.ToString();
                }
                break;

              case "remote_port":
                remotePort = Convert.ToUInt16(xml.Value);
                break;

              case "local_port":
                localPort = Convert.ToUInt16(xml.Value);
                break;
            }
          }
          catch {
            remoteHost = null;
          }
        }
        else if (xml.NodeType == XmlNodeType.EndElement && xml.Name == "node") {
          break;
        }
      }

      if (remoteHost != null && remotePort > 0) {

        udpComNodeInfo = new UdpComNodeInfo(remoteHost, remotePort, localPort);
      }

      return udpComNodeInfo;
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while nodes are added or
    /// removed.
    /// </summary>
    public List<ComNode> GetNodes() {
      lock (nodes) {
        return new List<ComNode>(nodes);
      }
    }

    public event NodeChangedEventHandler NewNode;
    public event NodeChangedEventHandler ClearNode;
    public event EventHandler StatusChanged;

    /// <summary>
    /// Matches by reference to the node's Info object, not by address. ClearNode is raised while
    /// the node is still listed and outside the lock; the node is removed afterwards.
    /// </summary>
    public void RemoveNode(ComNodeInfo comNodeInfo) {
      UdpComNode remNode = null;

      //thrad save removing of nodes
      lock (nodes) {
        foreach (UdpComNode node in nodes) {
          if (node.Info == comNodeInfo) {
            remNode = node;
          }
        }
      } // fin lock

      if (remNode != null) {
        if (ClearNode != null) {
          ClearNode(this, new NodeChangedEventArgs(remNode));
        }

        // thread save removing of nodes
        lock (nodes) {
          nodes.Remove(remNode);
        } // fin lock

      }
    }

    /// <summary>
    /// Unsubscribes from address changes first, so later changes no longer rebuild the discovery
    /// objects that DisableDiscoverNodes closes.
    /// </summary>
    public void Shutdown() {
      NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
      DisableDiscoverNodes();
    }


  }
}
