using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Calderix.StandIn;
using Xunit;

namespace Calderix.Communication.Tests {
  public class DiscoveryTests {
    /// <summary>
    /// The handler is attached before request() sends, so a reply that comes back at once is still
    /// caught. Only the first reply is returned, and any later ones stay in the collection unread.
    /// If no reply arrives within 3000 ms, the test fails.
    /// </summary>
    private static T firstReply<T>(Action<Action<T>> subscribe, Action request) {
      BlockingCollection<T> replies = new BlockingCollection<T>();
      subscribe(replies.Add);
      request();
      T reply;
      Assert.True(replies.TryTake(out reply, 3000));
      return reply;
    }

    /// <summary>
    /// Device binds ports 427, 6364 and 6363 on all addresses. The caller's using block disposes
    /// it, which closes those sockets so the next test can bind them again.
    /// </summary>
    private static Device startDevice() {
      Device device = new Device(5000, "Stage Box", TextWriter.Null);
      device.Start();
      return device;
    }

    [Fact]
    public void SrvlocFindsTheDevice() {
      using (Device device = startDevice()) {
        Srvloc srvloc = new Srvloc();
        srvloc.Open();
        SrvlocEventArgs reply = firstReply<SrvlocEventArgs>(add => srvloc.ServiceReply += (s, e) => add(e), srvloc.Request);
        srvloc.Close();
        Assert.Equal("5000", reply.Vars["x-calderix-port"]);
        Assert.Equal("Stage Box", reply.Vars["x-calderix-product"]);

        // Closed and reopened at once, here by a reply handler, the old receive thread ends instead of
        // spinning on its closed socket.
        srvloc.Open();
        firstReply<SrvlocEventArgs>(add => srvloc.ServiceReply += (s, e) => { srvloc.Close(); srvloc.Open(); add(e); }, srvloc.Request);
        // TotalProcessorTime counts all threads of the process, so one thread spinning for the
        // whole second would add about 1000 ms, twice the 500 ms allowed.
        TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime;
        Thread.Sleep(1000);
        Assert.True(Process.GetCurrentProcess().TotalProcessorTime - cpu < TimeSpan.FromMilliseconds(500));
        srvloc.Close();
      }
    }

    [Fact]
    public void UdpNodeDiscoveryFindsTheDevice() {
      using (Device device = startDevice()) {
        UdpNodeDiscovery udp = new UdpNodeDiscovery();
        udp.Open();
        UdpNodeDiscoveryEventArgs reply = firstReply<UdpNodeDiscoveryEventArgs>(add => udp.ServiceReply += (s, e) => add(e), udp.Request);
        udp.Close();
        // Port is the 5000 parsed from the answer text "5000;Stage Box", not the 6364 the answer
        // was sent from.
        Assert.Equal(5000, reply.Port);
        Assert.Equal("Stage Box", reply.Description);
      }
    }

    [Fact]
    public void OptocoreDiscoveryFindsTheDevice() {
      using (Device device = startDevice()) {
        OptocoreDiscovery optocore = new OptocoreDiscovery();
        optocore.Open();
        OptocoreDiscoveryEventArgs reply = firstReply<OptocoreDiscoveryEventArgs>(add => optocore.ServiceReply += (s, e) => add(e), optocore.Request);
        optocore.Close();
        // Unlike the UDP discovery, Port here is the sender's own port, the 6363 that Device's
        // socket is bound to. The description is the reply's ToString text.
        Assert.Equal(Device.OptocorePort, reply.Port);
        Assert.Equal("Optocore (Calderix)", reply.Description);
      }
    }

    [Fact]
    public void OptocoreDiscoveryDropsBadChecksumAndOtherBoards() {
      // This socket takes the Device's place on 6363 so the test can send replies of its own. The
      // 3000 ms ReceiveTimeout makes Receive throw instead of hanging if no request arrives.
      using (UdpClient fake = new UdpClient(new IPEndPoint(IPAddress.Any, Device.OptocorePort))) {
        fake.Client.ReceiveTimeout = 3000;
        OptocoreDiscovery optocore = new OptocoreDiscovery();
        BlockingCollection<OptocoreDiscoveryEventArgs> replies = new BlockingCollection<OptocoreDiscoveryEventArgs>();
        optocore.ServiceReply += (s, e) => replies.Add(e);
        optocore.Open();
        optocore.Request();
        IPEndPoint remote = null;
        // Answer is called directly, without Start, just to build the valid 31-byte reply. After
        // Receive, remote holds the discovery socket's address and port, where all three replies
        // are sent.
        byte[] good = new Device(5000, "Stage Box", TextWriter.Null).Answer(Device.OptocorePort, fake.Receive(ref remote));

        byte[] badChecksum = (byte[])good.Clone();
        // Raising the last byte by one breaks only the checksum.
        badChecksum[30]++;
        byte[] lineOutBoard = (byte[])good.Clone();
        // Board A drops from 21 to 3, which is 18 less, and the checksum byte is lowered by 18 as
        // well. That reply still sums correctly (173 + 21 + 255 = 449, which is 193 mod 256,
        // becomes 175), so only the board check can drop it.
        lineOutBoard[21] = 3;
        lineOutBoard[30] -= 18;
        foreach (byte[] reply in new byte[][] { badChecksum, lineOutBoard, good }) {
          fake.Send(reply, reply.Length, remote);
        }

        // Replies arrive in order on loopback, so the good one raised first means both bad ones were dropped.
        OptocoreDiscoveryEventArgs first;
        Assert.True(replies.TryTake(out first, 3000));
        optocore.Close();
        Assert.Equal("Optocore (Calderix)", first.Description);
        Assert.Equal(0, replies.Count);
      }
    }
  }
}
