using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Calderix.StandIn;
using Xunit;

// The stand-in device listens on fixed ports, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calderix.Communication.Tests {
  public class PluginTests {
    private static Plugin start() {
      Plugin plugin = new Plugin();
      Assert.True(plugin.Init());
      plugin.Run();
      return plugin;
    }

    [Fact]
    public void AddNodeSkipsDuplicatesAndRemoveNodeRaisesClearNodeFirst() {
      Plugin plugin = start();
      int added = 0;
      plugin.NewNode += (s, e) => added++;
      UdpComNodeInfo node = new UdpComNodeInfo("127.0.0.2", 5000, 6000);
      plugin.AddNode(node);
      plugin.AddNode(new UdpComNodeInfo("127.0.0.3", 5000, 0));
      plugin.AddNode(new UdpComNodeInfo("127.0.0.4", 5000, 0));
      plugin.AddNode(new UdpComNodeInfo("127.0.0.2", 5000, 0)); // same host and remote port
      plugin.AddNode(new UdpComNodeInfo("127.0.0.5", 5001, 6000)); // same local port
      Assert.Equal(3, added);
      Assert.Equal(3, plugin.GetNodes().Count);

      bool listedWhileCleared = false;
      // Set true only if ClearNode arrives for this node while GetNodes still lists it, so the
      // event must come before the node leaves the list.
      plugin.ClearNode += (s, e) => listedWhileCleared = e.Node.Info == node && plugin.GetNodes().Contains(e.Node);
      plugin.RemoveNode(node);
      Assert.True(listedWhileCleared);
      Assert.DoesNotContain(plugin.GetNodes(), n => n.Info == node);
    }

    [Fact]
    public void GetNodesCopiesWhileDiscoveryAddsNodes() {
      Plugin plugin = start();
      // Every remote port from 1 to 3000 is new for this host, so none is skipped as a duplicate.
      // The test fails if a GetNodes call throws while adds are under way, or if any add is lost.
      Task adding = Task.Run(() => {
        for (int port = 1; port <= 3000; port++) {
          plugin.AddNode(new UdpComNodeInfo("127.0.0.2", port, 0));
        }
      });
      while (!adding.IsCompleted) {
        plugin.GetNodes();
      }
      Assert.Equal(3000, plugin.GetNodes().Count);
    }

    private static UdpComNodeInfo load(String xml) {
      // The node under test is followed by a second node holding only remote_host. The reader is
      // left on the first node element, where LoadNode starts. Each call uses a fresh Plugin.
      XmlTextReader reader = new XmlTextReader(new StringReader("<nodes>" + xml + "<node><remote_host>127.0.0.9</remote_host></node></nodes>"));
      reader.ReadToFollowing("node");
      return (UdpComNodeInfo)start().LoadNode(reader);
    }

    [Fact]
    public void LoadNodeReadsOneSavedNode() {
      UdpComNodeInfo info = load("<node><remote_host>127.0.0.2</remote_host><remote_port>5000</remote_port><local_port>6000</local_port></node>");
      Assert.Equal("127.0.0.2", info.RemoteHost);
      Assert.Equal(5000, info.RemotePort);
      Assert.Equal(6000, info.LocalPort);
    }

    [Theory]
    [InlineData("::1", "5000")]
    [InlineData("127.0.0.2", "0")]
    [InlineData("127.0.0.2", "port")]
    public void LoadNodeRejectsBadHostOrPort(String host, String port) {
      // An IPv6 host, a remote port of 0 and a port that is not a number must each give null
      // instead of node info.
      Assert.Null(load(String.Format("<node><remote_host>{0}</remote_host><remote_port>{1}</remote_port></node>", host, port)));
    }

    [Fact]
    public void BackgroundDiscoveryAddsDeviceUntilDisabled() {
      using (Device device = new Device(5000, "Stage Box", TextWriter.Null)) {
        device.Start();
        Plugin plugin = start();
        BlockingCollection<UdpComNodeInfo> found = new BlockingCollection<UdpComNodeInfo>();
        plugin.NewNode += (s, e) => found.Add((UdpComNodeInfo)e.Node.Info);
        plugin.EnableDiscoverNodes();
        plugin.QueryNodes();

        UdpComNodeInfo info;
        Assert.True(found.TryTake(out info, 3000));
        Assert.Equal(5000, info.RemotePort);
        Assert.Equal("Stage Box", info.Description);
        // A node that discovery adds comes marked both discovered and enabled.
        Assert.True(info.Discovered && info.Enabled);

        plugin.DisableDiscoverNodes();
        // The pause lets replies already on their way be handled before the nodes are removed and
        // the collection is emptied.
        Thread.Sleep(500);
        foreach (ComNode node in plugin.GetNodes()) {
          // Removing the device's node matters: if it stayed, a new reply would be skipped as a
          // duplicate, and the final check would pass even with discovery still on.
          plugin.RemoveNode(node.Info);
        }
        while (found.TryTake(out info)) {
        }
        plugin.QueryNodes();
        Assert.False(found.TryTake(out info, 1000));
      }
    }
  }
}
