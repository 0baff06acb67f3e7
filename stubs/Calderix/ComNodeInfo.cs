// Stand-in for the Calderix application's ComNodeInfo: what the application knows of one node.
using System;

namespace Calderix.Communication {
  public class ComNodeInfo {
    private String description = "";
    private bool discovered;
    private bool enabled;

    public String Description {
      get { return description; }
      set { description = value; }
    }

    public bool Discovered {
      get { return discovered; }
      set { discovered = value; }
    }

    public bool Enabled {
      get { return enabled; }
      set { enabled = value; }
    }
  }
}
