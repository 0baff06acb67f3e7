using System;
using System.Configuration;
using System.Net;

namespace Calderix.Communication {
  /// <summary>
  /// The appSettings key DiscoveryAddress, when set, replaces the multicast group or broadcast
  /// address that discovery requests are sent to.
  /// </summary>
  internal static class DiscoveryAddress {
    public static IPAddress Get(IPAddress standard) {
      String address = ConfigurationManager.AppSettings["DiscoveryAddress"];
      return String.IsNullOrEmpty(address) ? standard : IPAddress.Parse(address);
    }
  }
}
