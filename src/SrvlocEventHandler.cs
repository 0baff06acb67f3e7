/*
 * Handler type for events that carry a SrvlocEventArgs reply.
 */
namespace Calderix.Communication {
  public delegate void SrvlocEventHandler(object sender, SrvlocEventArgs e);
}
