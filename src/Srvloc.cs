/*
 * Sends one service request to a multicast endpoint from a UDP socket per local IPv4 address, and
 * raises ServiceReply for replies that match. Open binds the sockets and starts one background
 * receive thread each; Request sends on all of them. Close stops the threads by clearing run and
 * closing the sockets. ServiceReply is raised on the receive threads, so handlers run off the
 * caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Calderix.Common;

namespace Calderix.Communication {
  public class Srvloc {
    /// <summary>
    /// Filled by Open and emptied by Close; Request sends on whatever sockets it holds at that
    /// moment.
    /// </summary>
    private List<UdpClient> clientList = new List<UdpClient>();
    private byte[] svrloc;
    private IPEndPoint mcast;
    private bool run;

    /// <summary>
    /// Builds the request once: a 16-byte header followed by the service string at one byte per
    /// character, with its length in byte 15, so the string must stay under 256 characters.
    /// </summary>
    public Srvloc() {
      String service = "service:x-calderix://x-calderix-query/";

      svrloc = new byte[16 + service.Length];
      svrloc[0] = 1; //version
      svrloc[1] = 1; //use => service request
      svrloc[2] = 0;
      svrloc[3] = 60; //length

      svrloc[4] = 0x00;
      svrloc[5] = 0x00;
      svrloc[6] = 0x65;
      svrloc[7] = 0x6e;

      svrloc[8] = 0x00;
      svrloc[9] = 0x00;

      svrloc[10] = 0x00; //srvloc xid
      svrloc[11] = 0x00;
      svrloc[12] = 0x00;
      svrloc[13] = 0x00;

      svrloc[14] = 0x00;
      svrloc[15] = (byte)service.Length;

      for (int c = 0; c < service.Length; c++) {
        svrloc[16 + c] = (byte)service[c];
      }

      mcast = new IPEndPoint(DiscoveryAddress.Get(new IPAddress(new Byte[] { 224, 0, 1, 22 })), 427);
    }

    /// <summary>
    /// Binding to port 0 lets the system pick a local port; replies to that socket are read by its
    /// own thread.
    /// </summary>
    private void createClient(IPAddress localIp) {
      IPEndPoint ipEndPoint = new IPEndPoint(localIp, 0);
      UdpClient udpClient = new UdpClient();
      SrvlocClient srvlocClient = new SrvlocClient(udpClient, ipEndPoint);
      udpClient.Client.Bind(ipEndPoint);
      clientList.Add(udpClient);

      Thread thread = new Thread(new ParameterizedThreadStart(rxThreadLoop)) { Name = String.Format("Srvloc RX Thread {0}:{1}", localIp, 0), IsBackground = true };
      thread.Start(srvlocClient);
    }

    /// <summary>
    /// Receive blocks until data arrives. Close clears run and then closes the socket, which makes
    /// Receive throw, so the thread exits on ObjectDisposedException or at the next run check.
    /// Other receive errors are ignored and the loop waits again.
    /// </summary>
    private void rxThreadLoop(Object param) {
      SrvlocClient srvlocClient = param as SrvlocClient;
      if (srvlocClient == null) {
        return;
      }

      UdpClient udpClient = srvlocClient.UdpClient;
      IPEndPoint ipEndPoint = srvlocClient.IpEndPoint;

      // RX Loop
      while (run) {
        // wait for response of search requests
        byte[] rx = null;
        try {
          rx = udpClient.Receive(ref ipEndPoint);
        }
        catch (ObjectDisposedException) {
          break;
        }
        catch {
          rx = null;
        }

        if (rx != null) {
          receive(rx, ipEndPoint);
        }
      } // fin RX Loop
    }

    public event SrvlocEventHandler ServiceReply;

    public void Request() {
      // Network search for Calderix devices
      foreach (UdpClient udpClient in clientList) {
        try {
          udpClient.Send(svrloc, svrloc.Length, mcast);
        }
        catch { }
      }
    }

    /// <summary>
    /// Accepts replies of 21 to 199 bytes that start with bytes 1 and 2 and come from port 427, and
    /// passes the text from character 20 on as the URL. ASCII decoding keeps one character per
    /// byte, so that character offset equals the byte offset.
    /// </summary>
    private void receive(byte[] receiveBytes, IPEndPoint remote) {
      try {
        if (receiveBytes.Length > 20 && receiveBytes.Length < 200 && receiveBytes[0] == 1 && receiveBytes[1] == 2) {
          // device response
          String rx = Encoding.ASCII.GetString(receiveBytes);

          if (remote.Port == 427) { // answer of a Calderix device
            if (ServiceReply != null && rx.Length > 20) {
              String url = rx.Substring(20);
              ServiceReply(this, new SrvlocEventArgs(remote.Address.ToString(), url));
            }
          }
        }
      }
      catch { }
    }

    /// <summary>
    /// Returns false without change when already open. Each IPv4 address gets its own client; one
    /// that fails is logged and skipped, and Open still returns true.
    /// </summary>
    public bool Open() {
      if (run) {
        return false;
      }

      run = true;

      foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName())) {
        if (ip.AddressFamily == AddressFamily.InterNetwork) {
          try {
            createClient(ip);
          }
          catch (Exception e) {
            SystemLog.Instance.WriteLine(String.Format("Srvloc failed: {0}", e.Message));
          }
        }
      }

      return true;
    }

    public void Close() {
      // no more RX
      run = false;

      foreach (UdpClient udpClient in clientList) {
        try {
          udpClient.Close();
        }
        catch {
        }
      }

      clientList.Clear();
    }

    /// <summary>
    /// The finalizer closes any sockets still open when Close was never called.
    /// </summary>
    ~Srvloc() {
      Close();
    }
  }
}
