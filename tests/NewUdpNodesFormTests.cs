/*
 * Drives the NewUdpNodesForm dialog from inside its own Shown event, because ShowDialog blocks
 * until the dialog closes. The tests then check which node infos the dialog leaves in the list it
 * was given. Controls are found by type and caption, not by field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Calderix.StandIn;
using Xunit;

namespace Calderix.Communication.Tests {
  public class NewUdpNodesFormTests {
    /// <summary>
    /// Searches depth-first: each child is tested and then searched before its next sibling, so the
    /// first match in that order wins. Returns null when nothing matches.
    /// </summary>
    private static T find<T>(Control parent, Func<T, bool> match) where T : Control {
      foreach (Control control in parent.Controls) {
        T found = control as T;
        if (found != null && match(found)) {
          return found;
        }
        found = find(control, match);
        if (found != null) {
          return found;
        }
      }
      return null;
    }

    private static Button button(Form form, String text) {
      return find<Button>(form, b => b.Text == text);
    }

    /// <summary>
    /// Shows the dialog modally, as CreateNodesForm does, and drives it once it is shown.
    /// </summary>
    private static List<ComNodeInfo> showDialog(Action<NewUdpNodesForm> whenShown) {
      // The form gets this list in its constructor, and the assertions read it only after
      // ShowDialog returns.
      List<ComNodeInfo> nodeList = new List<ComNodeInfo>();
      using (NewUdpNodesForm frm = new NewUdpNodesForm(nodeList)) {
        frm.Shown += (s, e) => whenShown(frm);
        frm.ShowDialog();
      }
      return nodeList;
    }

    [Theory]
    [InlineData("OK", 1)]
    [InlineData("Cancel", 0)]
    public void TypedRowsHandBackOnlyValidNodesOnOk(String closeWith, int expected) {
      List<ComNodeInfo> nodes = showDialog(frm => {
        DataGridView grid = find<DataGridView>(frm, g => true);
        // Cells go host, remote port, local port, description. The IPv6 row and the row with
        // remote port 0 are expected to be dropped, leaving one node on OK and none on Cancel.
        grid.Rows.Add("127.0.0.2", "5000", "6000", "Stage Box");
        grid.Rows.Add("::1", "5001", "", "not IPv4");
        grid.Rows.Add("127.0.0.3", "0", "", "no remote port");
        button(frm, closeWith).PerformClick();
      });

      Assert.Equal(expected, nodes.Count);
      if (expected == 1) {
        UdpComNodeInfo node = (UdpComNodeInfo)nodes[0];
        Assert.Equal("127.0.0.2", node.RemoteHost);
        Assert.Equal(5000, node.RemotePort);
        Assert.Equal(6000, node.LocalPort);
        Assert.Equal("Stage Box", node.Description);
      }
    }

    [Fact]
    public void SearchAddsTheDeviceRow() {
      using (Device device = new Device(5000, "Stage Box", TextWriter.Null)) {
        device.Start();
        List<ComNodeInfo> nodes = showDialog(frm => {
          button(frm, "Search").PerformClick();
          // A Windows Forms timer ticks on the dialog's thread inside ShowDialog's message loop,
          // so it can press OK there. The three seconds give search replies time to arrive, and
          // Stop keeps the timer to one tick.
          Timer afterSearch = new Timer() { Interval = 3000 };
          afterSearch.Tick += (s, e) => {
            afterSearch.Stop();
            button(frm, "OK").PerformClick();
          };
          afterSearch.Start();
        });

        // Contains passes even if rows for other answering devices are present too.
        Assert.Contains(nodes, n => ((UdpComNodeInfo)n).RemotePort == 5000 && n.Description == "Stage Box");
      }
    }
  }
}
