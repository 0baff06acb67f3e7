/*
 * A ComNode built from a UdpComNodeInfo, adding no behaviour of its own.
 */
namespace Calderix.Communication {
  public class UdpComNode : ComNode {
    public UdpComNode(IComProvider provider, UdpComNodeInfo info) : base(provider, info) {
    }
  }
}
