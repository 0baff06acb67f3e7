// Stand-in for the Calderix application's ComNode: one node, made by its provider from its info.
namespace Calderix.Communication {
  public class ComNode {
    private ComNodeInfo info;

    public ComNode(IComProvider provider, ComNodeInfo info) {
      this.info = info;
    }

    public ComNodeInfo Info {
      get { return info; }
    }
  }
}
