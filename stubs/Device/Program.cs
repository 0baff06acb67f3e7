// Stand-in for a Calderix device on the network, started as: Device.exe <port> <product>
// It answers discovery requests until the end of its standard input.
using System;

namespace Calderix.StandIn {
  public static class Program {
    public static void Main(String[] args) {
      if (args.Length != 2) {
        Console.Error.WriteLine("usage: Device.exe <port> <product>");
        return;
      }

      using (Device device = new Device(Convert.ToUInt16(args[0]), args[1], Console.Out)) {
        device.Start();
        Console.WriteLine("device {0} \"{1}\" answering; end of input stops it", args[0], args[1]);
        while (Console.ReadLine() != null) {
        }
      }
    }
  }
}
