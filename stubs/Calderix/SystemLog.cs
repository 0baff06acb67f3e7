// Stand-in for the Calderix application's SystemLog: writes each line to standard error.
using System;

namespace Calderix.Common {
  public class SystemLog {
    private static SystemLog instance = new SystemLog();

    public static SystemLog Instance {
      get { return instance; }
    }

    public void WriteLine(String line) {
      Console.Error.WriteLine(line);
    }
  }
}
