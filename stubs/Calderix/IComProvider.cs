// Stand-in for the Calderix application's IComProvider: the interface through which the
// application drives a communication plug-in. Only the members the plug-in implements.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Calderix.Communication {
  public interface IComProvider {
    bool Init();
    void Run();
    void QueryNodes();
    void EnableDiscoverNodes();
    void DisableDiscoverNodes();
    void UsbDeviceArrived();
    void UsbDeviceRemoved();
    List<ComNodeInfo> CreateNodesForm();
    void AddNode(ComNodeInfo comNodeInfo);
    ComNodeInfo LoadNode(XmlTextReader xml);
    List<ComNode> GetNodes();
    void RemoveNode(ComNodeInfo comNodeInfo);
    void Shutdown();

    event NodeChangedEventHandler NewNode;
    event NodeChangedEventHandler ClearNode;
    event EventHandler StatusChanged;
  }
}
