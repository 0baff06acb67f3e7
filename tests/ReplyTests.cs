/*
 * Checks reply parsing with no network traffic, using Device.Answer to build a valid Optocore
 * reply.
 */
using System.IO;
using Calderix.StandIn;
using Xunit;

namespace Calderix.Communication.Tests {
  public class ReplyTests {
    [Fact]
    public void SrvlocEventArgsReadsVarsOfCalderixUrlsOnly() {
      SrvlocEventArgs reply = new SrvlocEventArgs("127.0.0.2", "service:x-calderix://x-calderix-port=5000;x-calderix-product=Stage Box;x-calderix-device=0x1234");
      Assert.Equal("5000", reply.Vars["x-calderix-port"]);
      Assert.Equal("Stage Box", reply.Vars["x-calderix-product"]);
      // The device value 0x1234 is expected back as 0x1230, with its low four bits cleared.
      Assert.Equal(0x1230, reply.Device);

      // A URL of another service type yields no vars at all.
      Assert.Empty(new SrvlocEventArgs("127.0.0.2", "service:other://x-calderix-port=5000").Vars);
    }

    [Fact]
    public void OptocoreReadSpecialReturnChecksLengthAndChecksum() {
      byte[] data = new Device(5000, "Stage Box", TextWriter.Null).Answer(Device.OptocorePort, new byte[] { 0x52, 0x53, 0x00, 0x00 });
      OptocoreReadSpecialReturn good = new OptocoreReadSpecialReturn(data);
      Assert.True(good.ValidData && good.CalderixNet);

      // Thirty bytes, one fewer than a full reply, are invalid, and so is a full reply whose
      // checksum byte is raised by one.
      Assert.False(new OptocoreReadSpecialReturn(new byte[30]).ValidData);
      data[30]++;
      Assert.False(new OptocoreReadSpecialReturn(data).ValidData);
    }
  }
}
