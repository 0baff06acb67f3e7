/*
 * Parses a service URL into key/value pairs split on ';' and '=', and derives a device number from
 * one of those pairs.
 */
using System;
using System.Collections.Generic;

namespace Calderix.Communication {
  /// <summary>
  /// Holds one service reply. Vars stays empty unless the URL starts with the x-calderix service
  /// prefix.
  /// </summary>
  public class SrvlocEventArgs : EventArgs {
    private int device;
    private String url;
    private String ip;
    private Dictionary<String, String> vars;

    public SrvlocEventArgs(String ip, String url) {
      this.url = url;
      this.ip = ip;
      vars = new Dictionary<String, String>();
      if (url.StartsWith("service:x-calderix://")) {
        // After the prefix, "x-calderix-port=5000;x-calderix-product=Mixer" yields two entries. A
        // part with an empty key or value is skipped, and "a=b=c" keeps only "b".
        String[] urlPart = url.Substring(21).Split(new char[] { ';' });

        foreach (String s in urlPart) {

          if (s.Contains("=")) {
            String key = "";
            String value = "";
            try {
              key = s.Split(new char[] { '=' })[0].Trim();
              value = s.Split(new char[] { '=' })[1].Trim();
            }
            catch {
            }

            if (key != "" && value != "") {
              vars.Add(key, value);
            }
          }
        }
      }

      // The first two characters of the value are dropped and the rest is read as hex with the low
      // four bits cleared: "0x1234" gives 0x1234 & 0xfff0 = 0x1230. A missing key or any parse
      // failure gives 0.
      if (vars.ContainsKey("x-calderix-device")) {
        try {
          device = Convert.ToInt32(vars["x-calderix-device"].Substring(2), 16);
          device &= 0xfff0;
        }
        catch { device = 0; }
      }
      else {
        device = 0;
      }
    }

    public Dictionary<String, String> Vars {
      get { return vars; }
    }

    public String Url {
      get { return url; }
    }

    public String IpAddress {
      get { return ip; }
    }

    public int Device {
      get { return device; }
    }

    public override string ToString() {
      return ip + " " + url;
    }
  }
}
