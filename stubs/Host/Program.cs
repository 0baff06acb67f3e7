// Stand-in for the Calderix application. It is not the application: it only creates the plug-in's
// Plugin, starts it as the application does, prints each node that comes or goes, and drives it by
// commands typed one a line.
using System;
using System.Collections.Generic;
using System.Xml;
using Calderix.Communication;

namespace Calderix.StandIn {
  public static class Program {
    private const String usage = "commands: discover on|off, query, add, load FILE, list, remove N, quit";

    [STAThread]
    public static void Main() {
      IComProvider provider = new Plugin();
      provider.NewNode += (s, e) => print("new node", e.Node);
      provider.ClearNode += (s, e) => print("clear node", e.Node);
      provider.Init();
      provider.Run();
      Console.WriteLine(usage);

      String line;
      while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
        if (!command(provider, line.Trim().Split(new char[] { ' ' }, 2))) {
          Console.WriteLine(usage);
        }
      }
      provider.Shutdown();
    }

    private static void print(String what, ComNode node) {
      UdpComNodeInfo info = (UdpComNodeInfo)node.Info;
      Console.WriteLine("{0}: {1} remote port {2} local port {3} \"{4}\" discovered {5}", what, info.RemoteHost, info.RemotePort, info.LocalPort, info.Description, info.Discovered);
    }

    private static bool command(IComProvider provider, String[] words) {
      String argument = words.Length > 1 ? words[1].Trim() : null;
      switch (words[0]) {
        case "discover":
          if (argument == "on") {
            provider.EnableDiscoverNodes();
          }
          else if (argument == "off") {
            provider.DisableDiscoverNodes();
          }
          return argument == "on" || argument == "off";

        case "query":
          provider.QueryNodes();
          return true;

        case "add":
          foreach (ComNodeInfo info in provider.CreateNodesForm()) {
            provider.AddNode(info);
          }
          return true;

        case "load":
          if (argument == null) {
            return false;
          }
          try {
            using (XmlTextReader xml = new XmlTextReader(argument)) {
              while (xml.ReadToFollowing("node")) {
                ComNodeInfo info = provider.LoadNode(xml);
                if (info == null) {
                  Console.WriteLine("node skipped: not an IPv4 host with a remote port");
                }
                else {
                  provider.AddNode(info);
                }
              }
            }
          }
          catch (Exception e) {
            Console.WriteLine("load failed: {0}", e.Message);
          }
          return true;

        case "list":
          List<ComNode> nodes = provider.GetNodes();
          for (int n = 0; n < nodes.Count; n++) {
            print((n + 1).ToString(), nodes[n]);
          }
          return true;

        case "remove":
          int number;
          List<ComNode> list = provider.GetNodes();
          if (!int.TryParse(argument, out number) || number < 1 || number > list.Count) {
            return false;
          }
          provider.RemoveNode(list[number - 1].Info);
          return true;
      }
      return false;
    }
  }
}
