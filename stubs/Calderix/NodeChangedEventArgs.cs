// Stand-in for the Calderix application's NodeChangedEventArgs and NodeChangedEventHandler: how a
// provider tells the application that a node came or goes.
using System;

namespace Calderix.Communication {
  public delegate void NodeChangedEventHandler(object sender, NodeChangedEventArgs e);

  public class NodeChangedEventArgs : EventArgs {
    private ComNode node;

    public NodeChangedEventArgs(ComNode node) {
      this.node = node;
    }

    public ComNode Node {
      get { return node; }
    }
  }
}
