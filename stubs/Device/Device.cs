// Stand-in for a Calderix device on the network. It is not a device: it only answers the three
// discovery requests of the plug-in, with replies computed from its port, its product and the
// request, listening on all addresses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Calderix.StandIn {
  public class Device : IDisposable {
    public const int SrvlocPort = 427;
    public const int DiscoveryPort = 6364;
    public const int OptocorePort = 6363;
    private static readonly byte[] readSpecial = { 0x52, 0x53, 0x00, 0x00 };

    private int port;
    private String product;
    private TextWriter log;
    private List<UdpClient> clients = new List<UdpClient>();

    public Device(int port, String product, TextWriter log) {
      this.port = port;
      this.product = product;
      this.log = log;
    }

    public void Start() {
      listen(SrvlocPort);
      listen(DiscoveryPort);
      listen(OptocorePort);
    }

    /// <summary>
    /// Each port has its own socket and receive thread, which ends when Dispose closes the socket.
    /// </summary>
    private void listen(int localPort) {
      UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Any, localPort));
      clients.Add(client);
      Thread thread = new Thread(() => {
        IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
        while (true) {
          byte[] reply;
          try {
            reply = Answer(localPort, client.Receive(ref remote));
            if (reply != null) {
              client.Send(reply, reply.Length, remote);
              log.WriteLine("answered request on port {0} from {1}", localPort, remote);
            }
          }
          catch (ObjectDisposedException) {
            return;
          }
          catch (SocketException) {
          }
        }
      }) { IsBackground = true };
      thread.Start();
    }

    /// <summary>
    /// The reply to a request that arrived on localPort, or null for a request it does not know.
    /// </summary>
    public byte[] Answer(int localPort, byte[] request) {
      if (localPort == SrvlocPort && request.Length >= 16 && request[0] == 1 && request[1] == 1) {
        return srvlocReply(request);
      }
      if (localPort == DiscoveryPort && Encoding.ASCII.GetString(request) == "x-calderix-query") {
        return Encoding.ASCII.GetBytes(String.Format("{0};{1}", port, product));
      }
      if (localPort == OptocorePort && request.SequenceEqual(readSpecial)) {
        return readSpecialReply();
      }
      return null;
    }

    /// <summary>
    /// SLP version 1 service reply: the request's header fields with function 2 and the reply's
    /// length, error 0, one URL entry (lifetime, URL length), and the URL from offset 20.
    /// </summary>
    private byte[] srvlocReply(byte[] request) {
      byte[] url = Encoding.ASCII.GetBytes(String.Format("service:x-calderix://x-calderix-port={0};x-calderix-product={1}", port, product));
      byte[] reply = new byte[20 + url.Length];
      Array.Copy(request, reply, 12);
      reply[1] = 2;
      reply[2] = (byte)(reply.Length >> 8);
      reply[3] = (byte)reply.Length;
      reply[15] = 1;
      reply[16] = 0xff;
      reply[17] = 0xff;
      reply[18] = (byte)(url.Length >> 8);
      reply[19] = (byte)url.Length;
      url.CopyTo(reply, 20);
      return reply;
    }

    /// <summary>
    /// 31 bytes: the request's command, the Calderix board (21) in board A, board B empty (0xFF),
    /// and in the last byte 173 plus bytes 2..29, modulo 256.
    /// </summary>
    private byte[] readSpecialReply() {
      byte[] reply = new byte[31];
      reply[0] = readSpecial[0];
      reply[1] = readSpecial[1];
      reply[21] = 21;
      reply[22] = 0xff;
      reply[30] = 173;
      for (int c = 2; c < 30; c++) {
        reply[30] += reply[c];
      }
      return reply;
    }

    public void Dispose() {
      foreach (UdpClient client in clients) {
        client.Close();
      }
      clients.Clear();
    }
  }
}
